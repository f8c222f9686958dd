/*
 * Lets the user edit a list of local-needs topics on the left and see local-needs parts planned in
 * midweek meetings on the right. Every change is written through the repository, and then
 * LoadDataAsync rebuilds both lists from storage. LoadDataAsync is also where a topic's row gets
 * its date and speaker: it finds the first planned part whose title matches the topic's title,
 * ignoring case. The field _selectedTopic is shared between the handlers and the reload. It is set
 * before a reload so that the matching row is selected again, and _suppress keeps that reselection
 * from re-entering OnTopicSelected. The page is built in code and does not use XAML.
 */
using System.ComponentModel;
using Congregation.App.Onboarding;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.MeetingWorkbook;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Congregation.Core.Storage;

namespace Congregation.App;

public partial class HelyiSzuksegletekPage : ContentPage
{
    /// <summary>
    /// The same span is used in two places: the weeks offered in OnAddExtra, and the end of the
    /// date range that LoadDataAsync reads.
    /// </summary>
    const int MonthsForward = 4;
    /// <summary>The part type the Life and Ministry page writes for a local-needs part.</summary>
    const string LocalNeedsPartType = "Helyi szükségletek";

    readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Set only while LoadDataAsync replaces the topic list's ItemsSource and SelectedItem, so
    /// those changes do not reach OnTopicSelected.
    /// </summary>
    bool _suppress;
    /// <summary>
    /// Holds the entity taken from _topicsById, not the row, so the field editors change the same
    /// object that gets saved.
    /// </summary>
    LocalNeedsTopic? _selectedTopic;
    Dictionary<Guid, LocalNeedsTopic> _topicsById = new();
    /// <summary>
    /// Wednesday is used until LoadDataAsync reads the midweek schedule, and again whenever no
    /// schedule is found.
    /// </summary>
    DayOfWeek _midweekDay = DayOfWeek.Wednesday;

    public HelyiSzuksegletekPage(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        InitializeComponent();
    }

