/*
 * Lets the user create, edit and delete circuit overseer visit weeks: a week list on the right,
 * and on the left an editor for the selected week's dates, overseer name, talk title, field
 * service slots and lunch hosts. LoadAsync reloads people and visit events from the repository and
 * rebuilds the list. ShowForm rebuilds the editor from the shared `_selected` event. Every edit
 * changes that event in place and goes through SaveAsync. The `_filling` flag mutes change
 * handlers while the code itself is setting controls.
 */
using Congregation.App.Onboarding;
using Congregation.App.Storage;
using Congregation.Core.Entities;

namespace Congregation.App;

public partial class KofSzolgalatiHetPage : ContentPage
{
    /// <summary>
    /// Monday-first order. A DayOfWeek maps to an index with ((int)day + 6) % 7, so Sunday (0)
    /// gives 6 and Monday (1) gives 0. An index maps back with (index + 1) % 7.
    /// </summary>
    static readonly string[] DayNames = ["hétfő", "kedd", "szerda", "csütörtök", "péntek", "szombat", "vasárnap"];
    /// <summary>
    /// Each of these days gets one lunch picker, in this order.
    /// </summary>
    static readonly DayOfWeek[] LunchDays = [DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday];
    const string KingdomHall = "Királyságterem";

    readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Sorted by display name. A picker's index i above 0 means `_people[i - 1]`, so this list must
    /// stay the same between building a picker and handling its change.
    /// </summary>
    List<Person> _people = new();
    /// <summary>
    /// The event being edited. It is the same instance the list row holds, so edits change it
    /// directly before saving.
    /// </summary>
    CongregationEvent? _selected;
    /// <summary>
    /// True while code fills the list or the form. Selection and picker handlers return early so
    /// programmatic updates neither overwrite `_selected` nor trigger saves.
    /// </summary>
    bool _filling;

