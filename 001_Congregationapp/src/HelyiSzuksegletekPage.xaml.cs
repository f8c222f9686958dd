using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class HelyiSzuksegletekPage : ContentPage
{
    const int MonthsForward = 4;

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
