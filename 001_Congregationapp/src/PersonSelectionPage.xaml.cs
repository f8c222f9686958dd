/*
 * Presents a modal page for choosing one person, or nobody, for a duty slot on a given date, along
 * with an optional note. The constructor builds the controls in code, narrows the candidate pool
 * and fills the two duty pickers. RebuildRows then fills the observable person rows, and
 * ShowSelected updates the history and warning panel. Picker, search and selection events rerun
 * those two methods. ShowAsync returns a task that resolves once: null means cancelled, and a
 * result with a null id means nobody.
 */
using System.Collections.ObjectModel;
using Congregation.Core.Entities;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

/// <summary>
/// Személy kiválasztása egy beosztási helyre: névlista, előzmények, megjegyzés, valamint Törlés / OK / Mégse gombok.
/// </summary>
public partial class PersonSelectionPage : ContentPage
{
    /// <summary>
    /// The first ShowDutyPicker entry; index 0 means no duty filter is applied to the list.
    /// </summary>
    private const string AllDuties = "Mindenki";

    private Label SlotTitleLabel = null!;
    private Label DateLabel = null!;
    private CollectionView PeopleList = null!;
    private CollectionView HistoryList = null!;
    private Picker ShowDutyPicker = null!;
    private Picker LastDutyPicker = null!;
    private Entry SearchEntry = null!;
    private Editor NoteEditor = null!;
    private CheckBox NoneCheck = null!;
    private Label WarnLabel = null!;

    private readonly PersonPickContext _ctx;
    private readonly string _dutyName;
    private readonly DateOnly _date;
    private readonly IReadOnlyDictionary<Guid, List<string>> _weekAssignments;
    private readonly IReadOnlyList<Person> _pool;
    private readonly ObservableCollection<PersonSelRow> _rows = new();
    /// <summary>
    /// Resolved once only, by Complete or OnDisappearing, whichever runs first, with _completed as
    /// the guard.
    /// </summary>
    private readonly TaskCompletionSource<PersonSelectionResult?> _tcs = new();
    private Guid? _selectedId;
    private bool _completed;

    public PersonSelectionPage(PersonPickContext ctx, string slotTitle, string dutyName, DateOnly date,
        IReadOnlyDictionary<Guid, List<string>> weekAssignments, Guid? currentPersonId = null,
        string? currentNote = null, string? dateLabel = null, IReadOnlyList<Person>? candidates = null,
        IReadOnlySet<Guid>? restrictToCandidates = null, string? slotLabel = null)
    {
        // Creates every control and wires its handlers, so it must run before any field below is
        // touched.
        InitializeComponent();
        _ctx = ctx;
        _dutyName = dutyName;
        _date = date;
        _weekAssignments = weekAssignments;
        // The candidates (or everyone) narrowed to the allowed set; a null set restricts nothing.
        _pool = (candidates ?? ctx.People)
            .Where(p => restrictToCandidates is null || restrictToCandidates.Contains(p.Id)).ToList();

        SlotTitleLabel.Text = slotTitle;
        DateLabel.Text = dateLabel ?? slotLabel ?? date.ToString("yyyy.MM.dd.");
        NoteEditor.Text = currentNote ?? "";
        PeopleList.ItemTemplate = CreateWarnRowTemplate();
        PeopleList.ItemsSource = _rows;
        HistoryList.ItemTemplate = new DataTemplate(() => new PersonHistItemTemplate(this).LoadDataTemplate());

        var dutyNames = ctx.MeetingDutyTypes.Select(d => d.Name).Distinct().ToList();
        ShowDutyPicker.ItemsSource = new List<string> { AllDuties }.Concat(dutyNames).ToList();
        // With duty types ["A","B"] and dutyName "B", IndexOf gives 1, plus one selects "B" at
        // index 2; an unknown name gives -1+1=0, the "Mindenki" entry. This assignment can raise
        // OnShowDutyChanged, which is why _pool is set before it.
        ShowDutyPicker.SelectedIndex = Math.Max(0, dutyNames.IndexOf(dutyName) + 1);
        // When the slot's duty is not a defined type, it is prepended so LastDutyPicker can still
        // select it.
        var lastNames = dutyNames.Contains(dutyName) ? dutyNames : new List<string> { dutyName }.Concat(dutyNames).ToList();
        LastDutyPicker.ItemsSource = lastNames;
        LastDutyPicker.SelectedIndex = lastNames.IndexOf(dutyName);

        _selectedId = currentPersonId;
        // Runs after _selectedId is set so the current person's row is marked and selected.
        RebuildRows();
        ShowSelected();
    }

