/*
 * Builds the page's whole UI in code: toolbar actions, a header for the chosen occurrence with its
 * combined switch and role values, and a horizontally scrolling table whose header and vertically
 * scrolling body share one column layout. Empty and status labels overlay the table's row. Colors,
 * font sizes and styles come from application resources.
 */
namespace Congregation.App;

public partial class SzantofoldiPage : ContentPage
{
    /// <summary>
    /// These stay null until InitializeComponent assigns them, so it must run before any handler
    /// reads them.
    /// </summary>
    Label SelectedLabel = null!;
    Label GroupsDayLabel = null!;
    HorizontalStackLayout CombinedRow = null!;
    Switch CombinedSwitch = null!;
    Grid RolesGrid = null!;
    Label ConductorValue = null!;
    Label HostValue = null!;
    Label TechnicianValue = null!;
    Button EditButton = null!;
    ScrollView BodyScroll = null!;
    Grid BodyGrid = null!;
    Label EmptyLabel = null!;
    Label StatusLabel = null!;

    void InitializeComponent()
    {
        Title = "Szántóföldi szolgálat";

        var autoAssign = new ToolbarItem { Text = "Automatikus beosztás" };
        autoAssign.Clicked += OnAutoAssignClicked;
        ToolbarItems.Add(autoAssign);

        var editTimes = new ToolbarItem { Text = "Időpontok" };
        editTimes.Clicked += OnEditTimesClicked;
        ToolbarItems.Add(editTimes);

        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Padding = new Thickness(0)
        };

        var header = new VerticalStackLayout { Padding = new Thickness(14, 10, 14, 10), Spacing = 6 };
        header.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#EDF1F5"), Color.FromArgb("#1A2230"));

        SelectedLabel = new Label
        {
            Text = "Válassz egy alkalmat a listából.",
            FontAttributes = FontAttributes.Bold,
            TextColor = AppResource<Color>("Danger")
        };
        SelectedLabel.SetDynamicResource(Label.FontSizeProperty, "Fs16");
        header.Add(SelectedLabel);

        GroupsDayLabel = new Label { Text = "" };
        GroupsDayLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
        SetThemeColor(GroupsDayLabel, Label.TextColorProperty, "TextSecondaryLight", "TextSecondaryDark");
        header.Add(GroupsDayLabel);

        CombinedRow = new HorizontalStackLayout { IsVisible = false, Spacing = 10 };
        CombinedSwitch = new Switch
        {
            OnColor = AppResource<Color>("SchedulerAccent"),
            VerticalOptions = LayoutOptions.Center
        };
        CombinedSwitch.Toggled += OnCombinedToggled;
        CombinedRow.Add(CombinedSwitch);

        var combinedCaption = new Label
        {
            Text = "Összevont (minden csoport együtt)",
            VerticalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold
        };
        combinedCaption.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        SetThemeColor(combinedCaption, Label.TextColorProperty, "SchedulerAccent", "SchedulerAccentTextDark");
        CombinedRow.Add(combinedCaption);
        header.Add(CombinedRow);

        RolesGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            RowSpacing = 3,
            Margin = new Thickness(0, 2, 0, 0)
        };
        RolesGrid.Add(RoleCaption("Levezető:"), 0, 0);
        ConductorValue = RoleValue(FontAttributes.Bold);
        RolesGrid.Add(ConductorValue, 1, 0);
        RolesGrid.Add(RoleCaption("Helyszín:"), 0, 1);
        HostValue = RoleValue(FontAttributes.None);
        RolesGrid.Add(HostValue, 1, 1);
        RolesGrid.Add(RoleCaption("Technikus:"), 0, 2);
        TechnicianValue = RoleValue(FontAttributes.None);
        RolesGrid.Add(TechnicianValue, 1, 2);
        header.Add(RolesGrid);

        EditButton = new Button
        {
            Text = "Beosztás…",
            IsEnabled = false,
            HorizontalOptions = LayoutOptions.Start,
            HeightRequest = 36,
            Style = AppResource<Style>("CompactSecondaryButton")
        };
        EditButton.Clicked += OnEditOccurrence;
        header.Add(EditButton);

        root.Add(header, 0, 0);

        var tableScroll = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Always
        };
        var table = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            MinimumWidthRequest = 1466
        };

        var tableHeader = new Grid { Padding = new Thickness(8, 6), ColumnSpacing = 8, ColumnDefinitions = TableColumns() };
        SetThemeColor(tableHeader, VisualElement.BackgroundColorProperty, "TableHeaderLight", "TableHeaderDark");
        string[] captions = { "Kiküldve", "Dátum", "Idő", "Csoport", "Levezető", "Helyszín", TechnicianDutyName };
        for (int c = 0; c < captions.Length; c++)
            tableHeader.Add(HeaderLabel(captions[c]), c, 0);
        table.Add(tableHeader, 0, 0);

        BodyScroll = new ScrollView { Orientation = ScrollOrientation.Vertical };
        BodyScroll.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#C2C7D2"), Color.FromArgb("#3A3A50"));
        BodyGrid = new Grid
        {
            Padding = new Thickness(0),
            RowSpacing = 1,
            ColumnSpacing = 8,
            ColumnDefinitions = TableColumns()
        };
        BodyScroll.Content = BodyGrid;
        table.Add(BodyScroll, 0, 1);

        tableScroll.Content = table;
        root.Add(tableScroll, 0, 1);

        EmptyLabel = new Label
        {
            IsVisible = false,
            Padding = new Thickness(18),
            VerticalOptions = LayoutOptions.Start,
            FontAttributes = FontAttributes.Italic,
            Text = "Nincs szántóföldi alkalom. Állíts be fix heti időpontokat fent az „Időpontok” gombbal."
        };
        EmptyLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        SetThemeColor(EmptyLabel, Label.TextColorProperty, "TextMutedLight", "TextMutedDark");
        root.Add(EmptyLabel, 0, 1);

        StatusLabel = new Label
        {
            VerticalOptions = LayoutOptions.End,
            HorizontalOptions = LayoutOptions.End,
            Padding = new Thickness(12, 6)
        };
        StatusLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        SetThemeColor(StatusLabel, Label.TextColorProperty, "TextMutedLight", "TextMutedDark");
        root.Add(StatusLabel, 0, 1);

        Content = root;
    }

    /// <summary>
    /// Each call builds a fresh collection because the header and body grids each need their own;
    /// equal widths keep the seven captions above their cells.
    /// </summary>
    static ColumnDefinitionCollection TableColumns() => new ColumnDefinitionCollection(
        new ColumnDefinition(new GridLength(80)),
        new ColumnDefinition(new GridLength(290)),
        new ColumnDefinition(new GridLength(80)),
        new ColumnDefinition(new GridLength(190)),
        new ColumnDefinition(new GridLength(200)),
        new ColumnDefinition(GridLength.Star),
        new ColumnDefinition(new GridLength(200)));

    static Label RoleCaption(string text)
    {
        var l = new Label { Text = text, LineBreakMode = LineBreakMode.NoWrap };
        l.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        SetThemeColor(l, Label.TextColorProperty, "TextMutedLight", "TextMutedDark");
        return l;
    }

    static Label RoleValue(FontAttributes attributes)
    {
        var l = new Label { Text = "—", FontAttributes = attributes };
        l.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        SetThemeColor(l, Label.TextColorProperty, "TextPrimaryLight", "TextPrimaryDark");
        return l;
    }

    static Label HeaderLabel(string text)
    {
        var l = new Label { Text = text, FontAttributes = FontAttributes.Bold, TextColor = Colors.White };
        l.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        return l;
    }

    static void SetThemeColor(BindableObject target, BindableProperty property, string lightKey, string darkKey) =>
        target.SetAppThemeColor(property, AppResource<Color>(lightKey), AppResource<Color>(darkKey));

    /// <summary>
    /// Needs Application.Current to exist; a missing key or a resource of another type throws.
    /// </summary>
    static T AppResource<T>(string key) => (T)Application.Current!.Resources[key];
}