    /// <summary>
    /// The data reloads on every appearance, so any changes made on the Life and Ministry page show
    /// up when the user comes back.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadDataAsync();
    }

    /// <summary>
    /// Counts days from Monday, so weekStart must be that week's Monday. For example, Wednesday (3)
    /// gives (3+6)%7 = 2 days, and Sunday (0) gives 6 days.
    /// </summary>
    static DateOnly DateForDay(DateOnly weekStart, DayOfWeek day) => weekStart.AddDays(((int)day + 6) % 7);

    static bool IsLocalNeeds(LifeAndMinistryPart part) =>
        string.Equals(part.PartType, LocalNeedsPartType, StringComparison.CurrentCultureIgnoreCase);

    object CreateTopicRow() => new TopicRowTemplate().LoadDataTemplate();

    object CreatePlanRow() => new LocalNeedsRowTemplate().LoadDataTemplate();

    async void OnAddTopic(object? sender, EventArgs e)
    {
        // The new topic is saved at once with a placeholder title, before the user types anything.
        var topic = new LocalNeedsTopic
        {
            Id = Guid.NewGuid(), Title = "Új téma", UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = OnboardingState.MyPersonId,
        };
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveLocalNeedsTopicAsync(topic);
        // The new topic is selected before the reload, so LoadDataAsync highlights its row.
        // ShowTopic then fills the editors.
        _selectedTopic = topic;
        await LoadDataAsync();
        ShowTopic();
    }

    async void OnDeleteTopic(object? sender, EventArgs e)
    {
        if (_selectedTopic is not { } topic) return;
        if (!await DisplayAlert("Téma törlése", $"Törlöd a(z) „{topic.Title}” témát?", "Törlés", "Mégse")) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.DeleteLocalNeedsTopicAsync(topic.Id);
        // The selection is cleared before the reload, so LoadDataAsync does not look for a row
        // that no longer exists.
        _selectedTopic = null;
        ShowTopic();
        await LoadDataAsync();
    }

    /// <summary>
    /// Both TitleEntry and DescEditor call this handler. Each time either one loses focus, both
    /// fields are saved, even if nothing changed.
    /// </summary>
    async void OnFieldUnfocused(object? sender, FocusEventArgs e)
    {
        if (_selectedTopic is not { } topic) return;
        var title = (TitleEntry.Text ?? "").Trim();
        // Üres cím nem menthető: a régi cím marad.
        if (title.Length > 0) topic.Title = title;
        // A description that is only whitespace is stored as null, not as an empty string.
        topic.Description = string.IsNullOrWhiteSpace(DescEditor.Text) ? null : DescEditor.Text.Trim();
        topic.UpdatedAt = DateTimeOffset.UtcNow;
        topic.UpdatedBy = OnboardingState.MyPersonId;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveLocalNeedsTopicAsync(topic);
        await LoadDataAsync();
    }

    /// <summary>
    /// Rows are display copies, so the entity is found by Id in _topicsById. If no row is selected,
    /// or the Id is unknown, the selection is cleared.
    /// </summary>
    void OnTopicSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        // IsSelected drives the row's background binding, so the old row must be turned off by
        // hand.
        foreach (var row in e.PreviousSelection.OfType<LocalNeedsTopicRow>()) row.IsSelected = false;
        var selected = e.CurrentSelection.FirstOrDefault() as LocalNeedsTopicRow;
        if (selected != null) selected.IsSelected = true;
        _selectedTopic = selected != null && _topicsById.TryGetValue(selected.Id, out var t) ? t : null;
        ShowTopic();
    }

    void ShowTopic()
    {
        TitleEntry.Text = _selectedTopic?.Title ?? "";
        DescEditor.Text = _selectedTopic?.Description ?? "";
        // When no topic is selected, the editors are disabled and the delete button is hidden.
        TitleEntry.IsEnabled = DescEditor.IsEnabled = DeleteTopicButton.IsVisible = _selectedTopic != null;
    }

    async void OnAddExtra(object? sender, EventArgs e)
    {
        var monday = WeekPublishState.MondayOf(DateOnly.FromDateTime(DateTime.Today));
        var weeks = new List<(DateOnly WeekStart, string Label)>();
        // Steps a week at a time from this week's Monday up to and including the week
        // MonthsForward months ahead. The label shows the midweek meeting date, not the Monday.
        for (var w = monday; w <= monday.AddMonths(MonthsForward); w = w.AddDays(7))
            weeks.Add((w, DateForDay(w, _midweekDay).ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture)));
        // The dialog is prefilled with the selected topic's title. A null result means the user
        // cancelled, and nothing is saved.
        var result = await new LocalNeedsAddPage(weeks, _selectedTopic?.Title ?? "").ShowAsync(Navigation);
        if (result is null) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        // If there is no meeting for that week yet, a new empty meeting is created so the part has
        // somewhere to go.
        var meeting = await repo.FindLifeAndMinistryMeetingAsync(result.WeekStart) ?? new LifeAndMinistryMeeting
        {
            WeekStart = result.WeekStart, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = OnboardingState.MyPersonId,
        };
        // The new part goes after all existing parts: its Ordinal is the highest Ordinal plus 1,
        // or 1 if the meeting has no parts. It is always placed in the Christian Living section.
        meeting.Parts.Add(new LifeAndMinistryPart
        {
            Id = Guid.NewGuid(), WeekStart = result.WeekStart,
            Ordinal = meeting.Parts.Count == 0 ? 1 : meeting.Parts.Max(p => p.Ordinal) + 1,
            Section = MeetingSection.ChristianLiving, PartType = LocalNeedsPartType, Title = result.Title,
        });
        meeting.UpdatedAt = DateTimeOffset.UtcNow;
        meeting.UpdatedBy = OnboardingState.MyPersonId;
        await repo.SaveLifeAndMinistryMeetingAsync(meeting);
        await LoadDataAsync();
    }

    /// <summary>
    /// These fields are set in InitializeComponent, so they are null until the constructor has run.
    /// </summary>
    Button DeleteTopicButton = null!;
    Entry TitleEntry = null!;
    Editor DescEditor = null!;
    CollectionView TopicsList = null!;
    Label PlanHint = null!;
    CollectionView PlanList = null!;

    /// <summary>
    /// Reads the resource with the indexer, unlike FindResource in the plan row template. It also
    /// requires Application.Current to exist.
    /// </summary>
    static object AppResource(string key) => Application.Current!.Resources[key];

    static Color AppColor(string key) => (Color)AppResource(key);

    /// <summary>
    /// Splits the page into two equal halves with a 1-unit separator between them. The column
    /// widths in each list header (200/110 and 110/44/star/200) must match the row templates, or
    /// the headers and cells will not line up.
    /// </summary>
    void InitializeComponent()
    {
        Title = LocalNeedsPartType;

        var root = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(GridLength.Star),
            },
            Padding = new Thickness(0),
        };

        // Bal oldal: témák szerkesztése
        var topicsPanel = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
            Padding = new Thickness(12, 10),
            RowSpacing = 8,
        };
        Grid.SetColumn(topicsPanel, 0);

        var topicsTitle = new Label { Text = "Helyi szükségletek programrész témái", FontAttributes = FontAttributes.Bold };
        topicsTitle.SetDynamicResource(Label.FontSizeProperty, "Fs16");
        topicsTitle.SetAppThemeColor(Label.TextColorProperty, AppColor("SchedulerAccent"), AppColor("SchedulerAccentTextDark"));
        Grid.SetRow(topicsTitle, 0);
        topicsPanel.Add(topicsTitle);

        var topicsToggles = new HorizontalStackLayout { Spacing = 8 };
        Grid.SetRow(topicsToggles, 1);
        var addTopicBtn = new Button
        {
            Text = "＋",
            WidthRequest = 44,
            HeightRequest = 36,
            Padding = new Thickness(0),
            BackgroundColor = AppColor("SchedulerAccent"),
            TextColor = Colors.White,
        };
        addTopicBtn.Clicked += OnAddTopic;
        addTopicBtn.SetDynamicResource(Button.FontSizeProperty, "Fs18");
        topicsToggles.Add(addTopicBtn);

        DeleteTopicButton = new Button
        {
            Text = "−",
            IsVisible = false,
            WidthRequest = 44,
            HeightRequest = 36,
            Padding = new Thickness(0),
            BackgroundColor = AppColor("Danger"),
            TextColor = Colors.White,
        };
        DeleteTopicButton.Clicked += OnDeleteTopic;
        DeleteTopicButton.SetDynamicResource(Button.FontSizeProperty, "Fs18");
        topicsToggles.Add(DeleteTopicButton);
        topicsPanel.Add(topicsToggles);

        TitleEntry = new Entry { Placeholder = "Cím", IsEnabled = false };
        TitleEntry.SetDynamicResource(Entry.FontSizeProperty, "Fs14");
        TitleEntry.Unfocused += OnFieldUnfocused;
        Grid.SetRow(TitleEntry, 2);
        topicsPanel.Add(TitleEntry);

        DescEditor = new Editor { Placeholder = "Leírás", HeightRequest = 90, IsEnabled = false };
        DescEditor.SetDynamicResource(Editor.FontSizeProperty, "Fs13");
        DescEditor.Unfocused += OnFieldUnfocused;
        DescEditor.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#F4F6F9"), Color.FromArgb("#22223A"));
        Grid.SetRow(DescEditor, 3);
        topicsPanel.Add(DescEditor);

        var topicsHeader = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(200)),
                new ColumnDefinition(new GridLength(110)),
            },
            Padding = new Thickness(8, 6),
            ColumnSpacing = 6,
        };
        topicsHeader.SetAppThemeColor(VisualElement.BackgroundColorProperty, AppColor("TableHeaderLight"), AppColor("TableHeaderDark"));
        Grid.SetRow(topicsHeader, 4);
        topicsHeader.Add(HeaderCell("Cím"), 0, 0);
        topicsHeader.Add(HeaderCell("Előadó"), 1, 0);
        topicsHeader.Add(HeaderCell("Ütemezett"), 2, 0);
        topicsPanel.Add(topicsHeader);

        TopicsList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 1 },
            ItemTemplate = new DataTemplate(CreateTopicRow),
        };
        TopicsList.SelectionChanged += OnTopicSelected;
        TopicsList.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#C2C7D2"), Color.FromArgb("#3A3A50"));
        var topicsEmpty = new Label
        {
            Text = "Nincs téma. Adj hozzá egyet a ＋ gombbal.",
            Padding = new Thickness(14),
            FontAttributes = FontAttributes.Italic,
        };
        topicsEmpty.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
        topicsEmpty.SetAppThemeColor(Label.TextColorProperty, AppColor("TextMutedLight"), AppColor("TextMutedDark"));
        TopicsList.EmptyView = topicsEmpty;
        Grid.SetRow(TopicsList, 5);
        topicsPanel.Add(TopicsList);

        root.Add(topicsPanel);

        var separator = new BoxView();
        separator.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#D0D3DA"), Color.FromArgb("#2A2A3A"));
        Grid.SetColumn(separator, 1);
        root.Add(separator);

        // Jobb oldal: tervezett helyi szükségletek
        var planPanel = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
            Padding = new Thickness(12, 10),
            RowSpacing = 8,
        };
        Grid.SetColumn(planPanel, 2);

        var planTitle = new Label { Text = "Tervezett helyi szükségletek", FontAttributes = FontAttributes.Bold };
        planTitle.SetDynamicResource(Label.FontSizeProperty, "Fs16");
        planTitle.SetAppThemeColor(Label.TextColorProperty, AppColor("SchedulerAccent"), AppColor("SchedulerAccentTextDark"));
        Grid.SetRow(planTitle, 0);
        planPanel.Add(planTitle);

        PlanHint = new Label
        {
            Text = "",
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
        };
        PlanHint.SetDynamicResource(Label.FontSizeProperty, "Fs11_5");
        PlanHint.SetAppThemeColor(Label.TextColorProperty, AppColor("TextMutedLight"), AppColor("TextMutedDark"));
        Grid.SetRow(PlanHint, 0);
        planPanel.Add(PlanHint);

        var addExtraBtn = new Button
        {
            Text = "＋ Extra helyi szükségletek a programhoz",
            HorizontalOptions = LayoutOptions.Start,
            Style = (Style)AppResource("CompactSecondaryButton"),
        };
        addExtraBtn.Clicked += OnAddExtra;
        Grid.SetRow(addExtraBtn, 1);
        planPanel.Add(addExtraBtn);

        var planHeader = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(110)),
                new ColumnDefinition(new GridLength(44)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(200)),
            },
            Padding = new Thickness(8, 6),
            ColumnSpacing = 6,
        };
        planHeader.SetAppThemeColor(VisualElement.BackgroundColorProperty, AppColor("TableHeaderLight"), AppColor("TableHeaderDark"));
        Grid.SetRow(planHeader, 2);
        planHeader.Add(HeaderCell("Dátum"), 0, 0);
        planHeader.Add(HeaderCell("p."), 1, 0);
        planHeader.Add(HeaderCell("Cím"), 2, 0);
        planHeader.Add(HeaderCell("Előadó"), 3, 0);
        planPanel.Add(planHeader);

        PlanList = new CollectionView
        {
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 1 },
            ItemTemplate = new DataTemplate(CreatePlanRow),
        };
        PlanList.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#C2C7D2"), Color.FromArgb("#3A3A50"));
        var planEmpty = new Label
        {
            Text = "Nincs „Helyi szükségletek” programrész a közelgő hetekben. Add hozzá az Életünk és szolgálatunk programban, vagy a fenti gombbal.",
            Padding = new Thickness(14),
            FontAttributes = FontAttributes.Italic,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        planEmpty.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
        planEmpty.SetAppThemeColor(Label.TextColorProperty, AppColor("TextMutedLight"), AppColor("TextMutedDark"));
        PlanList.EmptyView = planEmpty;
        Grid.SetRow(PlanList, 3);
        planPanel.Add(PlanList);

        root.Add(planPanel);

        Content = root;
    }

    /// <summary>
    /// Header cells use white text on the themed header background.
    /// </summary>
    static Label HeaderCell(string text)
    {
        var cell = new Label { Text = text, FontAttributes = FontAttributes.Bold, TextColor = Colors.White };
        cell.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        return cell;
    }

    private async Task LoadDataAsync()
    {
        try
        {
            ICongregationRepository repository = await _repositoryProvider.GetRepositoryAsync();
            // Only the midweek meeting schedule is read here. Its day of the week decides which
            // date is shown for every week.
            CongregationMeetingSchedule? schedule = await repository.FindCongregationMeetingScheduleAsync(EventType.MidweekMeeting);
            _midweekDay = schedule?.DayOfWeek ?? DayOfWeek.Wednesday;

            IReadOnlyList<Person> people = await repository.GetAllPeopleAsync();
            // If two people share an Id, ToDictionary throws. The catch block below then shows the
            // error, and the lists keep their old contents.
            Dictionary<Guid, string> namesById = people.ToDictionary((Person p) => p.Id, (Person p) => p.DisplayName);

            DateOnly today = DateOnly.FromDateTime(DateTime.Today);
            // The range starts two months back, so recently held parts still give topics a date
            // and speaker.
            DateOnly rangeStart = today.AddMonths(-2);
            DateOnly rangeEnd = today.AddMonths(MonthsForward);

            List<LocalNeedsPlanRow> planRows = new List<LocalNeedsPlanRow>();
            Dictionary<string, (string WhenLabel, string SpeakerName)> byTitle =
                new Dictionary<string, (string WhenLabel, string SpeakerName)>(StringComparer.CurrentCultureIgnoreCase);

            IReadOnlyList<LifeAndMinistryMeeting> meetings = await repository.GetLifeAndMinistryMeetingsInRangeAsync(rangeStart, rangeEnd);
            foreach (LifeAndMinistryMeeting meeting in meetings)
            {
                DateOnly date = DateForDay(meeting.WeekStart, _midweekDay);
                // Only local-needs parts are used, in Ordinal order within each meeting.
                foreach (LifeAndMinistryPart part in meeting.Parts.Where(IsLocalNeeds).OrderBy((LifeAndMinistryPart p) => p.Ordinal))
                {
                    string? name;
                    // If a part has no assignee, or the assignee is not among the people, the
                    // speaker is left blank.
                    string speaker = part.AssigneeId.HasValue && namesById.TryGetValue(part.AssigneeId.GetValueOrDefault(), out name)
                        ? name
                        : "";
                    string dateLabel = date.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture);
                    string title = (part.Title ?? "").Trim();
                    // A part whose title is just the part-type name has no real topic, so it shows
                    // no title and cannot match a topic.
                    if (title.Equals(LocalNeedsPartType, StringComparison.CurrentCultureIgnoreCase))
                    {
                        title = "";
                    }
                    planRows.Add(new LocalNeedsPlanRow
                    {
                        Date = date,
                        DateLabel = dateLabel,
                        NumberLabel = (part.Minutes?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""),
                        Title = title,
                        Speaker = speaker
                    });
                    // Only the first matching part is kept for each title, in the order the
                    // repository returns the meetings. Later parts with the same title are ignored
                    // when topics are matched.
                    if (title.Length > 0 && !byTitle.ContainsKey(title))
                    {
                        byTitle[title] = (dateLabel, speaker);
                    }
                }
            }

            // OrderBy is stable, so parts on the same date stay in Ordinal order.
            planRows = planRows.OrderBy((LocalNeedsPlanRow r) => r.Date).ToList();
            PlanList.ItemsSource = planRows;
            PlanHint.Text = $"{planRows.Count} tervezett rész";

            IReadOnlyList<LocalNeedsTopic> topics = await repository.GetAllLocalNeedsTopicsAsync();
            _topicsById = topics.ToDictionary((LocalNeedsTopic t) => t.Id, (LocalNeedsTopic t) => t);
            List<LocalNeedsTopicRow> topicRows = _topicsById.Values
                .OrderBy((LocalNeedsTopic t) => t.Title, StringComparer.CurrentCultureIgnoreCase)
                .Select((LocalNeedsTopic t) =>
                {
                    // The topic title is trimmed to match the trimmed part titles. If nothing
                    // matches, the tuple's strings are null, which is why the ?? "" fallbacks
                    // below are needed.
                    byTitle.TryGetValue(t.Title.Trim(), out (string WhenLabel, string SpeakerName) hit);
                    return new LocalNeedsTopicRow
                    {
                        Id = t.Id,
                        Title = t.Title,
                        Speaker = hit.SpeakerName ?? "",
                        Scheduled = hit.WhenLabel ?? ""
                    };
                })
                .ToList();

            // Replacing the items and restoring the selection raises SelectionChanged. The flag
            // keeps those events from clearing _selectedTopic or the editor contents.
            _suppress = true;
            TopicsList.ItemsSource = topicRows;
            if (_selectedTopic != null)
            {
                // The selection is matched by Id, because every reload creates new row objects.
                LocalNeedsTopicRow? selectedRow = topicRows.FirstOrDefault((LocalNeedsTopicRow r) => r.Id == _selectedTopic.Id);
                TopicsList.SelectedItem = selectedRow;
                if (selectedRow != null)
                {
                    selectedRow.IsSelected = true;
                }
            }
            _suppress = false;
        }
        catch (Exception ex)
        {
            // Any failure during loading is shown in the plan list's hint label instead of being
            // thrown.
            PlanHint.Text = "Hiba: " + ex.Message;
        }
    }

    private sealed partial class TopicRowTemplate
    {
        internal object LoadDataTemplate()
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(200.0)),
                    new ColumnDefinition(new GridLength(110.0))),
                Padding = new Thickness(8.0, 6.0),
                ColumnSpacing = 6.0,
                MinimumHeightRequest = 32.0
            };
            // The background is bound, not fixed, so a change to IsSelected restyles the row
            // through PropertyChanged.
            row.SetBinding(VisualElement.BackgroundColorProperty, nameof(LocalNeedsTopicRow.RowBackground));

            var title = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            Grid.SetColumn(title, 0);
            title.SetBinding(Label.TextProperty, nameof(LocalNeedsTopicRow.Title));
            title.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
            title.SetAppThemeColor(Label.TextColorProperty, ThemeColor("TextPrimaryLight"), ThemeColor("TextPrimaryDark"));
            row.Children.Add(title);

            var speaker = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            Grid.SetColumn(speaker, 1);
            speaker.SetBinding(Label.TextProperty, nameof(LocalNeedsTopicRow.Speaker));
            speaker.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
            speaker.SetAppThemeColor(Label.TextColorProperty, ThemeColor("TextSecondaryLight"), ThemeColor("TextSecondaryDark"));
            row.Children.Add(speaker);

            var scheduled = new Label
            {
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(scheduled, 2);
            scheduled.SetBinding(Label.TextProperty, nameof(LocalNeedsTopicRow.Scheduled));
            scheduled.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
            scheduled.SetAppThemeColor(Label.TextColorProperty, ThemeColor("TextSecondaryLight"), ThemeColor("TextSecondaryDark"));
            row.Children.Add(scheduled);

            return row;
        }

        private static Color ThemeColor(string key)
        {
            return (Color)Application.Current!.Resources[key];
        }
    }

    private sealed partial class LocalNeedsRowTemplate
    {
        internal object LoadDataTemplate()
        {
            Grid row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(110)),
                    new ColumnDefinition(new GridLength(44)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(200))
                },
                Padding = new Thickness(8, 6),
                ColumnSpacing = 6,
                MinimumHeightRequest = 32
            };
            // Plan rows have a fixed themed background, because this list has no selection.
            row.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#1A1A2A"));

            row.Children.Add(CreateCell(0, nameof(LocalNeedsPlanRow.DateLabel), "TextPrimaryLight", "TextPrimaryDark", false));
            row.Children.Add(CreateCell(1, nameof(LocalNeedsPlanRow.NumberLabel), "TextSecondaryLight", "TextSecondaryDark", false));
            row.Children.Add(CreateCell(2, nameof(LocalNeedsPlanRow.Title), "TextPrimaryLight", "TextPrimaryDark", true));
            row.Children.Add(CreateCell(3, nameof(LocalNeedsPlanRow.Speaker), "TextSecondaryLight", "TextSecondaryDark", true));
            return row;
        }

        static Label CreateCell(int column, string path, string lightColorKey, string darkColorKey, bool noWrap)
        {
            Label label = new Label { VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(label, column);
            label.SetBinding(Label.TextProperty, new Binding(path));
            label.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
            if (noWrap)
            {
                label.LineBreakMode = LineBreakMode.NoWrap;
            }
            // A missing colour key gives null, where AppResource would have thrown.
            label.SetAppThemeColor(Label.TextColorProperty, FindResource(lightColorKey) as Color, FindResource(darkColorKey) as Color);
            return label;
        }

        static object? FindResource(string key) =>
            Application.Current?.Resources.TryGetValue(key, out object? value) == true ? value : null;
    }
}