    /// <summary>Megnyitja a lapot modálisan; null, ha bezárták (Mégse).</summary>
    public Task<PersonSelectionResult?> ShowAsync(INavigation navigation)
    {
        // Returns the pending task at once; it completes only when the page is closed.
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    private void RebuildRows()
    {
        // Any duty filter is dropped both for "Mindenki" at index 0 and for a name that matches no
        // duty type.
        var duty = ShowDutyPicker.SelectedIndex > 0
            ? _ctx.MeetingDutyTypes.FirstOrDefault(d => d.Name == (string)ShowDutyPicker.SelectedItem)
            : null;
        // SelectedItem can still be null during construction, before LastDutyPicker is filled,
        // hence the fallback.
        var lastDuty = LastDutyPicker.SelectedItem as string ?? _dutyName;
        var q = (SearchEntry.Text ?? "").Trim();
        // When a duty is chosen, people with no entry in DutyTypeIdsByPerson are left out.
        var people = _pool.Where(p => duty is null
                || (_ctx.DutyTypeIdsByPerson.TryGetValue(p.Id, out var ids) && ids.Contains(duty.Id)))
            .Where(p => q.Length == 0 || p.DisplayName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || (p.FullName ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase));
        // Who did the duty longest ago (or never) comes first.
        var rows = people
            .Select(p => new PersonSelRow(p, _ctx.History.LastDate(p.Id, lastDuty, _date),
                _ctx.History.ForPerson(p.Id).Where(a => a.Date < _date).MaxBy(a => a.Date), WarningFor(p.Id), p.Id == _selectedId))
            .OrderBy(r => r.LastDate ?? DateOnly.MinValue).ThenBy(r => r.LastName).ThenBy(r => r.FirstName);
        // The same collection is refilled rather than replaced, so PeopleList keeps its
        // ItemsSource.
        _rows.Clear();
        foreach (var r in rows) _rows.Add(r);
        // Restores the highlight after a rebuild, or clears it if the selected person was filtered
        // out. The resulting SelectionChanged is ignored because the id is unchanged.
        PeopleList.SelectedItem = _rows.FirstOrDefault(r => r.Id == _selectedId);
    }

    /// <summary>Same-week assignments and unavailability on the date; null when neither.</summary>
    private (string? Text, bool Unavailable) WarningFor(Guid id)
    {
        var parts = new List<string>();
        // For example, slots ["Ima","Olvasás"] produce "Ezen a héten már: Ima, Olvasás".
        if (_weekAssignments.TryGetValue(id, out var slots) && slots.Count > 0)
            parts.Add("Ezen a héten már: " + string.Join(", ", slots));
        var unavailable = false;
        // Both range ends are inclusive, and every matching range adds its own line.
        if (_ctx.Unavailability.TryGetValue(id, out var ranges))
            foreach (var (start, end, category) in ranges.Where(r => r.Start <= _date && _date <= r.End))
            {
                unavailable = true;
                parts.Add($"Nem elérhető: {start:yyyy.MM.dd.}–{end:yyyy.MM.dd.}" + (string.IsNullOrWhiteSpace(category) ? "" : $" ({category})"));
            }
        return (parts.Count == 0 ? null : string.Join("\n", parts), unavailable);
    }

    /// <summary>The selected person's history and warning, or nothing when none is selected.</summary>
    private void ShowSelected()
    {
        var row = _rows.FirstOrDefault(r => r.Id == _selectedId);
        HistoryList.ItemsSource = _selectedId is { } id
            ? _ctx.History.ForPerson(id).OrderByDescending(a => a.Date)
                .Select(a => new PersonHistItem(a.Date.ToString("yyyy.MM.dd."), a.Label)).ToList()
            : new List<PersonHistItem>();
        // If the selected person is not among the current rows, for example hidden by the search,
        // the warning is computed directly.
        var warn = row?.WarnText ?? (_selectedId is { } sid ? WarningFor(sid).Text : null);
        WarnLabel.Text = warn ?? "";
        WarnLabel.TextColor = FindStaticResource("Danger") as Color;
        WarnLabel.IsVisible = warn is not null;
    }

    private void OnPersonSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores emptied selections and re-raised events for the person who is already selected.
        if (e.CurrentSelection.FirstOrDefault() is not PersonSelRow row || row.Id == _selectedId) return;
        _selectedId = row.Id;
        // Picking a person undoes "Nincs"; the resulting unchecked event is ignored by
        // OnNoneToggled.
        NoneCheck.IsChecked = false;
        ShowSelected();
    }

    private void OnShowDutyChanged(object? sender, EventArgs e) => RebuildRows();
    private void OnLastDutyChanged(object? sender, EventArgs e) => RebuildRows();
    private void OnSearchChanged(object? sender, TextChangedEventArgs e) => RebuildRows();

