/*
 * Builds the public talk schedule page entirely in code: a hidden pending-items banner, an edit
 * area whose field panel starts disabled, a table with a fixed header and a vertically scrolling
 * body inside a horizontal scroll, and a status line. The fields keep references to these controls
 * so the page's other handlers can fill, show and enable them. They start as null! and are only
 * valid after InitializeComponent has run.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class PublicTalkSchedulePage : ContentPage
{
    private Border PendingBanner = null!;
    private Label PendingHeader = null!;
    private VerticalStackLayout PendingList = null!;
    private Label DateHeader = null!;
    private HorizontalStackLayout PublishRow = null!;
    private CheckBox PublishCheck = null!;
    private Grid EditPanel = null!;
    private Button SpeakerButton = null!;
    private Button ChairmanButton = null!;
    private Button ClosingPrayerButton = null!;
    private Button OutlineButton = null!;
    private Entry SongEntry = null!;
    private Button ReaderButton = null!;
    private Entry NotesEntry = null!;
    private Button HostButton = null!;
    private CheckBox ReminderCheck = null!;
    private Label ErrorLabel = null!;
    private ScrollView BodyScroll = null!;
    private Grid BodyGrid = null!;
    private Label EmptyLabel = null!;
    private Label StatusLabel = null!;

    /// <summary>
    /// DateHeader and PublishRow share the edit area's first cell, with PublishRow pushed to the
    /// end. The header's one-pixel line is laid over the column header in the same cell and
    /// anchored to its bottom.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Nyilvános előadások";

        Resources.Add("VLine", new Style(typeof(BoxView))
        {
            Setters =
            {
                new Setter { Property = BoxView.ColorProperty, Value = ThemeColor("#D0D4DC", "#3A3A50") },
                new Setter { Property = VisualElement.WidthRequestProperty, Value = 1d },
                new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center },
                new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Fill },
            }
        });

        var seedDemo = new ToolbarItem { Text = "Demo adatok" };
        seedDemo.Clicked += OnSeedDemoClicked;
        ToolbarItems.Add(seedDemo);

        var clearDemo = new ToolbarItem { Text = "Demo törlése" };
        clearDemo.Clicked += OnClearDemoClicked;
        ToolbarItems.Add(clearDemo);

        var root = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)),
            Padding = new Thickness(0)
        };

        // ---------- függő tételek sávja ----------

        PendingHeader = new Label { FontAttributes = FontAttributes.Bold };
        PendingHeader.SetDynamicResource(Label.FontSizeProperty, "Fs14");
        PendingHeader.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#7A5C00"), Color.FromArgb("#E7C25E"));

        PendingList = new VerticalStackLayout { Spacing = 6 };

        PendingBanner = new Border
        {
            IsVisible = false,
            Margin = new Thickness(12, 10, 12, 0),
            Padding = new Thickness(14, 10),
            Stroke = new SolidColorBrush(Color.FromArgb("#E0B75A")),
            StrokeThickness = 1.5,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Content = new VerticalStackLayout { Spacing = 8, Children = { PendingHeader, PendingList } }
        };
        PendingBanner.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#FBF3DD"), Color.FromArgb("#3A331C"));
        root.Add(PendingBanner, 0, 0);

        // ---------- szerkesztő terület ----------

        var editArea = new Grid
        {
            RowSpacing = 8,
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            Margin = new Thickness(12, 10, 12, 4),
            Padding = new Thickness(14, 10)
        };
        editArea.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#F4F6FA"), Color.FromArgb("#1C1C2E"));

        DateHeader = new Label
        {
            Text = "Válassz egy sort a szerkesztéshez",
            HorizontalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            TextColor = ResourceColor("Danger")
        };
        DateHeader.SetDynamicResource(Label.FontSizeProperty, "Fs16");
        editArea.Add(DateHeader, 0, 0);

        PublishCheck = new CheckBox { VerticalOptions = LayoutOptions.Center };
        PublishCheck.CheckedChanged += OnKikuldhetoToggled;
        PublishRow = new HorizontalStackLayout
        {
            IsVisible = false,
            HorizontalOptions = LayoutOptions.End,
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center,
            Children = { PublishCheck, SecondaryLabel("Kiküldhető (mobilon látszik, értesít)") }
        };
        editArea.Add(PublishRow, 0, 0);

        EditPanel = new Grid
        {
            IsEnabled = false,
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(120)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(65)),
                new ColumnDefinition(new GridLength(55)),
                new ColumnDefinition(new GridLength(155)),
                new ColumnDefinition(new GridLength(175)),
                new ColumnDefinition(new GridLength(105)),
                new ColumnDefinition(new GridLength(175))),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
            RowSpacing = 8
        };

        // 0. sor: előadó, elnöklő, záró ima
        EditPanel.Add(SecondaryLabel("Előadó"), 0, 0);
        SpeakerButton = PanelButton("— Előadó és előadás kiválasztása —", 36, OnOpenSelection);
        EditPanel.Add(SpeakerButton, 1, 0);

        EditPanel.Add(SecondaryLabel("Elnöklő"), 4, 0);
        ChairmanButton = PanelButton("—", 40, OnPickChairman);
        ChairmanButton.HorizontalOptions = LayoutOptions.Fill;
        EditPanel.Add(ChairmanButton, 5, 0);

        EditPanel.Add(SecondaryLabel("Záró ima"), 6, 0);
        ClosingPrayerButton = PanelButton("—", 40, OnPickClosingPrayer);
        ClosingPrayerButton.HorizontalOptions = LayoutOptions.Fill;
        EditPanel.Add(ClosingPrayerButton, 7, 0);

        // 1. sor: előadás, ének, olvasó
        EditPanel.Add(SecondaryLabel("Előadás"), 0, 1);
        OutlineButton = PanelButton("—", 36, OnOpenSelection);
        EditPanel.Add(OutlineButton, 1, 1);

        var songLabel = SecondaryLabel("Ének");
        songLabel.HorizontalOptions = LayoutOptions.End;
        EditPanel.Add(songLabel, 2, 1);

        SongEntry = new Entry { Keyboard = Keyboard.Numeric };
        SongEntry.SetDynamicResource(Entry.FontSizeProperty, "Fs13");
        SongEntry.TextChanged += OnPanelChanged;
        EditPanel.Add(SongEntry, 3, 1);

        EditPanel.Add(SecondaryLabel("Olvasó"), 4, 1);
        ReaderButton = PanelButton("—", 40, OnPickReader);
        ReaderButton.HorizontalOptions = LayoutOptions.Fill;
        EditPanel.Add(ReaderButton, 5, 1);

        // 2. sor: megjegyzés, vendéglátó, emlékeztető
        EditPanel.Add(SecondaryLabel("Megjegyzés"), 0, 2);
        NotesEntry = new Entry { Placeholder = "Megjegyzés…" };
        NotesEntry.SetDynamicResource(Entry.FontSizeProperty, "Fs13");
        NotesEntry.TextChanged += OnPanelChanged;
        EditPanel.Add(NotesEntry, 1, 2);

        EditPanel.Add(SecondaryLabel("Vendéglátó"), 4, 2);
        HostButton = PanelButton("—", 40, OnPickHost);
        HostButton.HorizontalOptions = LayoutOptions.Fill;
        EditPanel.Add(HostButton, 5, 2);

        ReminderCheck = new CheckBox { VerticalOptions = LayoutOptions.Center };
        ReminderCheck.CheckedChanged += OnPanelChanged;
        var reminderRow = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center,
            Children = { ReminderCheck, SecondaryLabel("Emlékeztető elküldve") }
        };
        Grid.SetColumnSpan(reminderRow, 2);
        EditPanel.Add(reminderRow, 6, 2);

        editArea.Add(EditPanel, 0, 1);

        ErrorLabel = new Label { IsVisible = false, TextColor = ResourceColor("Danger") };
        ErrorLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        editArea.Add(ErrorLabel, 0, 2);

        root.Add(editArea, 0, 1);

        // ---------- lista ----------

        var listBorder = new Border
        {
            StrokeThickness = 1,
            StrokeShape = new Rectangle(),
            Margin = new Thickness(6, 0, 6, 8)
        };
        listBorder.SetAppTheme<Brush>(Border.StrokeProperty,
            new SolidColorBrush(Color.FromArgb("#C2C7D2")), new SolidColorBrush(Color.FromArgb("#3A3A50")));

        var columnHeader = new Grid
        {
            ColumnDefinitions = TableColumns(),
            Padding = new Thickness(8, 6),
            ColumnSpacing = 2
        };
        columnHeader.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#E6E9EF"), Color.FromArgb("#22223A"));
        columnHeader.Add(HeaderLabel("Dátum"), 0, 0);
        columnHeader.Add(HeaderLabel("Nyilvános előadó"), 1, 0);
        columnHeader.Add(HeaderLabel("Gyülekezet"), 2, 0);
        columnHeader.Add(HeaderLabel("Nyilvános előadás"), 3, 0);

        var headerLine = new BoxView { VerticalOptions = LayoutOptions.End, HeightRequest = 1 };
        headerLine.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#C2C7D2"), Color.FromArgb("#3A3A50"));

        BodyGrid = new Grid
        {
            ColumnDefinitions = TableColumns(),
            Padding = new Thickness(8, 0),
            ColumnSpacing = 2,
            RowSpacing = 1
        };

        BodyScroll = new ScrollView { Orientation = ScrollOrientation.Vertical, Content = BodyGrid };
        BodyScroll.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#C2C7D2"), Color.FromArgb("#3A3A50"));

        var table = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)),
            MinimumWidthRequest = 1150
        };
        table.Add(columnHeader, 0, 0);
        table.Add(headerLine, 0, 0);
        table.Add(BodyScroll, 0, 1);

        var horizontalScroll = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Always,
            Content = table
        };

        EmptyLabel = new Label
        {
            IsVisible = false,
            Padding = new Thickness(16),
            VerticalOptions = LayoutOptions.Start,
            Text = "Nincs megjeleníthető vasárnap a kiválasztott időszakban.",
            FontAttributes = FontAttributes.Italic
        };
        EmptyLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        EmptyLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("TextMutedLight"), ResourceColor("TextMutedDark"));

        listBorder.Content = new Grid { Children = { horizontalScroll, EmptyLabel } };
        root.Add(listBorder, 0, 2);

        // ---------- állapotsor ----------

        StatusLabel = new Label { Padding = new Thickness(16, 8) };
        StatusLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        StatusLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("TextMutedLight"), ResourceColor("TextMutedDark"));
        root.Add(StatusLabel, 0, 3);

        Content = root;
    }

    /// <summary>
    /// Builds a new collection on each call so the header and body grids get their own copies.
    /// Their matching widths keep the columns aligned.
    /// </summary>
    private static ColumnDefinitionCollection TableColumns() => new(
        new ColumnDefinition(new GridLength(180)),
        new ColumnDefinition(new GridLength(360)),
        new ColumnDefinition(new GridLength(300)),
        new ColumnDefinition(GridLength.Star));

    private static Label SecondaryLabel(string text)
    {
        var label = new Label { Text = text, VerticalOptions = LayoutOptions.Center };
        label.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        label.SetAppThemeColor(Label.TextColorProperty, ResourceColor("TextSecondaryLight"), ResourceColor("TextSecondaryDark"));
        return label;
    }

    private static Label HeaderLabel(string text)
    {
        var label = new Label { Text = text, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        label.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        return label;
    }

    private static Button PanelButton(string text, double height, EventHandler clicked)
    {
        var button = new Button { Padding = new Thickness(10, 0), HeightRequest = height, Text = text };
        button.SetDynamicResource(Button.FontSizeProperty, "Fs13");
        button.Clicked += clicked;
        return button;
    }

    /// <summary>
    /// Returns null when there is no current application, the key is missing, or the resource is
    /// not a Color.
    /// </summary>
    private static Color? ResourceColor(string key)
        => Application.Current?.Resources.TryGetValue(key, out var value) == true ? value as Color : null;

    /// <summary>
    /// The theme is read once, when the color is created, so the result does not follow later theme
    /// switches the way SetAppThemeColor does.
    /// </summary>
    private static Color ThemeColor(string light, string dark)
        => Color.FromArgb(Application.Current?.RequestedTheme == AppTheme.Dark ? dark : light);
}