    public KofSzolgalatiHetPage(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        InitializeComponent();
        // Set after InitializeComponent because that method creates WeeksList.
        WeeksList.ItemTemplate = new DataTemplate(() =>
        {
            var week = new Label { VerticalOptions = LayoutOptions.Center };
            week.SetBinding(Label.TextProperty, nameof(KofWeekRow.Week));
            var name = new Label { VerticalOptions = LayoutOptions.Center };
            name.SetBinding(Label.TextProperty, nameof(KofWeekRow.Overseer));
            Grid.SetColumn(name, 1);
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(260), new ColumnDefinition(GridLength.Star) },
                Padding = new Thickness(10, 8), ColumnSpacing = 6, Children = { week, name }
            };
            row.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#1A1A2A"));
            return row;
        });
    }

    /// <summary>
    /// One list row. Week and Overseer are computed once per load for binding.
    /// </summary>
    sealed record KofWeekRow(CongregationEvent Event, string Week, string Overseer);

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Any load failure is shown in an alert instead of escaping the async void handler.
        try { await LoadAsync(); }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    async Task LoadAsync()
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        _people = (await repo.GetAllPeopleAsync()).OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Only circuit overseer visits, oldest first. A missing overseer name shows as an empty
        // cell.
        var rows = (await repo.GetAllCongregationEventsAsync())
            .Where(e => e.Type == CongregationEventType.CircuitOverseerVisit)
            .OrderBy(e => e.StartDate)
            .Select(e => new KofWeekRow(e, WeekLabel(e), e.CircuitOverseerName ?? ""))
            .ToList();
        // The rows are new objects on every load, so the selection is restored by event Id rather
        // than by reference. If that Id is gone, nothing is selected.
        var keep = _selected?.Id;
        // Setting ItemsSource and SelectedItem raises SelectionChanged; the flag keeps
        // OnWeekSelected from running ShowForm here.
        _filling = true;
        WeeksList.ItemsSource = rows;
        WeeksList.SelectedItem = rows.FirstOrDefault(r => r.Event.Id == keep);
        _filling = false;
        // Re-read from the list, so `_selected` now points at the freshly loaded instance, or
        // null.
        _selected = (WeeksList.SelectedItem as KofWeekRow)?.Event;
        EmptyStateLabel.IsVisible = rows.Count == 0;
        ShowForm();
    }

    /// <summary>
    /// An open-ended event shows its start date twice, for example "2024.05.07. – 05.07.".
    /// </summary>
    static string WeekLabel(CongregationEvent e) =>
        $"{e.StartDate:yyyy.MM.dd.} – {e.EndDate ?? e.StartDate:MM.dd.}";

    void OnWeekSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_filling) return;
        _selected = (e.CurrentSelection.FirstOrDefault() as KofWeekRow)?.Event;
        ShowForm();
    }

    void ShowForm()
    {
        var ev = _selected;
        // With no selection the form and delete button are hidden and nothing else is filled.
        FormPanel.IsVisible = DeleteButton.IsVisible = ev != null;
        if (ev == null) return;
        _filling = true;
        StartDateButton.Text = ev.StartDate.ToString("yyyy.MM.dd.");
        EndDateButton.Text = (ev.EndDate ?? ev.StartDate).ToString("yyyy.MM.dd.");
        CoNameEntry.Text = ev.CircuitOverseerName ?? "";
        TalkTitleEntry.Text = ev.ConcludingTalkTitle ?? "";

        FieldServiceContainer.Children.Clear();
        // Rows are built by index, and each row's handlers keep that index.
        var plan = ev.FieldServicePlan ?? new List<CoFieldServiceSlot>();
        for (int i = 0; i < plan.Count; i++) FieldServiceContainer.Children.Add(FieldServiceRow(ev, i));

        LunchContainer.Children.Clear();
        foreach (var day in LunchDays)
        {
            // The picker preselects the person already saved for this day, or the "—" placeholder
            // at index 0.
            var picker = PersonPicker("—", ev.LunchPlan?.FirstOrDefault(s => s.Day == day)?.PersonId);
            picker.SelectedIndexChanged += async (_, _) =>
            {
                if (_filling) return;
                // Drops any slot for this day and adds at most one back, so each day keeps no more
                // than one lunch host. Picking "—" removes the day.
                var list = (ev.LunchPlan ?? new List<CoLunchSlot>()).Where(s => s.Day != day).ToList();
                if (picker.SelectedIndex > 0) list.Add(new CoLunchSlot(day, _people[picker.SelectedIndex - 1].Id));
                ev.LunchPlan = list;
                await SaveAsync(ev);
            };
            LunchContainer.Children.Add(FormRow(DayNames[((int)day + 6) % 7], picker));
        }
        // Reset only after every control is filled, so none of the handlers attached above saved
        // during the fill.
        _filling = false;
    }

    Picker PersonPicker(string first, Guid? current)
    {
        var picker = new Picker { ItemsSource = new[] { first }.Concat(_people.Select(p => p.DisplayName)).ToList() };
        // Index 0 is `first`. When no person has the given Id, FindIndex returns -1, which gives
        // 0, the placeholder.
        picker.SelectedIndex = current is { } id ? _people.FindIndex(p => p.Id == id) + 1 : 0;
        return picker;
    }

    Grid FieldServiceRow(CongregationEvent ev, int index)
    {
        // The slot at `index` is read again on each change, because an earlier change may have
        // replaced the record.
        var slot = ev.FieldServicePlan![index];
        var day = new Picker { ItemsSource = DayNames, SelectedIndex = ((int)slot.Day + 6) % 7 };
        var time = new TimePicker { Time = slot.Time.ToTimeSpan(), Format = "HH:mm" };
        // A Kingdom Hall slot shows index 0 whatever HostId holds.
        var place = PersonPicker(KingdomHall, slot.HostIsKingdomHall ? null : slot.HostId);
        var remove = new Button { Text = "✕", Padding = new Thickness(0) };
        // Replaces the whole slot record at its index and saves. Each handler below builds the new
        // record from the current slot with `with`, so only one field changes.
        async Task Update(CoFieldServiceSlot changed)
        {
            if (_filling) return;
            ev.FieldServicePlan![index] = changed;
            await SaveAsync(ev);
        }
        day.SelectedIndexChanged += async (_, _) => await Update(ev.FieldServicePlan![index] with { Day = (DayOfWeek)((day.SelectedIndex + 1) % 7) });
        // TimePicker has no time-changed event here, so all property changes are filtered down to
        // Time.
        time.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(TimePicker.Time) && time.Time is { } t)
                await Update(ev.FieldServicePlan![index] with { Time = TimeOnly.FromTimeSpan(t) });
        };
        // Index 0 marks the slot as Kingdom Hall and clears the host. A person index clears that
        // flag.
        place.SelectedIndexChanged += async (_, _) => await Update(place.SelectedIndex > 0
            ? ev.FieldServicePlan![index] with { HostId = _people[place.SelectedIndex - 1].Id, HostIsKingdomHall = false }
            : ev.FieldServicePlan![index] with { HostId = null, HostIsKingdomHall = true });
        remove.Clicked += async (_, _) =>
        {
            // Deleting shifts the later slots down, so ShowForm rebuilds every row to renew the
            // indices the row handlers keep.
            ev.FieldServicePlan!.RemoveAt(index);
            await SaveAsync(ev);
            ShowForm();
        };
        Grid.SetColumn(time, 1);
        Grid.SetColumn(place, 2);
        Grid.SetColumn(remove, 3);
        return new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(150), new ColumnDefinition(260), new ColumnDefinition(GridLength.Star), new ColumnDefinition(44) },
            ColumnSpacing = 8, Children = { day, time, place, remove }
        };
    }

    async void OnAddFieldService(object? sender, EventArgs e)
    {
        if (_selected is not { } ev) return;
        (ev.FieldServicePlan ??= new List<CoFieldServiceSlot>()).Add(new CoFieldServiceSlot(DayOfWeek.Wednesday, new TimeOnly(9, 30), null, true));
        await SaveAsync(ev);
        ShowForm();
    }

    async void OnNew(object? sender, EventArgs e)
    {
        // A látogatás a következő hét keddjétől vasárnapig tart.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Eight days after the Monday that MondayOf returns. Given a Monday on day 3, the start is
        // day 11 and the end, five days later, is day 16.
        var tuesday = WeekPublishState.MondayOf(today).AddDays(8);
        var ev = new CongregationEvent
        {
            Id = Guid.NewGuid(), Type = CongregationEventType.CircuitOverseerVisit, Name = "Körzetfelvigyázói látogatás",
            StartDate = tuesday, EndDate = tuesday.AddDays(5),
            UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = OnboardingState.MyPersonId,
        };
        // Set before LoadAsync, so the new week is selected and opened after the reload.
        _selected = ev;
        await SaveAsync(ev);
        await LoadAsync();
    }

    async void OnDelete(object? sender, EventArgs e)
    {
        if (_selected is not { } ev) return;
        // Cancelling the confirmation leaves everything unchanged.
        if (!await DisplayAlert("KÖF-hét törlése", $"Törlöd ezt a hetet ({WeekLabel(ev)})?", "Törlés", "Mégse")) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.DeleteCongregationEventAsync(ev.Id);
        // Cleared before the reload so LoadAsync does not try to select the deleted week.
        _selected = null;
        await LoadAsync();
    }

    async void OnPickStartDate(object? sender, EventArgs e) => await PickDateAsync(start: true);

    async void OnPickEndDate(object? sender, EventArgs e) => await PickDateAsync(start: false);

    async Task PickDateAsync(bool start)
    {
        if (_selected is not { } ev) return;
        // An end date that is not set opens the calendar at the start date.
        var picked = await new CalendarModalPage(start ? ev.StartDate : ev.EndDate ?? ev.StartDate,
            start ? "Hét kezdő dátuma" : "Befejezés dátuma").ShowAsync(Navigation);
        // A null result means the calendar was dismissed without a choice.
        if (picked is not { } d) return;
        if (start) ev.StartDate = d; else ev.EndDate = d;
        // Moving the start past the end pulls the end forward to match. A null end stays null,
        // because a comparison with null is false.
        if (ev.EndDate < ev.StartDate) ev.EndDate = ev.StartDate;
        await SaveAsync(ev);
        await LoadAsync();
    }

    async void OnFieldUnfocused(object? sender, FocusEventArgs e)
    {
        if (_selected is not { } ev) return;
        // Saves both text fields on blur of either one. Blank text is stored as null and other
        // text is trimmed. The reload then updates the overseer column.
        ev.CircuitOverseerName = string.IsNullOrWhiteSpace(CoNameEntry.Text) ? null : CoNameEntry.Text.Trim();
        ev.ConcludingTalkTitle = string.IsNullOrWhiteSpace(TalkTitleEntry.Text) ? null : TalkTitleEntry.Text.Trim();
        await SaveAsync(ev);
        await LoadAsync();
    }

    /// <summary>
    /// Every save stamps the time and the current person before writing the event.
    /// </summary>
    async Task SaveAsync(CongregationEvent ev)
    {
        ev.UpdatedAt = DateTimeOffset.UtcNow;
        ev.UpdatedBy = OnboardingState.MyPersonId;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveCongregationEventAsync(ev);
    }

    /// <summary>
    /// These controls are built in code by InitializeComponent, which the constructor calls before
    /// anything reads them.
    /// </summary>
    Button DeleteButton = null!;
    VerticalStackLayout FormPanel = null!;
    Button StartDateButton = null!;
    Button EndDateButton = null!;
    Entry CoNameEntry = null!;
    Entry TalkTitleEntry = null!;
    VerticalStackLayout FieldServiceContainer = null!;
    VerticalStackLayout LunchContainer = null!;
    Label EmptyStateLabel = null!;
    CollectionView WeeksList = null!;

    void InitializeComponent()
    {
        Title = "KÖF szolgálati hét";

        // Toolbar: new week / delete week
        var newButton = new Button { Text = "＋ Új KÖF-hét", Style = (Style)Resource("SchedulerAccentButton") };
        newButton.Clicked += OnNew;
        DeleteButton = new Button { Text = "−", IsVisible = false, Style = (Style)Resource("DangerButton") };
        DeleteButton.Clicked += OnDelete;
        var toolbar = new HorizontalStackLayout { Spacing = 10, Children = { newButton, DeleteButton } };
        Grid.SetRow(toolbar, 0);

        // Week details form
        StartDateButton = DateButton(OnPickStartDate);
        EndDateButton = DateButton(OnPickEndDate);
        CoNameEntry = FormEntry("pl. Kovács Péter");
        TalkTitleEntry = FormEntry("A körzetfelvigyázó záró előadásának címe");

        var fieldHeader = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(150), new ColumnDefinition(260), new ColumnDefinition(GridLength.Star), new ColumnDefinition(44) },
            ColumnSpacing = 8, Margin = new Thickness(0, 2, 0, 0),
            Children =
            {
                Colored(Heading("Nap", 0, "Fs12"), "TextMutedLight", "TextMutedDark"),
                Colored(Heading("Idő", 1, "Fs12"), "TextMutedLight", "TextMutedDark"),
                Colored(Heading("Helyszín", 2, "Fs12"), "TextMutedLight", "TextMutedDark")
            }
        };

        FieldServiceContainer = new VerticalStackLayout { Spacing = 6 };

        var addFieldButton = new Button
        {
            Text = "＋ Szántóföldi alkalom", Padding = new Thickness(12, 5), HeightRequest = 34,
            HorizontalOptions = LayoutOptions.Start, TextColor = Colors.White
        };
        addFieldButton.SetDynamicResource(Button.FontSizeProperty, "Fs13");
        SetThemeColor(addFieldButton, VisualElement.BackgroundColorProperty, "TableHeaderLight", "TableHeaderDark");
        addFieldButton.Clicked += OnAddFieldService;

        LunchContainer = new VerticalStackLayout { Spacing = 6, Margin = new Thickness(0, 2, 0, 0) };

        var fieldTitle = Colored(TextLabel("Szántóföldi szolgálat ezen a héten", "Fs14"), "TextPrimaryLight", "TextPrimaryDark");
        fieldTitle.FontAttributes = FontAttributes.Bold;
        var lunchTitle = Colored(TextLabel("Ebéd a körzetfelvigyázóval", "Fs14"), "TextPrimaryLight", "TextPrimaryDark");
        lunchTitle.FontAttributes = FontAttributes.Bold;

        FormPanel = new VerticalStackLayout
        {
            Spacing = 10, IsVisible = false,
            Children =
            {
                FormRow("Hét kezdő dátuma", StartDateButton),
                FormRow("Befejezés dátuma", EndDateButton),
                FormRow("Körzetfelvigyázó neve", CoNameEntry),
                FormRow("Záró előadás címe", TalkTitleEntry),
                Divider(),
                fieldTitle,
                Colored(TextLabel("Az itt megadott alkalmak felülírják a hét rendes szántóföldi időpontjait a Heti programtervben.", "Fs12"), "TextMutedLight", "TextMutedDark"),
                fieldHeader,
                FieldServiceContainer,
                addFieldButton,
                Divider(),
                lunchTitle,
                Colored(TextLabel("Válassz egy gyülekezeti tagot minden napra (szerdától vasárnapig).", "Fs12"), "TextMutedLight", "TextMutedDark"),
                LunchContainer
            }
        };
        var formScroll = new ScrollView { Content = FormPanel };
        Grid.SetRow(formScroll, 1);

        EmptyStateLabel = Colored(TextLabel("Még nincs körzetfelvigyázói látogatás rögzítve. Add hozzá a következő KÖF-látogatást a fenti „＋ Új KÖF-hét” gombbal.", "Fs15"), "TextMutedLight", "TextMutedDark");
        EmptyStateLabel.IsVisible = false;
        EmptyStateLabel.HorizontalOptions = LayoutOptions.Center;
        EmptyStateLabel.VerticalOptions = LayoutOptions.Center;
        EmptyStateLabel.HorizontalTextAlignment = TextAlignment.Center;
        EmptyStateLabel.Margin = new Thickness(40, 0);
        Grid.SetRow(EmptyStateLabel, 1);

        var editorPane = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Padding = new Thickness(12, 10), RowSpacing = 10,
            Children = { toolbar, formScroll, EmptyStateLabel }
        };
        Grid.SetColumn(editorPane, 0);

        var separator = new BoxView();
        separator.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#D0D3DA"), Color.FromArgb("#2A2A3A"));
        Grid.SetColumn(separator, 1);

        // Week list
        var listHeader = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(260), new ColumnDefinition(GridLength.Star) },
            Padding = new Thickness(10, 8), ColumnSpacing = 6
        };
        SetThemeColor(listHeader, VisualElement.BackgroundColorProperty, "TableHeaderLight", "TableHeaderDark");
        var weekHeading = Heading("Hét", 0, "Fs12_5");
        weekHeading.TextColor = Colors.White;
        var overseerHeading = Heading("Körzetfelvigyázó", 1, "Fs12_5");
        overseerHeading.TextColor = Colors.White;
        listHeader.Children.Add(weekHeading);
        listHeader.Children.Add(overseerHeading);
        Grid.SetRow(listHeader, 0);

        var emptyWeeks = Colored(new Label { Text = "Nincs körzetfelvigyázói hét. Adj hozzá egyet a ＋ Új KÖF-hét gombbal.", Padding = new Thickness(16), FontAttributes = FontAttributes.Italic }, "TextMutedLight", "TextMutedDark");
        emptyWeeks.SetDynamicResource(Label.FontSizeProperty, "Fs13");

        WeeksList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 1 },
            EmptyView = emptyWeeks
        };
        WeeksList.SelectionChanged += OnWeekSelected;
        WeeksList.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#C2C7D2"), Color.FromArgb("#3A3A50"));
        Grid.SetRow(WeeksList, 1);

        var listPane = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Padding = new Thickness(0),
            Children = { listHeader, WeeksList }
        };
        Grid.SetColumn(listPane, 2);

        Content = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                new ColumnDefinition(1),
                new ColumnDefinition(new GridLength(2, GridUnitType.Star))
            },
            Padding = new Thickness(0),
            Children = { editorPane, separator, listPane }
        };
    }

    /// <summary>
    /// Looks up application-wide resources such as styles, theme colours and font-size keys.
    /// </summary>
    static object Resource(string key) => Application.Current!.Resources[key];

    /// <summary>
    /// Picks the light or dark colour resource from the app theme.
    /// </summary>
    static void SetThemeColor(BindableObject target, BindableProperty property, string lightKey, string darkKey) =>
        target.SetAppThemeColor(property, (Color)Resource(lightKey), (Color)Resource(darkKey));

    static Label Colored(Label label, string lightKey, string darkKey)
    {
        SetThemeColor(label, Label.TextColorProperty, lightKey, darkKey);
        return label;
    }

    static Label TextLabel(string text, string fontSize)
    {
        var label = new Label { Text = text };
        label.SetDynamicResource(Label.FontSizeProperty, fontSize);
        return label;
    }

    static Label Heading(string text, int column, string fontSize)
    {
        var label = TextLabel(text, fontSize);
        label.FontAttributes = FontAttributes.Bold;
        Grid.SetColumn(label, column);
        return label;
    }

    /// <summary>
    /// Caption in a fixed 210-wide right-aligned column, input filling the rest. The input's column
    /// is set here, so callers pass it unplaced.
    /// </summary>
    static Grid FormRow(string caption, View input)
    {
        var label = Colored(TextLabel(caption, "Fs13_5"), "TextSecondaryLight", "TextSecondaryDark");
        label.VerticalOptions = LayoutOptions.Center;
        label.HorizontalTextAlignment = TextAlignment.End;
        Grid.SetColumn(label, 0);
        Grid.SetColumn(input, 1);
        return new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(210), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10,
            Children = { label, input }
        };
    }

    /// <summary>
    /// Text is set later by ShowForm. The handler opens the calendar for the start or the end date.
    /// </summary>
    static Button DateButton(EventHandler clicked)
    {
        var button = new Button
        {
            HorizontalOptions = LayoutOptions.Start, WidthRequest = 210, HeightRequest = 44,
            Padding = new Thickness(12, 0)
        };
        button.SetDynamicResource(Button.FontSizeProperty, "Fs15");
        button.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#EEF1F6"), Color.FromArgb("#26263C"));
        SetThemeColor(button, Button.TextColorProperty, "TextPrimaryLight", "TextPrimaryDark");
        button.Clicked += clicked;
        return button;
    }

    /// <summary>
    /// Every form entry saves on losing focus through OnFieldUnfocused.
    /// </summary>
    Entry FormEntry(string placeholder)
    {
        var entry = new Entry { Placeholder = placeholder };
        entry.SetDynamicResource(Entry.FontSizeProperty, "Fs14");
        entry.Unfocused += OnFieldUnfocused;
        return entry;
    }

    /// <summary>
    /// A one-unit horizontal rule whose colour follows the app theme.
    /// </summary>
    static BoxView Divider()
    {
        var line = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 6) };
        line.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#D0D3DA"), Color.FromArgb("#2A2A3A"));
        return line;
    }
}