    private void OnNoneToggled(object? sender, CheckedChangedEventArgs e)
    {
        // Only checking the box clears the selection; unchecking it restores nobody.
        if (!e.Value) return;
        _selectedId = null;
        // The resulting SelectionChanged carries an empty selection, which OnPersonSelected
        // ignores.
        PeopleList.SelectedItem = null;
        ShowSelected();
    }

    /// <summary>Törlés: nobody and no note.</summary>
    private void OnClearClicked(object? sender, EventArgs e) => Complete(new PersonSelectionResult(null, null));

    private void OnOkClicked(object? sender, EventArgs e)
    {
        // An empty or whitespace-only note becomes null; otherwise it is trimmed.
        var note = string.IsNullOrWhiteSpace(NoteEditor.Text) ? null : NoteEditor.Text.Trim();
        // A checked "Nincs" overrides any highlighted person.
        Complete(new PersonSelectionResult(NoneCheck.IsChecked ? null : _selectedId, note));
    }

    private void OnCancelClicked(object? sender, EventArgs e) => Complete(null);

    /// <summary>
    /// Closing the page any other way, for example with the back gesture, resolves the task as
    /// Mégse does. After Complete, the flag prevents its result from being replaced.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (_completed) return;
        _completed = true;
        _tcs.TrySetResult(null);
    }

    /// <summary>
    /// The flag is set before PopModalAsync so the OnDisappearing it causes cannot resolve null
    /// first.
    /// </summary>
    private void Complete(PersonSelectionResult? result)
    {
        if (_completed) return;
        _completed = true;
        Navigation.PopModalAsync();
        _tcs.TrySetResult(result);
    }

    private void InitializeComponent()
    {
        Title = "Személy kiválasztása";

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            Padding = new Thickness(10),
            RowSpacing = 8
        };

        // Fejléc: beosztási hely címe és dátuma
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        SlotTitleLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        SlotTitleLabel.SetDynamicResource(Label.FontSizeProperty, "Fs20");
        SlotTitleLabel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#1F6B43"), Color.FromArgb("#7FD1A8"));
        header.Add(SlotTitleLabel, 0, 0);

        DateLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center
        };
        DateLabel.SetDynamicResource(Label.FontSizeProperty, "Fs14");
        SetSecondaryTextColor(DateLabel);
        header.Add(DateLabel, 1, 0);

        root.Add(header, 0, 0);

        // Középső rész: névlista | elválasztó | jobb oldali panel
        var body = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(new GridLength(360))
            },
            ColumnSpacing = 0
        };

        var peoplePanel = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            RowSpacing = 4,
            Padding = new Thickness(0, 0, 8, 0)
        };

        var peopleHeader = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(30)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(110)),
                new ColumnDefinition(new GridLength(240))
            },
            Padding = new Thickness(8, 4),
            ColumnSpacing = 4
        };
        peopleHeader.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#E6E9EF"), Color.FromArgb("#22223A"));

        var markerHeader = new Label { Text = "" };
        markerHeader.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        peopleHeader.Add(markerHeader, 0, 0);
        peopleHeader.Add(CreateColumnHeader("Vezetéknév"), 1, 0);
        peopleHeader.Add(CreateColumnHeader("Keresztnév"), 2, 0);
        peopleHeader.Add(CreateColumnHeader("Legutóbb"), 3, 0);
        peopleHeader.Add(CreateColumnHeader("Megbízatás"), 4, 0);
        peoplePanel.Add(peopleHeader, 0, 0);

        var peopleEmpty = new Label
        {
            Text = "Senki sincs ehhez a megbízatáshoz beosztva. Válassz másik megbízatást fent, vagy állítsd be a Megbízatások fülön.",
            Padding = new Thickness(16),
            FontAttributes = FontAttributes.Italic
        };
        peopleEmpty.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
        SetMutedTextColor(peopleEmpty);

        PeopleList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 1 },
            EmptyView = peopleEmpty
        };
        PeopleList.SelectionChanged += OnPersonSelected;
        PeopleList.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#C2C7D2"), Color.FromArgb("#3A3A50"));
        peoplePanel.Add(PeopleList, 0, 1);

        body.Add(peoplePanel, 0, 0);

        var separator = new BoxView();
        separator.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#DDDDDD"), Color.FromArgb("#333333"));
        body.Add(separator, 1, 0);

        var sidePanel = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 6,
            Padding = new Thickness(8, 0, 0, 0)
        };

        ShowDutyPicker = new Picker { Title = "Mutasd megbízás…" };
        ShowDutyPicker.SetDynamicResource(Picker.FontSizeProperty, "Fs13");
        ShowDutyPicker.SelectedIndexChanged += OnShowDutyChanged;
        sidePanel.Add(ShowDutyPicker, 0, 0);

        LastDutyPicker = new Picker { Title = "Legutóbb…" };
        LastDutyPicker.SetDynamicResource(Picker.FontSizeProperty, "Fs13");
        LastDutyPicker.SelectedIndexChanged += OnLastDutyChanged;
        sidePanel.Add(LastDutyPicker, 0, 1);

        SearchEntry = new Entry { Placeholder = "Keresés (név)…" };
        SearchEntry.SetDynamicResource(Entry.FontSizeProperty, "Fs13");
        SearchEntry.TextChanged += OnSearchChanged;
        sidePanel.Add(SearchEntry, 0, 2);

        var historyHeader = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(92)),
                new ColumnDefinition(GridLength.Star)
            },
            Padding = new Thickness(2, 2),
            ColumnSpacing = 4
        };
        historyHeader.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#E6E9EF"), Color.FromArgb("#22223A"));
        historyHeader.Add(CreateColumnHeader("Dátum"), 0, 0);
        historyHeader.Add(CreateColumnHeader("Előzmények"), 1, 0);
        sidePanel.Add(historyHeader, 0, 3);

        var historyEmpty = new Label
        {
            Text = "Nincs előzmény.",
            Padding = new Thickness(12),
            FontAttributes = FontAttributes.Italic
        };
        historyEmpty.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        SetMutedTextColor(historyEmpty);

        HistoryList = new CollectionView
        {
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 1 },
            EmptyView = historyEmpty
        };
        HistoryList.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#EDEFF4"), Color.FromArgb("#22223A"));
        sidePanel.Add(HistoryList, 0, 4);

        var notesLabel = new Label
        {
            Text = "Megjegyzések",
            FontAttributes = FontAttributes.Bold
        };
        notesLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        SetSecondaryTextColor(notesLabel);
        sidePanel.Add(notesLabel, 0, 5);

        NoteEditor = new Editor
        {
            HeightRequest = 70,
            AutoSize = EditorAutoSizeOption.Disabled
        };
        NoteEditor.SetDynamicResource(Editor.FontSizeProperty, "Fs13");
        sidePanel.Add(NoteEditor, 0, 6);

        body.Add(sidePanel, 2, 0);

        root.Add(body, 0, 1);

        // Lábléc: "Nincs" jelölő, figyelmeztetés, gombok
        var footer = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10,
            Padding = new Thickness(0, 4, 0, 0)
        };

        var noneStack = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center
        };

        NoneCheck = new CheckBox { VerticalOptions = LayoutOptions.Center };
        NoneCheck.CheckedChanged += OnNoneToggled;
        noneStack.Add(NoneCheck);

        var noneLabel = new Label
        {
            Text = "Nincs (senki)",
            VerticalOptions = LayoutOptions.Center
        };
        noneLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        SetSecondaryTextColor(noneLabel);
        noneStack.Add(noneLabel);

        footer.Add(noneStack, 0, 0);

        WarnLabel = new Label
        {
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(14, 0),
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.WordWrap
        };
        WarnLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        footer.Add(WarnLabel, 1, 0);

        var clearButton = new Button
        {
            Text = "Törlés",
            WidthRequest = 110,
            TextColor = Colors.White
        };
        clearButton.Clicked += OnClearClicked;
        clearButton.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("Danger"));
        footer.Add(clearButton, 2, 0);

        var buttonStack = new HorizontalStackLayout { Spacing = 10 };

        var okButton = new Button
        {
            Text = "OK",
            WidthRequest = 120,
            TextColor = Colors.White
        };
        okButton.Clicked += OnOkClicked;
        okButton.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("Success"));
        buttonStack.Add(okButton);

        var cancelButton = new Button
        {
            Text = "Mégse",
            WidthRequest = 120
        };
        cancelButton.Clicked += OnCancelClicked;
        buttonStack.Add(cancelButton);

        footer.Add(buttonStack, 3, 0);

        root.Add(footer, 0, 2);

        Content = root;
    }

    private static Label CreateColumnHeader(string text)
    {
        var label = new Label
        {
            Text = text,
            FontAttributes = FontAttributes.Bold
        };
        label.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        return label;
    }

    /// <summary>
    /// Takes the light-theme and dark-theme colours from the resources named here.
    /// </summary>
    private void SetSecondaryTextColor(Label label)
    {
        label.SetAppThemeColor(Label.TextColorProperty,
            FindStaticResource("TextSecondaryLight") as Color,
            FindStaticResource("TextSecondaryDark") as Color);
    }

    private void SetMutedTextColor(Label label)
    {
        label.SetAppThemeColor(Label.TextColorProperty,
            FindStaticResource("TextMutedLight") as Color,
            FindStaticResource("TextMutedDark") as Color);
    }

    /// <summary>
    /// Looks in the page resources first, then the application resources. A missing key yields
    /// null, and callers cast the result with "as".
    /// </summary>
    private object FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
