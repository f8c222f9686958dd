/*
 * Builds the statistics page's view tree in code: a themed month list, a divider, and a scrolling
 * pane with title, print button, table host and five labelled counters. Each named control is
 * registered in the page's name scope and gets its name as StyleId when it has none.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

partial class FieldServiceStatisticsPage
{
    CollectionView MonthsList;
    Label MonthTitleLabel;
    Button PrintButton;
    VerticalStackLayout TableHost;
    Label ActiveLabel;
    Label IrregularLabel;
    Label InactiveLabel;
    Label NewlyInactiveLabel;
    Label ReactivatedLabel;
    Label StatusLabel;

    [MemberNotNull(nameof(MonthsList))]
    [MemberNotNull(nameof(MonthTitleLabel))]
    [MemberNotNull(nameof(PrintButton))]
    [MemberNotNull(nameof(TableHost))]
    [MemberNotNull(nameof(ActiveLabel))]
    [MemberNotNull(nameof(IrregularLabel))]
    [MemberNotNull(nameof(InactiveLabel))]
    [MemberNotNull(nameof(NewlyInactiveLabel))]
    [MemberNotNull(nameof(ReactivatedLabel))]
    [MemberNotNull(nameof(StatusLabel))]
    void InitializeComponent()
    {
        var nameScope = (NameScope)(NameScope.GetNameScope(this) ?? new NameScope());
        NameScope.SetNameScope(this, nameScope);

        MonthsList = new CollectionView();
        MonthTitleLabel = new Label();
        PrintButton = new Button();
        TableHost = new VerticalStackLayout();
        ActiveLabel = new Label();
        IrregularLabel = new Label();
        InactiveLabel = new Label();
        NewlyInactiveLabel = new Label();
        ReactivatedLabel = new Label();
        StatusLabel = new Label();

        void Register(string name, Element element)
        {
            ((INameScope)nameScope).RegisterName(name, element);
            if (element.StyleId is null)
                element.StyleId = name;
        }

        Register("MonthsList", MonthsList);
        Register("MonthTitleLabel", MonthTitleLabel);
        Register("PrintButton", PrintButton);
        Register("TableHost", TableHost);
        Register("ActiveLabel", ActiveLabel);
        Register("IrregularLabel", IrregularLabel);
        Register("InactiveLabel", InactiveLabel);
        Register("NewlyInactiveLabel", NewlyInactiveLabel);
        Register("ReactivatedLabel", ReactivatedLabel);
        Register("StatusLabel", StatusLabel);

        Title = "Gyülekezeti kimutatás";

        var nameStyle = new Style(typeof(Label));
        nameStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = new DynamicResource("Fs14") });
        nameStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        nameStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
        nameStyle.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.End });
        Resources.Add("ActName", nameStyle);

        var valueStyle = new Style(typeof(Label));
        valueStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = new DynamicResource("Fs14") });
        valueStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        valueStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
        Resources.Add("ActValue", valueStyle);

        var rootGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(240d)),
                new ColumnDefinition(new GridLength(1d)),
                new ColumnDefinition(GridLength.Star))
        };

        var monthsPane = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(new GridLength(44d)),
                new RowDefinition(GridLength.Star))
        };
        Grid.SetColumn(monthsPane, 0);
        monthsPane.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#F4F4F6"), Color.FromArgb("#1E1E2E"));

        var monthHeader = new Label
        {
            Text = "Hónap",
            FontAttributes = FontAttributes.Bold,
            Padding = new Thickness(14d, 0d),
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetRow(monthHeader, 0);
        monthHeader.SetDynamicResource(Label.FontSizeProperty, "Fs14");
        monthHeader.SetAppTheme<object>(Label.TextColorProperty, StaticResource("TextPrimaryLight"), StaticResource("TextPrimaryDark"));
        monthHeader.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#EAEAEF"), Color.FromArgb("#17172B"));
        monthsPane.Children.Add(monthHeader);

        Grid.SetRow(MonthsList, 1);
        MonthsList.SelectionMode = SelectionMode.Single;
        MonthsList.SelectionChanged += OnMonthSelected;

        MonthsList.ItemTemplate = CreateMonthItemTemplate();
        monthsPane.Children.Add(MonthsList);
        rootGrid.Children.Add(monthsPane);

        var divider = new BoxView();
        Grid.SetColumn(divider, 1);
        divider.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#DDDDDD"), Color.FromArgb("#333333"));
        rootGrid.Children.Add(divider);

        var contentScroll = new ScrollView();
        Grid.SetColumn(contentScroll, 2);
        contentScroll.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#FAFAFB"), Color.FromArgb("#191926"));

        var contentStack = new VerticalStackLayout
        {
            Padding = new Thickness(24d, 18d),
            Spacing = 20d
        };

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };

        Grid.SetColumn(MonthTitleLabel, 0);
        MonthTitleLabel.Text = "—";
        MonthTitleLabel.SetDynamicResource(Label.FontSizeProperty, "Fs20");
        MonthTitleLabel.FontAttributes = FontAttributes.Bold;
        MonthTitleLabel.VerticalOptions = LayoutOptions.Center;
        MonthTitleLabel.SetValue(Label.TextColorProperty, StaticResource("Danger"));
        headerGrid.Children.Add(MonthTitleLabel);

        Grid.SetColumn(PrintButton, 1);
        PrintButton.Text = "Megnyitás / nyomtatás";
        PrintButton.Clicked += OnPrintClicked;
        PrintButton.SetDynamicResource(Button.FontSizeProperty, "Fs13");
        PrintButton.SetValue(VisualElement.BackgroundColorProperty, StaticResource("Success"));
        PrintButton.TextColor = Colors.White;
        headerGrid.Children.Add(PrintButton);
        contentStack.Children.Add(headerGrid);

        TableHost.Spacing = 0d;
        contentStack.Children.Add(TableHost);

        var statsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(60d))),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            RowSpacing = 6d,
            ColumnSpacing = 16d,
            Margin = new Thickness(0d, 6d, 0d, 0d),
            HorizontalOptions = LayoutOptions.Start
        };

        void AddStatRow(Label valueLabel, int row, string text, string lightKey, string darkKey)
        {
            var nameLabel = new Label();
            Grid.SetRow(nameLabel, row);
            Grid.SetColumn(nameLabel, 0);
            nameLabel.Text = text;
            nameLabel.Style = nameStyle;
            nameLabel.SetAppTheme<object>(Label.TextColorProperty, StaticResource(lightKey), StaticResource(darkKey));
            statsGrid.Children.Add(nameLabel);

            Grid.SetRow(valueLabel, row);
            Grid.SetColumn(valueLabel, 1);
            valueLabel.Text = "0";
            valueLabel.Style = valueStyle;
            valueLabel.SetAppTheme<object>(Label.TextColorProperty, StaticResource(lightKey), StaticResource(darkKey));
            statsGrid.Children.Add(valueLabel);
        }

        AddStatRow(ActiveLabel, 0, "Tevékeny hírnökök", "TextPrimaryLight", "TextPrimaryDark");
        AddStatRow(IrregularLabel, 1, "Rendszertelen hírnökök", "TextMutedLight", "TextMutedDark");
        AddStatRow(InactiveLabel, 2, "Tétlen hírnökök", "TextMutedLight", "TextMutedDark");
        AddStatRow(NewlyInactiveLabel, 3, "Új tétlen hírnökök", "TextMutedLight", "TextMutedDark");
        AddStatRow(ReactivatedLabel, 4, "Újra tevékeny hírnökök", "TextMutedLight", "TextMutedDark");
        contentStack.Children.Add(statsGrid);

        StatusLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        StatusLabel.SetAppTheme<object>(Label.TextColorProperty, StaticResource("TextMutedLight"), StaticResource("TextMutedDark"));
        contentStack.Children.Add(StatusLabel);

        contentScroll.Content = contentStack;
        rootGrid.Children.Add(contentScroll);
        Content = rootGrid;
    }

    /// <summary>
    /// Indexing throws when the key is absent from the application resources.
    /// </summary>
    static object StaticResource(string key) => Application.Current!.Resources[key];
}
