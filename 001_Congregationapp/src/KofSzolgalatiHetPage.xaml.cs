namespace Congregation.App;

public partial class KofSzolgalatiHetPage : ContentPage
{
    /// <summary>
    /// These controls are assigned in InitializeComponent; reading them before it runs hits the
    /// null-forgiving defaults.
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

    /// <summary>
    /// Builds the page in code: a 3:2 split with the editor on the left, a 1-unit separator, and
    /// the week list on the right. The form and empty-state label share row 1, so only one of them
    /// should be visible at a time.
    /// </summary>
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
    /// Throws if the key is missing from the application resources, and the casts in the callers
    /// throw if the resource has another type.
    /// </summary>
    static object Resource(string key) => Application.Current!.Resources[key];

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
        // A dynamic resource, so changing the font-size key at runtime resizes existing labels.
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

    static Grid FormRow(string caption, View input)
    {
        var label = Colored(TextLabel(caption, "Fs13_5"), "TextSecondaryLight", "TextSecondaryDark");
        label.VerticalOptions = LayoutOptions.Center;
        label.HorizontalTextAlignment = TextAlignment.End;
        Grid.SetColumn(label, 0);
        // Sets the column on the caller's view, so an input can sit in only one form row.
        Grid.SetColumn(input, 1);
        return new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(210), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10,
            Children = { label, input }
        };
    }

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

    Entry FormEntry(string placeholder)
    {
        var entry = new Entry { Placeholder = placeholder };
        entry.SetDynamicResource(Entry.FontSizeProperty, "Fs14");
        // Entries report edits on losing focus, not on each keystroke.
        entry.Unfocused += OnFieldUnfocused;
        return entry;
    }

    static BoxView Divider()
    {
        var line = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 6) };
        line.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#D0D3DA"), Color.FromArgb("#2A2A3A"));
        return line;
    }
}