/// <summary>A local-needs topic row: where and by whom it is scheduled.</summary>
public sealed class LocalNeedsTopicRow : INotifyPropertyChanged
{
    bool _isSelected;
    public event PropertyChangedEventHandler? PropertyChanged;
    public Guid Id { get; init; }
    public string Title { get; init; } = "";
    public string Speaker { get; init; } = "";
    public string Scheduled { get; init; } = "";
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // An unchanged value returns early and raises no events.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            // RowBackground is computed from IsSelected, so it must be announced whenever
            // IsSelected changes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowBackground)));
        }
    }
    /// <summary>
    /// The theme is read each time this value is read. The yellow tones mark the selected row in
    /// each theme.
    /// </summary>
    public Color RowBackground => IsSelected
        ? (Application.Current?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#4A471E") : Color.FromArgb("#FFF3B0"))
        : (Application.Current?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#1A1A2A") : Colors.White);
}

/// <summary>A planned local-needs part on its midweek date.</summary>
public sealed class LocalNeedsPlanRow
{
    /// <summary>
    /// Used only to sort the rows. DateLabel is the text that is shown.
    /// </summary>
    public DateOnly Date { get; init; }
    public string DateLabel { get; init; } = "";
    public string NumberLabel { get; init; } = "";
    public string Title { get; init; } = "";
    public string Speaker { get; init; } = "";
}
