/*
 * Lists upcoming meeting dates in a table of five task columns and lets the user fill two
 * positions per duty for a chosen date, plus two per-week publish flags. LoadAsync reads duty
 * types, meeting events, assignments, people, duty qualifications, service groups and
 * unavailability from the repository. It then builds the FeladatRow items and a PersonPickContext,
 * and reopens the editor for the remembered date. Selecting a row stores _selectedDate and fills
 * the editor list through ShowEditorAsync. A person button opens PersonSelectionPage, saves or
 * deletes that assignment, then reloads everything. The two check boxes write a WeekPublishState
 * for the week of the selected date, guarded by _suppressPublish while the editor sets them in
 * code.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.MeetingTasks;
using Microsoft.Maui.Controls.Internals;

namespace Congregation.App;

public partial class FeladatokPage : ContentPage
{
    /// <summary>
    /// Builds the whole page in code: a four-row grid holding the date label and publish check
    /// boxes, the editor list, a fixed header row and the scrolling table, with StatusLabel
    /// overlaid at the bottom right of the table's row. The templates are registered in Resources
    /// and the check box and selection handlers are wired here, so the constructor must call it
    /// before any event can fire. Header widths must match BuildFeladatRowTemplate: after the date
    /// column the star weights 1, 1.2, 1.25, 1 and 1.15 sum to 5.6, so the first duty column gets
    /// about 18% of the remaining width.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNullAttribute(nameof(SelectedDateLabel))]
    [System.Diagnostics.CodeAnalysis.MemberNotNullAttribute(nameof(PublishRow))]
    [System.Diagnostics.CodeAnalysis.MemberNotNullAttribute(nameof(AttendantCheck))]
    [System.Diagnostics.CodeAnalysis.MemberNotNullAttribute(nameof(AudioVideoCheck))]
    [System.Diagnostics.CodeAnalysis.MemberNotNullAttribute(nameof(EditorList))]
    [System.Diagnostics.CodeAnalysis.MemberNotNullAttribute(nameof(RowsList))]
    [System.Diagnostics.CodeAnalysis.MemberNotNullAttribute(nameof(StatusLabel))]
    private void InitializeComponent()
    {
        var appResources = Application.Current!.Resources;

        Title = "Feladatok";

        var editorItemTemplate = new DataTemplate(LoadDataTemplate);
        Resources.Add("EditorItemTemplate", editorItemTemplate);
        var rowTemplate = BuildFeladatRowTemplate();
        Resources.Add("RowTemplate", rowTemplate);

        var root = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)),
            Padding = new Thickness(0)
        };

        var topGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            Padding = new Thickness(14, 10, 14, 4)
        };
        Grid.SetRow(topGrid, 0);

        SelectedDateLabel = new Label
        {
            Text = "Válassz egy napot a listából.",
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)appResources["Danger"],
            VerticalOptions = LayoutOptions.Center
        };
        SelectedDateLabel.SetDynamicResource(Label.FontSizeProperty, "Fs16");
        topGrid.Children.Add(SelectedDateLabel);

        PublishRow = new HorizontalStackLayout
        {
            IsVisible = false,
            Spacing = 14,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(PublishRow, 1);

        var attendantStack = new HorizontalStackLayout { Spacing = 5 };
        AttendantCheck = new CheckBox { VerticalOptions = LayoutOptions.Center };
        AttendantCheck.CheckedChanged += OnAttendantToggled;
        attendantStack.Children.Add(AttendantCheck);
        var attendantLabel = new Label
        {
            Text = "Rendezés kiküldhető",
            VerticalOptions = LayoutOptions.Center
        };
        attendantLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
        attendantLabel.SetAppThemeColor(Label.TextColorProperty,
            (Color)appResources["TextSecondaryLight"], (Color)appResources["TextSecondaryDark"]);
        attendantStack.Children.Add(attendantLabel);
        PublishRow.Children.Add(attendantStack);

        var audioVideoStack = new HorizontalStackLayout { Spacing = 5 };
        AudioVideoCheck = new CheckBox { VerticalOptions = LayoutOptions.Center };
        AudioVideoCheck.CheckedChanged += OnAudioVideoToggled;
        audioVideoStack.Children.Add(AudioVideoCheck);
        var audioVideoLabel = new Label
        {
            Text = "Technika kiküldhető",
            VerticalOptions = LayoutOptions.Center
        };
        audioVideoLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
        audioVideoLabel.SetAppThemeColor(Label.TextColorProperty,
            (Color)appResources["TextSecondaryLight"], (Color)appResources["TextSecondaryDark"]);
        audioVideoStack.Children.Add(audioVideoLabel);
        PublishRow.Children.Add(audioVideoStack);

        topGrid.Children.Add(PublishRow);
        root.Children.Add(topGrid);

        EditorList = new VerticalStackLayout
        {
            Spacing = 1,
            Padding = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(EditorList, 1);
        BindableLayout.SetItemTemplate(EditorList, editorItemTemplate);
        root.Children.Add(EditorList);

        var dateColumn = new ColumnDefinition();
        ((Microsoft.Maui.Controls.Internals.IDynamicResourceHandler)dateColumn)
            .SetDynamicResource(ColumnDefinition.WidthProperty, "GwDateShort");

        var headerRow = new Grid
        {
            Padding = new Thickness(8, 5),
            ColumnSpacing = 6,
            ColumnDefinitions = new ColumnDefinitionCollection(
                dateColumn,
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.25, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.15, GridUnitType.Star)))
        };
        Grid.SetRow(headerRow, 2);
        headerRow.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            (Color)appResources["TableHeaderLight"], (Color)appResources["TableHeaderDark"]);

        Label HeaderLabel(string text, int column)
        {
            var label = new Label
            {
                Text = text,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.NoWrap,
                TextColor = Colors.White
            };
            label.SetDynamicResource(Label.FontSizeProperty, "Fs12");
            Grid.SetColumn(label, column);
            return label;
        }

        headerRow.Children.Add(HeaderLabel("Dátum", 0));
        headerRow.Children.Add(HeaderLabel("Rendező", 1));
        headerRow.Children.Add(HeaderLabel("Képtechnikus", 2));
        headerRow.Children.Add(HeaderLabel("Hangtechnikus", 3));
        headerRow.Children.Add(HeaderLabel("Mikrofon", 4));
        headerRow.Children.Add(HeaderLabel("Kapuügyelet", 5));
        root.Children.Add(headerRow);

        RowsList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemTemplate = rowTemplate,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 1 }
        };
        Grid.SetRow(RowsList, 3);
        RowsList.SelectionChanged += OnRowSelected;
        RowsList.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Color.FromArgb("#C2C7D2"), Color.FromArgb("#3A3A50"));
        root.Children.Add(RowsList);

        StatusLabel = new Label
        {
            VerticalOptions = LayoutOptions.End,
            HorizontalOptions = LayoutOptions.End,
            Padding = new Thickness(12, 6)
        };
        Grid.SetRow(StatusLabel, 3);
        StatusLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        StatusLabel.SetAppThemeColor(Label.TextColorProperty,
            (Color)appResources["TextMutedLight"], (Color)appResources["TextMutedDark"]);
        root.Children.Add(StatusLabel);

        Content = root;
    }

    // Egy feladatsor sablonja: dátum és az öt beosztás oszlopa
    private DataTemplate BuildFeladatRowTemplate() => new(() =>
    {
        var grid = new Grid
        {
            Padding = new Thickness(8, 5),
            ColumnSpacing = 6,
            MinimumHeightRequest = 40
        };
        // The row background comes from FeladatRow.RowBackground, which LoadAsync sets to a
        // highlight for the selected date and to transparent otherwise.
        grid.SetBinding(VisualElement.BackgroundColorProperty, nameof(FeladatRow.RowBackground));

        // The date column width follows the GwDateShort resource dynamically, like the header's
        // date column, so both stay aligned when that resource changes.
        var dateColumn = new ColumnDefinition();
        ((IDynamicResourceHandler)dateColumn).SetDynamicResource(ColumnDefinition.WidthProperty, "GwDateShort");
        grid.ColumnDefinitions.Add(dateColumn);
        // These five star weights repeat the header row's in the same order; changing one set
        // without the other misaligns the table columns.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });

        // Colours are resolved each time the template creates a row; a missing key yields null.
        var light = StaticColor("TextPrimaryLight");
        var dark = StaticColor("TextPrimaryDark");

        // Local helper making one single-line, vertically centred cell whose text is bound to the
        // FeladatRow property named by path.
        Label Cell(int column, string path, bool bold = false)
        {
            var label = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            if (bold)
                label.FontAttributes = FontAttributes.Bold;
            Grid.SetColumn(label, column);
            label.SetBinding(Label.TextProperty, path);
            label.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
            label.SetAppThemeColor(Label.TextColorProperty, light, dark);
            return label;
        }

        // Column order must match TaskDuties and the header labels, because LoadAsync fills the
        // five name properties from tasks[0] to tasks[4] in that order.
        grid.Children.Add(Cell(0, nameof(FeladatRow.DateLabel), bold: true));
        grid.Children.Add(Cell(1, nameof(FeladatRow.Rendezo)));
        grid.Children.Add(Cell(2, nameof(FeladatRow.Keptechnikus)));
        grid.Children.Add(Cell(3, nameof(FeladatRow.Hangtechnikus)));
        grid.Children.Add(Cell(4, nameof(FeladatRow.Mikrofon)));
        grid.Children.Add(Cell(5, nameof(FeladatRow.Kapuugyelet)));
        return grid;
    });

    /// <summary>
    /// Looks the key up in the page's own Resources first, then in the application's; returns null
    /// when the key is absent from both or the value is not a Color.
    /// </summary>
    private Color StaticColor(string key)
    {
        if (Resources.TryGetValue(key, out var value)
            || (Application.Current?.Resources.TryGetValue(key, out value) ?? false))
            return value as Color;
        return null;
    }

        
        /// <summary>
        /// Editor item template: the duty name right-aligned in a fixed 200-unit column, then two
        /// person buttons sharing the remaining width equally, with an 18-unit column for the
        /// ampersand between them.
        /// </summary>
        private object LoadDataTemplate() {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(200)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(18)),
                    new ColumnDefinition(GridLength.Star)
                },
                Padding = new Thickness(10, 4),
                ColumnSpacing = 8,
                MinimumHeightRequest = 40
            };

            var label = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.End
            };
            Grid.SetColumn(label, 0);
            label.SetBinding(Label.TextProperty, nameof(FeladatEditorItem.DutyName));
            label.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            label.SetAppThemeColor(Label.TextColorProperty, LookupColor("TextSecondaryLight"), LookupColor("TextSecondaryDark"));
            grid.Children.Add(label);

            var person1Button = new Button
            {
                Padding = new Thickness(10, 4),
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 34
            };
            Grid.SetColumn(person1Button, 1);
            person1Button.SetBinding(Button.TextProperty, nameof(FeladatEditorItem.Person1));
            // The button's BindingContext is its FeladatEditorItem, which PickAsync reads to learn
            // the date and duty; this handler only fixes the position to 1.
            person1Button.Clicked += OnPickPos1;
            // Buttons are enabled through FeladatEditorItem.Editable, which ShowEditorAsync always
            // sets to true.
            person1Button.SetBinding(VisualElement.IsEnabledProperty, nameof(FeladatEditorItem.Editable));
            person1Button.SetDynamicResource(Button.FontSizeProperty, "Fs13");
            person1Button.SetAppThemeColor(VisualElement.BackgroundColorProperty, LookupColor("PersonButtonLight"), LookupColor("PersonButtonDark"));
            person1Button.SetAppThemeColor(Button.TextColorProperty, LookupColor("TextPrimaryLight"), LookupColor("TextPrimaryDark"));
            grid.Children.Add(person1Button);

            var ampersandLabel = new Label
            {
                Text = "&",
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(ampersandLabel, 2);
            ampersandLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            ampersandLabel.SetAppThemeColor(Label.TextColorProperty, LookupColor("TextMutedLight"), LookupColor("TextMutedDark"));
            grid.Children.Add(ampersandLabel);

            var person2Button = new Button
            {
                Padding = new Thickness(10, 4),
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 34
            };
            Grid.SetColumn(person2Button, 3);
            person2Button.SetBinding(Button.TextProperty, nameof(FeladatEditorItem.Person2));
            // Same wiring as the first button but for position 2, with an alternate background so
            // the two slots look different.
            person2Button.Clicked += OnPickPos2;
            person2Button.SetBinding(VisualElement.IsEnabledProperty, nameof(FeladatEditorItem.Editable));
            person2Button.SetDynamicResource(Button.FontSizeProperty, "Fs13");
            person2Button.SetAppThemeColor(VisualElement.BackgroundColorProperty, LookupColor("PersonButtonAltLight"), LookupColor("PersonButtonAltDark"));
            person2Button.SetAppThemeColor(Button.TextColorProperty, LookupColor("TextPrimaryLight"), LookupColor("TextPrimaryDark"));
            grid.Children.Add(person2Button);

            return grid;
        }

        /// <summary>
        /// Same lookup order as StaticColor (page resources, then application resources), with
        /// explicit null checks; returns null when the key is missing or the value is not a Color.
        /// </summary>
        private Color LookupColor(string key) {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value as Color;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                return appValue as Color;
            return null;
        }
    /// <summary>A feladatok sorrendje a táblázat oszlopaiban.</summary>
    internal static readonly string[] TaskDuties = { "Rendező", "Képtechnikus", "Hangtechnikus", "Mikrofon", "Kapuügyelet" };

    /// <summary>
    /// UI elements assigned by InitializeComponent.
    /// </summary>
    private Label SelectedDateLabel;
    private HorizontalStackLayout PublishRow;
    private CheckBox AttendantCheck;
    private CheckBox AudioVideoCheck;
    private VerticalStackLayout EditorList;
    private CollectionView RowsList;
    private Label StatusLabel;

    private readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Every duty type from the last load, used to resolve ids to names.
    /// </summary>
    private List<DutyType> _duties = new();
    private List<MeetingTaskAssignment> _assignments = new();
    /// <summary>
    /// For each meeting date, the distinct duty type ids of all slots on that date's meeting
    /// events; ShowEditorAsync prefers these to the fixed five duties.
    /// </summary>
    private Dictionary<DateOnly, List<Guid>> _slotDuties = new();
    private Dictionary<Guid, string> _personName = new();
    /// <summary>
    /// Null until the first successful LoadAsync; PickAsync does nothing while it is null.
    /// </summary>
    private PersonPickContext? _pickContext;
    /// <summary>
    /// Kept across reloads so LoadAsync can highlight the row and reopen the editor for the same
    /// date.
    /// </summary>
    private DateOnly? _selectedDate;
    /// <summary>
    /// True only while ShowEditorAsync sets the check boxes, so their CheckedChanged events do not
    /// write the loaded state back.
    /// </summary>
    private bool _suppressPublish;

    public FeladatokPage(CongregationRepositoryProvider repositoryProvider)
    {
        // The repository is fetched from the provider at each load, pick and publish save, not
        // held by the page.
        _repositoryProvider = repositoryProvider;
        InitializeComponent();
    }

    /// <summary>
    /// Reloads on every appearance, so meeting dates or people changed elsewhere show up when the
    /// page is revisited.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    /// <summary>The named duty types of a section, added when missing (same id on every device).</summary>
    public static async Task<List<DutyType>> EnsureDutyTypesAsync(Congregation.Core.Storage.ICongregationRepository repo,
        DutySection section, DutyCategory category, IEnumerable<string> names)
    {
        // Existing duty types are matched by Name only, whatever their section or category; only
        // names with no match create a new type.
        var all = await repo.GetAllDutyTypesAsync();
        var result = new List<DutyType>();
        foreach (var name in names)
        {
            var duty = all.FirstOrDefault(d => d.Name == name);
            if (duty is null)
            {
                // The id is the MD5 hash of "DutyType|section|name" turned into a Guid, so the
                // same name and section created on two devices produce the same id rather than two
                // separate duty types.
                duty = new DutyType
                {
                    Id = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes($"DutyType|{section}|{name}"))),
                    Name = name, Category = category, Section = section,
                    EligibilityRule = new EligibilityRule { AllowedRoles = [], AllowedGenders = [] },
                };
                await repo.SaveDutyTypeAsync(duty);
            }
            // The result keeps the order of names, one entry per name, so callers can index it by
            // position; LoadAsync relies on this for tasks[0] to tasks[4].
            result.Add(duty);
        }
        return result;
    }

    private async Task LoadAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // Must run before the duty list is read, so the five task duties are present in
            // _duties; ShowEditorAsync's fallback looks them up with First and needs every name to
            // exist.
            var tasks = await EnsureDutyTypesAsync(repo, DutySection.Tasks, DutyCategory.Meeting, TaskDuties);
            var allDuties = await repo.GetAllDutyTypesAsync();
            _duties = allDuties.ToList();
            // Events are read from seven days before today to 120 days after it, keeping only
            // midweek and weekend meetings, sorted by date.
            var today = DateOnly.FromDateTime(DateTime.Today);
            // The generated meeting events (their slots come from the slot templates) give the dates.
            var events = (await repo.GetScheduleEventsInRangeAsync(today.AddDays(-7), today.AddDays(120)))
                .Where(e => e.EventType is EventType.MidweekMeeting or EventType.WeekendMeeting)
                .OrderBy(e => e.Date).ToList();
            // Several events on one day merge into one entry: events on that day whose slots use
            // duties A, B and B, C give [A, B, C].
            _slotDuties = events.GroupBy(e => e.Date).ToDictionary(g => g.Key,
                g => g.SelectMany(e => e.Slots).Select(s => s.DutyTypeId).Distinct().ToList());
            // Assignments reach a year back, further than the events, so FeladatokHistory has past
            // data for the picker; the table itself shows only dates of the loaded events.
            _assignments = (await repo.GetMeetingTaskAssignmentsInRangeAsync(today.AddYears(-1), today.AddDays(120))).ToList();
            var people = await repo.GetAllPeopleAsync();
            // ToDictionary throws on duplicate person ids, and the catch below reports that in
            // StatusLabel.
            _personName = people.ToDictionary(p => p.Id, p => p.DisplayName);

            // Builds a map from person id to the set of duty type ids assigned to that person, for
            // the picker's qualification data.
            var dutyIds = new Dictionary<Guid, HashSet<Guid>>();
            foreach (var a in await repo.GetAllPersonDutyTypeAssignmentsAsync())
            {
                if (!dutyIds.TryGetValue(a.PersonId, out var set)) dutyIds[a.PersonId] = set = new HashSet<Guid>();
                set.Add(a.DutyTypeId);
            }
            var groups = (await repo.GetAllServiceGroupsAsync()).ToDictionary(g => g.Id, g => g.Name);
            // Maps each person id to their unavailability ranges with the reason, using an empty
            // string when the reason is null.
            var unavailability = new Dictionary<Guid, List<(DateOnly Start, DateOnly End, string Category)>>();
            foreach (var u in await repo.GetAllUnavailabilityAsync())
            {
                if (!unavailability.TryGetValue(u.PersonId, out var l)) unavailability[u.PersonId] = l = new();
                l.Add((u.DateRangeStart, u.DateRangeEnd, u.Reason ?? ""));
            }
            // Only active people are offered; a group name is mapped only for people whose
            // ServiceGroupId exists among the loaded groups.
            _pickContext = new PersonPickContext
            {
                People = people.Where(p => p.Status == PersonStatus.Active).ToList(),
                GroupNameByPerson = people.Where(p => p.ServiceGroupId is { } g && groups.ContainsKey(g))
                    .ToDictionary(p => p.Id, p => groups[p.ServiceGroupId!.Value]),
                DutyTypeIdsByPerson = dutyIds,
                MeetingDutyTypes = tasks,
                History = FeladatokHistory.Build(_assignments, _duties.ToDictionary(d => d.Id, d => d.Name)),
                Unavailability = unavailability,
            };

            // One row per distinct event date; each duty cell is filled by Names, and the row
            // equal to _selectedDate gets the highlight colour.
            var rows = events.Select(e => e.Date).Distinct().Select(d => new FeladatRow(d, FormatDate(d),
                Names(d, tasks[0]), Names(d, tasks[1]), Names(d, tasks[2]), Names(d, tasks[3]), Names(d, tasks[4]),
                d == _selectedDate ? Color.FromArgb("#FFF3C4") : Colors.Transparent)).ToList();
            RowsList.ItemsSource = rows;
            StatusLabel.Text = rows.Count == 0
                ? "Nincs összejövetel a listában: add meg az összejövetelek napját a Gyülekezet adatai oldalon."
                : $"{rows.Count} alkalom";
            // Reopens the editor after every reload, for example after PickAsync, so it shows the
            // new assignment.
            if (_selectedDate is { } sel) await ShowEditorAsync(sel);
        }
        catch (Exception ex)
        {
            // A failure anywhere in loading, including the editor refresh, is shown in StatusLabel
            // instead of propagating.
            StatusLabel.Text = "Hiba: " + ex.Message;
        }
    }

    /// <summary>
    /// Joins every person assigned to that date and duty in position order with ", "; an unknown
    /// person shows as "?", and no assignments give an empty cell.
    /// </summary>
    private string Names(DateOnly date, DutyType duty) => string.Join(", ", _assignments
        .Where(a => a.Date == date && a.DutyTypeId == duty.Id).OrderBy(a => a.Position)
        .Select(a => _personName.GetValueOrDefault(a.PersonId, "?")));

    /// <summary>
    /// Formats as year.month.day followed by a trailing dot using invariant culture, then a space
    /// and the Hungarian weekday name.
    /// </summary>
    private static string FormatDate(DateOnly d) =>
        d.ToString("yyyy.MM.dd.", System.Globalization.CultureInfo.InvariantCulture) + " " + ScheduleFormatting.DayOfWeekToHungarian(d.DayOfWeek);

    private async void OnRowSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores a cleared selection; only a FeladatRow selection changes the date.
        if (e.CurrentSelection.FirstOrDefault() is not FeladatRow row) return;
        _selectedDate = row.Date;
        await ShowEditorAsync(row.Date);
    }

    /// <summary>The date's duties: the slots generated from the templates, else the five task duties.</summary>
    private async Task ShowEditorAsync(DateOnly date)
    {
        SelectedDateLabel.Text = FormatDate(date);
        // A date missing from _slotDuties, or with no slots, falls back to the five TaskDuties
        // looked up by name; slot ids with no matching duty type are dropped by OfType.
        var ids = _slotDuties.GetValueOrDefault(date) ?? new List<Guid>();
        var duties = ids.Count > 0
            ? ids.Select(id => _duties.FirstOrDefault(d => d.Id == id)).OfType<DutyType>().ToList()
            : TaskDuties.Select(n => _duties.First(d => d.Name == n)).ToList();
        // Each editor item carries the people at positions 1 and 2 for its duty on that date.
        BindableLayout.SetItemsSource(EditorList, duties.Select(d => new FeladatEditorItem(d, date,
            PersonAt(date, d, 1), PersonAt(date, d, 2), true)).ToList());

        var repo = await _repositoryProvider.GetRepositoryAsync();
        // Publish flags are kept per week, so all dates in the same week share one pair of check
        // box states.
        var monday = WeekPublishState.MondayOf(date);
        var states = (await repo.GetAllWeekPublishStatesAsync()).Where(s => s.WeekStart == monday).ToList();
        // Setting IsChecked raises CheckedChanged; the flag makes SavePublishAsync return early so
        // showing the stored state does not save it again.
        _suppressPublish = true;
        AttendantCheck.IsChecked = states.Any(s => s.Module == ScheduleModule.TasksAttendant && s.Published);
        AudioVideoCheck.IsChecked = states.Any(s => s.Module == ScheduleModule.TasksAudioVideo && s.Published);
        _suppressPublish = false;
        // Shown on the first selection and never hidden again.
        PublishRow.IsVisible = true;
    }

    /// <summary>
    /// Returns the name of the person at one position, "?" if the person is unknown, or "—" when
    /// nobody is assigned.
    /// </summary>
    private string PersonAt(DateOnly date, DutyType duty, int position) =>
        _assignments.FirstOrDefault(a => a.Date == date && a.DutyTypeId == duty.Id && a.Position == position) is { } a
            ? _personName.GetValueOrDefault(a.PersonId, "?") : "—";

    private void OnPickPos1(object? sender, EventArgs e) => PickAsync(sender, 1);
    private void OnPickPos2(object? sender, EventArgs e) => PickAsync(sender, 2);

    private async void PickAsync(object? sender, int position)
    {
        // Reads the tapped button's FeladatEditorItem; returns quietly if data has not been loaded
        // yet.
        if (_pickContext is null || (sender as BindableObject)?.BindingContext is not FeladatEditorItem item) return;
        var current = _assignments.FirstOrDefault(a => a.Date == item.Date && a.DutyTypeId == item.Duty.Id && a.Position == position);
        var monday = WeekPublishState.MondayOf(item.Date);
        // Collects what everyone else already does in that week: person id to the duty names of
        // their other assignments, excluding the slot being edited so its current holder is not
        // counted for it.
        var week = _assignments.Where(a => WeekPublishState.MondayOf(a.Date) == monday && a != current)
            .GroupBy(a => a.PersonId).ToDictionary(g => g.Key,
                g => g.Select(a => _duties.FirstOrDefault(d => d.Id == a.DutyTypeId)?.Name ?? "?").ToList());
        var picked = await new PersonSelectionPage(_pickContext, item.DutyName, item.DutyName, item.Date, week,
            currentPersonId: current?.PersonId, dateLabel: FormatDate(item.Date)).ShowAsync(Navigation);
        // A null result means the picker closed without a choice, so nothing changes.
        if (picked is null) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        // A result with a PersonId saves an assignment for this date, duty and position; a result
        // without one clears the slot, deleting only when an assignment existed.
        if (picked.PersonId is { } pid)
            await repo.SaveMeetingTaskAssignmentAsync(new MeetingTaskAssignment
            {
                Date = item.Date, DutyTypeId = item.Duty.Id, Position = position, PersonId = pid,
                UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
            });
        else if (current is not null)
            await repo.DeleteMeetingTaskAssignmentAsync(item.Date, item.Duty.Id, position);
        // Reloads all data, which rebuilds the table and reopens the editor for _selectedDate.
        await LoadAsync();
    }

    private void OnAttendantToggled(object? sender, CheckedChangedEventArgs e) => SavePublishAsync(ScheduleModule.TasksAttendant, e.Value);
    private void OnAudioVideoToggled(object? sender, CheckedChangedEventArgs e) => SavePublishAsync(ScheduleModule.TasksAudioVideo, e.Value);

    private async void SavePublishAsync(ScheduleModule module, bool published)
    {
        // Skips changes made in code and does nothing before a date has been selected.
        if (_suppressPublish || _selectedDate is not { } date) return;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var monday = WeekPublishState.MondayOf(date);
            // The id is derived from the week's Monday and the module, so repeated toggles for the
            // same week and module save under the same id.
            await repo.SaveWeekPublishStateAsync(new WeekPublishState
            {
                Id = WeekPublishState.MakeId(monday, module), WeekStart = monday, Module = module,
                Published = published, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
            });
            StatusLabel.Text = published ? "Kiküldhető." : "Nem küldhető ki.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba: " + ex.Message;
        }
    }
}

/// <summary>Egy összejövetel sora a táblázatban.</summary>
public sealed record FeladatRow(DateOnly Date, string DateLabel, string Rendezo, string Keptechnikus, string Hangtechnikus,
    string Mikrofon, string Kapuugyelet, Color RowBackground);

/// <summary>Egy feladat két beosztási helye a kiválasztott napon.</summary>
public sealed record FeladatEditorItem(DutyType Duty, DateOnly Date, string Person1, string Person2, bool Editable)
{
    /// <summary>
    /// Exposes the duty's name for the editor label binding and for the picker titles in PickAsync.
    /// </summary>
    public string DutyName => Duty.Name;
}
