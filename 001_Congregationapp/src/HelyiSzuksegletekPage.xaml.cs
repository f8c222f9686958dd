using System.ComponentModel;
using Congregation.App.Onboarding;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.MeetingWorkbook;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class HelyiSzuksegletekPage : ContentPage
{
    const int MonthsForward = 4;
    /// <summary>The part type the Life and Ministry page writes for a local-needs part.</summary>
    const string LocalNeedsPartType = "Helyi szükségletek";

    readonly CongregationRepositoryProvider _repositoryProvider;
    bool _suppress;
    LocalNeedsTopic? _selectedTopic;
    Dictionary<Guid, LocalNeedsTopic> _topicsById = new();
    DayOfWeek _midweekDay = DayOfWeek.Wednesday;

    public HelyiSzuksegletekPage(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadDataAsync();
    }

    static DateOnly DateForDay(DateOnly weekStart, DayOfWeek day) => weekStart.AddDays(((int)day + 6) % 7);

    static bool IsLocalNeeds(LifeAndMinistryPart part) =>
        string.Equals(part.PartType, LocalNeedsPartType, StringComparison.CurrentCultureIgnoreCase);

    object CreateTopicRow() => new TopicRowTemplate().LoadDataTemplate();

    object CreatePlanRow() => new LocalNeedsRowTemplate().LoadDataTemplate();

    async void OnAddTopic(object? sender, EventArgs e)
    {
        var topic = new LocalNeedsTopic
        {
            Id = Guid.NewGuid(), Title = "Új téma", UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = OnboardingState.MyPersonId,
        };
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveLocalNeedsTopicAsync(topic);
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
        _selectedTopic = null;
        ShowTopic();
        await LoadDataAsync();
    }

    async void OnFieldUnfocused(object? sender, FocusEventArgs e)
    {
        if (_selectedTopic is not { } topic) return;
        var title = (TitleEntry.Text ?? "").Trim();
        // Üres cím nem menthető: a régi cím marad.
        if (title.Length > 0) topic.Title = title;
        topic.Description = string.IsNullOrWhiteSpace(DescEditor.Text) ? null : DescEditor.Text.Trim();
        topic.UpdatedAt = DateTimeOffset.UtcNow;
        topic.UpdatedBy = OnboardingState.MyPersonId;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveLocalNeedsTopicAsync(topic);
        await LoadDataAsync();
    }

    void OnTopicSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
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
        TitleEntry.IsEnabled = DescEditor.IsEnabled = DeleteTopicButton.IsVisible = _selectedTopic != null;
    }

    async void OnAddExtra(object? sender, EventArgs e)
    {
        var monday = WeekPublishState.MondayOf(DateOnly.FromDateTime(DateTime.Today));
        var weeks = new List<(DateOnly WeekStart, string Label)>();
        for (var w = monday; w <= monday.AddMonths(MonthsForward); w = w.AddDays(7))
            weeks.Add((w, DateForDay(w, _midweekDay).ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture)));
        var result = await new LocalNeedsAddPage(weeks, _selectedTopic?.Title ?? "").ShowAsync(Navigation);
        if (result is null) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var meeting = await repo.FindLifeAndMinistryMeetingAsync(result.WeekStart) ?? new LifeAndMinistryMeeting
        {
            WeekStart = result.WeekStart, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = OnboardingState.MyPersonId,
        };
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
    /// Assigned only in InitializeComponent; null! just silences nullable warnings, so any use
    /// before it runs throws.
    /// </summary>
    Button DeleteTopicButton = null!;
    Entry TitleEntry = null!;
    Editor DescEditor = null!;
    CollectionView TopicsList = null!;
    Label PlanHint = null!;
    CollectionView PlanList = null!;

    static object AppResource(string key) => Application.Current!.Resources[key];

    /// <summary>
    /// Throws if the key is missing or the resource is not a Color.
    /// </summary>
    static Color AppColor(string key) => (Color)AppResource(key);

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

    static Label HeaderCell(string text)
    {
        var cell = new Label { Text = text, FontAttributes = FontAttributes.Bold, TextColor = Colors.White };
        cell.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        return cell;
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
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowBackground)));
        }
    }
    public Color RowBackground => IsSelected
        ? (Application.Current?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#4A471E") : Color.FromArgb("#FFF3B0"))
        : (Application.Current?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#1A1A2A") : Colors.White);
}

/// <summary>A planned local-needs part on its midweek date.</summary>
public sealed class LocalNeedsPlanRow
{
    public DateOnly Date { get; init; }
    public string DateLabel { get; init; } = "";
    public string NumberLabel { get; init; } = "";
    public string Title { get; init; } = "";
    public string Speaker { get; init; } = "";
}
