/*
 * Builds the people screen entirely in code. InitializeComponent creates each control and wires
 * its events, and the constructor then fills the five filter pickers. On appearing, everyone is
 * read from the repository into _people. Each filter, search or clear action builds a new
 * PeopleFilter and reapplies it to that in-memory list without another repository read. Selecting
 * a row hosts a PersonDetailView on the right, and its PersonSaved event triggers a full reload.
 * Deleting removes the person from the repository and from _people, then reapplies the filter.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Microsoft.Maui.Controls.Shapes;

namespace Congregation.App;

/// <summary>
/// People management screen: a filterable person list on the left and a
/// detail panel for the selected person on the right.
/// </summary>
public partial class MainPage : ContentPage
{
    /// <summary>
    /// These controls are assigned only in InitializeComponent, so they are null until it has run.
    /// </summary>
    private Button DeleteSelectedButton;
    private Picker PrivilegeFilterPicker;
    private Picker GenderFilterPicker;
    private Picker PioneerFilterPicker;
    private Picker StatusFilterPicker;
    private Picker SpecialFilterPicker;
    private Button ClearFiltersButton;
    private Entry SearchEntry;
    private Label CountLabel;
    private CollectionView PeopleList;
    private Label StatusLabel;
    private Grid DetailPanel;
    private Label EmptyStateLabel;

    private readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Complete unfiltered list from the last reload; filtering only reads this list, and deletion
    /// edits it directly.
    /// </summary>
    private List<Person> _people = new();
    private PersonDetailView? _detail;

    /// <summary>
    /// Runs once per type, so the route exists before any instance navigates with
    /// GoToAsync(nameof(AddPersonPage)).
    /// </summary>
    static MainPage() => Routing.RegisterRoute(nameof(AddPersonPage), typeof(AddPersonPage));

    public MainPage(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        // Must come first: the picker fields used below are null until this assigns them.
        InitializeComponent();
        PrivilegeFilterPicker.ItemsSource = FilterOption.Privileges;
        GenderFilterPicker.ItemsSource = FilterOption.Genders;
        PioneerFilterPicker.ItemsSource = FilterOption.Pioneers;
        StatusFilterPicker.ItemsSource = FilterOption.Statuses;
        SpecialFilterPicker.ItemsSource = FilterOption.Specials;
        // Index 0 is the starting option, the same one OnClearFiltersClicked resets each picker
        // to.
        foreach (var picker in new[] { PrivilegeFilterPicker, GenderFilterPicker, PioneerFilterPicker, StatusFilterPicker, SpecialFilterPicker })
            picker.SelectedIndex = 0;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await ReloadPeopleAsync();
    }

    /// <summary>Reads everyone from the repository and shows the filtered list, keeping the selection.</summary>
    private async Task ReloadPeopleAsync()
    {
        // A failure either getting the repository or reading people becomes an alert with the
        // exception message, and _people keeps its previous contents.
        try
        {
            var repository = await _repositoryProvider.GetRepositoryAsync();
            _people = (await repository.GetAllPeopleAsync()).ToList();
            RefreshFilter();
        }
        catch (Exception ex) { await DisplayAlertAsync("Hiba", ex.Message, "OK"); }
    }

    /// <summary>Shows the people the filter lets through, sorted by name, keeping the selected one selected.</summary>
    private void ReloadFilter(PeopleFilter filter)
    {
        // Only the Id is kept, because new PersonListItem wrappers are built below and the old
        // item object would never match them.
        var selectedId = (PeopleList.SelectedItem as PersonListItem)?.Person.Id;
        // Sorts by LastName, falling back to DisplayName when LastName is null, then by FirstName,
        // case-insensitively. For example, a person with no last name and DisplayName "Anna" sorts
        // among last names starting with A.
        var rows = _people.Where(filter.Matches)
            .OrderBy(p => p.LastName ?? p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(p => p.FirstName, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new PersonListItem(p)).ToList();
        // Replacing ItemsSource and restoring SelectedItem raise SelectionChanged; the flag makes
        // OnPersonSelected ignore them, so the open editor is neither rebuilt nor cleared. If the
        // selected person is filtered out, the list loses its selection but the detail panel
        // stays.
        _suppressSelection = true;
        PeopleList.ItemsSource = rows;
        PeopleList.SelectedItem = rows.FirstOrDefault(r => r.Person.Id == selectedId);
        _suppressSelection = false;
        // The count shows matching rows and the status line shows everyone, e.g. "12" beside "40
        // személy összesen".
        CountLabel.Text = rows.Count.ToString();
        StatusLabel.Text = $"{_people.Count} személy összesen";
        ClearFiltersButton.IsVisible = !filter.IsEmpty;
    }

    private bool _suppressSelection;

    private static string? LookupToken(object? selectedItem) => (selectedItem as FilterOption)?.Token;

    /// <summary>Hosts the person editor for SELECTED in the detail panel, saving the previous one first.</summary>
    private async void UpdateDetail(Person selected)
    {
        // Re-selecting the person already shown does nothing.
        if (_detail?.DisplayedPersonId == selected.Id) return;
        // The previous editor is awaited before it is replaced.
        if (_detail is not null) await _detail.FlushAsync();
        var view = new PersonDetailView(_repositoryProvider, selected);
        // A save reloads everything; ReloadFilter restores the selection by Id under suppression,
        // so this editor stays in place.
        view.PersonSaved += async (_, _) => await ReloadPeopleAsync();
        _detail = view;
        DetailPanel.Clear();
        DetailPanel.Add(view);
        // Loading starts only after the view is already in the panel.
        await view.LoadAsync();
    }

    /// <summary>
    /// The root has three columns: a 480-wide list, a 1-wide separator and the detail panel taking
    /// the rest.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Személyek";

        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(480)),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(GridLength.Star)),
            Padding = new Thickness(0),
        };

        // ---- Left column: header, filters, search, list, status ----
        var left = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(new GridLength(52)),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)),
        };
        left.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#F4F4F6"), Color.FromArgb("#1E1E2E"));

        var header = new Grid
        {
            Padding = new Thickness(14, 0, 8, 0),
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
        };
        header.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#EAEAEF"), Color.FromArgb("#17172B"));

        var titleLabel = new Label
        {
            Text = "Személyek",
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        titleLabel.SetDynamicResource(Label.FontSizeProperty, "Fs14");
        titleLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("TextPrimaryLight"), ResourceColor("TextPrimaryDark"));
        header.Add(titleLabel, 0);

        DeleteSelectedButton = new Button
        {
            Text = "−",
            ClassId = "Edit",
            IsVisible = false,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 6, 0),
            BackgroundColor = ResourceColor("Danger"),
            TextColor = Colors.White,
        };
        DeleteSelectedButton.Clicked += OnDeleteSelectedClicked;
        StyleIconButton(DeleteSelectedButton);
        header.Add(DeleteSelectedButton, 1);

        var addButton = new Button
        {
            Text = "+",
            ClassId = "Edit",
            Padding = new Thickness(0),
            BackgroundColor = ResourceColor("Primary"),
            TextColor = Colors.White,
        };
        addButton.Clicked += OnAddPersonClicked;
        StyleIconButton(addButton);
        header.Add(addButton, 2);

        left.Add(header, 0, 0);

        var filters = new Grid
        {
            Margin = new Thickness(10, 8, 10, 2),
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            ColumnSpacing = 6,
            RowSpacing = 4,
        };

        PrivilegeFilterPicker = CreateFilterPicker();
        filters.Add(PrivilegeFilterPicker, 0, 0);
        GenderFilterPicker = CreateFilterPicker();
        filters.Add(GenderFilterPicker, 1, 0);
        PioneerFilterPicker = CreateFilterPicker();
        filters.Add(PioneerFilterPicker, 0, 1);
        StatusFilterPicker = CreateFilterPicker();
        filters.Add(StatusFilterPicker, 1, 1);
        SpecialFilterPicker = CreateFilterPicker();
        filters.Add(SpecialFilterPicker, 0, 2);

        ClearFiltersButton = new Button
        {
            Text = "Szűrők törlése",
            Padding = new Thickness(0),
            HeightRequest = 34,
            BackgroundColor = Colors.Transparent,
            TextColor = ResourceColor("Danger"),
            IsVisible = false,
        };
        ClearFiltersButton.Clicked += OnClearFiltersClicked;
        ClearFiltersButton.SetDynamicResource(Button.FontSizeProperty, "Fs12");
        filters.Add(ClearFiltersButton, 1, 2);

        left.Add(filters, 0, 1);

        var searchRow = new Grid
        {
            Margin = new Thickness(10, 2, 10, 6),
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
        };

        SearchEntry = new Entry { Placeholder = "Keresés..." };
        SearchEntry.SetDynamicResource(Entry.FontSizeProperty, "Fs13");
        SearchEntry.TextChanged += OnSearchTextChanged;
        searchRow.Add(SearchEntry, 0);

        CountLabel = new Label
        {
            Text = "0",
            VerticalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            MinimumWidthRequest = 36,
            HorizontalTextAlignment = TextAlignment.End,
        };
        CountLabel.SetDynamicResource(Label.FontSizeProperty, "Fs14");
        CountLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("TextSecondaryLight"), ResourceColor("TextSecondaryDark"));
        searchRow.Add(CountLabel, 1);

        left.Add(searchRow, 0, 2);

        var listBorder = new Border
        {
            Margin = new Thickness(8, 0, 8, 4),
            Stroke = new SolidColorBrush(Color.FromArgb("#4CAF50")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(4) },
        };
        listBorder.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#15151F"));

        var listGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)),
        };

        var listHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(new GridLength(40))),
            MinimumHeightRequest = 30,
        };
        listHeader.SetAppThemeColor(VisualElement.BackgroundColorProperty, ResourceColor("ChipSuccessBgLight"), ResourceColor("ChipSuccessBgDark"));
        listHeader.Add(CreateColumnHeader("Vezetéknév"), 0);
        listHeader.Add(new BoxView { Color = Color.FromArgb("#C8E6C9") }, 1);
        listHeader.Add(CreateColumnHeader("Keresztnév"), 2);
        listHeader.Add(new BoxView { Color = Color.FromArgb("#C8E6C9") }, 3);
        listGrid.Add(listHeader, 0, 0);

        var emptyListLabel = new Label
        {
            Text = "Nincs a szűrésnek megfelelő személy.",
            Padding = new Thickness(14),
            TextColor = Colors.Gray,
            FontAttributes = FontAttributes.Italic,
        };
        emptyListLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");

        PeopleList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemTemplate = new DataTemplate(CreatePersonRow),
            EmptyView = emptyListLabel,
        };
        PeopleList.SelectionChanged += OnPersonSelected;
        listGrid.Add(PeopleList, 0, 1);

        listBorder.Content = listGrid;
        left.Add(listBorder, 0, 3);

        StatusLabel = new Label { Padding = new Thickness(14, 4) };
        StatusLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        StatusLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("TextMutedLight"), ResourceColor("TextMutedDark"));
        left.Add(StatusLabel, 0, 4);

        root.Add(left, 0);

        // ---- Separator ----
        var separator = new BoxView();
        separator.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#DDDDDD"), Color.FromArgb("#333333"));
        root.Add(separator, 1);

        // ---- Right column: detail panel ----
        DetailPanel = new Grid();
        EmptyStateLabel = new Label
        {
            Text = "Válasszon egy személyt a listából, vagy kattintson a + gombra új hozzáadásához.",
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Colors.Gray,
            Margin = new Thickness(40, 0),
        };
        EmptyStateLabel.SetDynamicResource(Label.FontSizeProperty, "Fs15");
        DetailPanel.Add(EmptyStateLabel);
        root.Add(DetailPanel, 2);

        Content = root;
    }

    /// <summary>
    /// The value is read once, so unlike SetDynamicResource the color won't follow later changes to
    /// the resource.
    /// </summary>
    private static Color ResourceColor(string key) => (Color)Application.Current!.Resources[key];

    /// <summary>
    /// Uses dynamic resources, so icon button size, corner radius and font size follow the IconBtn,
    /// IconRad and Fs20 resources.
    /// </summary>
    private static void StyleIconButton(Button button)
    {
        button.SetDynamicResource(VisualElement.WidthRequestProperty, "IconBtn");
        button.SetDynamicResource(VisualElement.HeightRequestProperty, "IconBtn");
        button.SetDynamicResource(Button.CornerRadiusProperty, "IconRad");
        button.SetDynamicResource(Button.FontSizeProperty, "Fs20");
    }

    private Picker CreateFilterPicker()
    {
        var picker = new Picker();
        picker.SetDynamicResource(Picker.FontSizeProperty, "Fs12");
        // All five pickers share this handler.
        picker.SelectedIndexChanged += OnFilterChanged;
        return picker;
    }

    private static Label CreateColumnHeader(string text)
    {
        var label = new Label
        {
            Text = text,
            Padding = new Thickness(8, 6),
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        label.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#2E5C31"), Color.FromArgb("#A5D6A7"));
        return label;
    }

    // ---- Toolbox ----
    private async void OnAddPersonClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync(nameof(AddPersonPage));
    }

    private async void OnDeleteSelectedClicked(object? sender, EventArgs e)
    {
        // With nothing selected the click is ignored.
        if (PeopleList.SelectedItem is not PersonListItem { Person: var person }) return;
        var confirm = await DisplayAlertAsync("Person törlése", $"Biztosan törlöd: {person.DisplayName}?", "Igen", "Nem");
        if (!confirm) return;
        // The open editor is discarded rather than flushed, as happens when switching people.
        _detail?.Discard();
        await (await _repositoryProvider.GetRepositoryAsync()).DeletePersonAsync(person.Id);
        // Removes the person locally instead of reloading from the repository.
        _people.RemoveAll(p => p.Id == person.Id);
        // Clearing the selection runs OnPersonSelected, which hides this button and restores the
        // empty-state label.
        PeopleList.SelectedItem = null;
        RefreshFilter();
    }

    // =========================================================================
    // Filtering
    // =========================================================================

    /// <summary>
    /// Recomputes the <see cref="PeopleFilter"/> from all the filter controls and
    /// refreshes the list. Any filter control's change event calls this.
    /// </summary>
    private void OnFilterChanged(object? sender, EventArgs e) => RefreshFilter();

    /// <summary>
    /// Refilters on every keystroke.
    /// </summary>
    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e) => RefreshFilter();

    private void OnClearFiltersClicked(object? sender, EventArgs e)
    {
        // Each reset may itself trigger a refresh; the final call ensures one pass with every
        // criterion cleared.
        SearchEntry.Text = string.Empty;
        PrivilegeFilterPicker.SelectedIndex = 0;
        GenderFilterPicker.SelectedIndex = 0;
        PioneerFilterPicker.SelectedIndex = 0;
        StatusFilterPicker.SelectedIndex = 0;
        SpecialFilterPicker.SelectedIndex = 0;
        RefreshFilter();
    }

    private void RefreshFilter() => ReloadFilter(new PeopleFilter
    {
        SearchText = SearchEntry.Text,
        PrivilegeType = LookupToken(PrivilegeFilterPicker.SelectedItem),
        Gender = LookupToken(GenderFilterPicker.SelectedItem),
        Pioneer = LookupToken(PioneerFilterPicker.SelectedItem),
        Status = LookupToken(StatusFilterPicker.SelectedItem),
        SpecialRating = LookupToken(SpecialFilterPicker.SelectedItem),
        AllData = false,
    });

    // =========================================================================
    // Detail panel
    // =========================================================================

    private void OnPersonSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores the selection changes that ReloadFilter makes itself.
        if (_suppressSelection) return;
        DeleteSelectedButton.IsVisible = PeopleList.SelectedItem is PersonListItem;
        if (PeopleList.SelectedItem is not PersonListItem { Person: var selected })
        {
            // The flush is started without being awaited, so the panel clears immediately.
            if (_detail is not null) _ = _detail.FlushAsync();
            _detail = null;
            DetailPanel.Clear();
            DetailPanel.Add(EmptyStateLabel);
            EmptyStateLabel.IsVisible = true;
            return;
        }
        EmptyStateLabel.IsVisible = false;
        UpdateDetail(selected);
    }

    // Deselects the current person and shows the empty-state prompt.
    public void ClearSelection()
    {
        // This goes through OnPersonSelected first when it isn't suppressed; the lines after it
        // repeat its clearing.
        PeopleList.SelectedItem = null;
        _detail = null;
        DetailPanel.Clear();
        DetailPanel.Add(EmptyStateLabel);
        EmptyStateLabel.IsVisible = true;
    }
}
