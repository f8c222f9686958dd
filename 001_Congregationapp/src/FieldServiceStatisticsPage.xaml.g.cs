using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

partial class FieldServiceStatisticsPage
{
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
        var nameScope1 = new NameScope();
        var nameScope2 = new NameScope();
        var nameScope3 = new NameScope();
        var nameScope4 = new NameScope();
        var nameScope5 = new NameScope();
        var nameScope6 = new NameScope();
        var nameScope7 = new NameScope();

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
            nameScope.RegisterName(name, element);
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

        var style = new Style(typeof(Label));
        style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = new DynamicResource("Fs14") });
        style.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        style.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
        style.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.End });
        Resources.Add("ActName", style);

        var style1 = new Style(typeof(Label));
        style1.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = new DynamicResource("Fs14") });
        style1.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        style1.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
        Resources.Add("ActValue", style1);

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

        var template = new DataTemplate();
        var scopeII = new FieldServiceStatisticsPage.ii();
        scopeII._scope0 = nameScope;
        scopeII._scope1 = nameScope;
        scopeII._scope2 = nameScope;
        scopeII._scope3 = nameScope;
        scopeII._scope4 = nameScope;
        scopeII._scope5 = nameScope;
        scopeII._scope6 = nameScope;
        scopeII._scope7 = nameScope1;
        scopeII._scope8 = nameScope1;
        scopeII._scope9 = nameScope1;
        scopeII._scope10 = nameScope1;
        scopeII._scope11 = nameScope2;
        scopeII._scope12 = nameScope2;
        scopeII._scope13 = nameScope2;
        scopeII._scope14 = nameScope3;
        scopeII._scope15 = nameScope3;
        scopeII._scope16 = nameScope3;
        scopeII._scope17 = nameScope4;
        scopeII._scope18 = nameScope4;
        scopeII._scope19 = nameScope4;
        scopeII._scope20 = nameScope;
        scopeII._scope21 = nameScope;
        scopeII._scope22 = nameScope;
        scopeII._scope23 = nameScope5;
        scopeII._scope24 = nameScope5;
        scopeII._scope25 = nameScope5;
        scopeII._scope26 = nameScope5;
        scopeII._scope27 = nameScope6;
        scopeII._scope28 = nameScope6;
        scopeII._scope29 = nameScope6;
        scopeII._scope30 = nameScope7;
        scopeII._scope31 = nameScope7;
        scopeII._scope32 = nameScope7;
        scopeII._scope33 = nameScope;
        scopeII._scope34 = nameScope;
        scopeII._scope35 = nameScope;
        scopeII._scope36 = nameScope;
        scopeII._scope37 = nameScope;
        scopeII._scope38 = nameScope;
        scopeII._scope39 = nameScope;
        scopeII._scope40 = nameScope;
        scopeII._scope41 = nameScope;
        scopeII._scope42 = nameScope;
        scopeII._scope43 = nameScope;
        scopeII._scope44 = nameScope;
        scopeII._scope45 = nameScope;
        scopeII._scope46 = nameScope;
        scopeII._scope47 = nameScope;
        scopeII._scope48 = nameScope;
        scopeII._scope49 = nameScope;
        scopeII._scope50 = nameScope;
        scopeII._scope51 = nameScope;
        scopeII._scope52 = nameScope;
        scopeII._scope53 = nameScope;
        scopeII._scope54 = nameScope;
        scopeII._scope55 = nameScope;
        scopeII._scope56 = nameScope;
        scopeII._scope57 = nameScope;
        scopeII._scope58 = nameScope;
        scopeII._scope59 = nameScope;
        scopeII._scope60 = nameScope;
        scopeII._scope61 = nameScope;
        scopeII._scope62 = nameScope;
        scopeII._scope63 = nameScope;
        scopeII._scope64 = nameScope;
        scopeII._scope65 = nameScope;
        scopeII._scope66 = nameScope;
        scopeII._scope67 = nameScope;
        scopeII._scope68 = nameScope;
        scopeII._scope69 = nameScope;
        scopeII._scope70 = nameScope;
        scopeII._scope71 = nameScope;
        scopeII._scope72 = nameScope;
        scopeII._scope73 = nameScope;
        scopeII._scope74 = nameScope;
        scopeII._scope75 = nameScope;
        scopeII._scope76 = nameScope;
        scopeII._scope77 = nameScope;
        scopeII._scope78 = nameScope;
        scopeII._scope79 = nameScope;
        scopeII._scope80 = nameScope;
        scopeII._scope81 = nameScope;
        scopeII._scope82 = nameScope;
        scopeII._scope83 = nameScope;
        scopeII._scope84 = nameScope;
        scopeII._scope85 = nameScope;
        scopeII._scope86 = nameScope;
        scopeII._scope87 = nameScope;
        scopeII._scope88 = nameScope;
        scopeII._scope89 = nameScope;
        scopeII._scope90 = nameScope;
        scopeII._scope91 = nameScope;
        scopeII._scope92 = nameScope;
        scopeII._scope93 = nameScope;
        scopeII._scope94 = nameScope;
        scopeII._scope95 = nameScope;
        scopeII._scope96 = nameScope;
        scopeII._scope97 = nameScope;
        scopeII._scope98 = nameScope;
        scopeII._scope99 = nameScope;
        scopeII._scope100 = nameScope;
        scopeII._scope101 = nameScope;
        scopeII._scope102 = nameScope;
        scopeII._scope103 = nameScope;
        scopeII._scope104 = nameScope;
        scopeII._scope105 = nameScope;
        scopeII._scope106 = nameScope;
        scopeII._scope107 = nameScope;
        scopeII._scope108 = nameScope;
        scopeII._scope109 = nameScope;
        scopeII._scope110 = nameScope;
        scopeII._scope111 = nameScope;
        scopeII._scope112 = nameScope;
        scopeII._scope113 = nameScope;
        scopeII._scope114 = nameScope;
        scopeII._scope115 = nameScope;
        scopeII._scope116 = nameScope;
        scopeII._scope117 = nameScope;
        scopeII._scope118 = nameScope;
        scopeII._scope119 = nameScope;
        scopeII._scope120 = nameScope;
        scopeII._scope121 = nameScope;
        scopeII._scope122 = nameScope;
        scopeII._scope123 = nameScope;
        scopeII._scope124 = nameScope;
        scopeII._scope125 = nameScope;
        scopeII._scope126 = nameScope;
        scopeII._scope127 = nameScope;
        scopeII._scope128 = nameScope;
        scopeII._scope129 = nameScope;
        scopeII._scope130 = nameScope;
        scopeII._scope131 = nameScope;
        scopeII._scope132 = nameScope;
        scopeII._scope133 = nameScope;
        scopeII._scope134 = nameScope;
        scopeII._scope135 = nameScope;
        scopeII._scope136 = nameScope;
        scopeII._scope137 = nameScope;
        scopeII._scope138 = nameScope;
        scopeII._scope139 = nameScope;
        scopeII._scope140 = nameScope;
        scopeII._scope141 = nameScope;
        scopeII._scope142 = nameScope;
        scopeII._scope143 = nameScope;
        scopeII._scope144 = nameScope;
        scopeII._scope145 = nameScope;
        scopeII._scope146 = nameScope;
        scopeII._scope147 = nameScope;
        scopeII._scope148 = nameScope;
        scopeII._scope149 = nameScope;
        scopeII._scope150 = nameScope;
        scopeII._scope151 = nameScope;
        scopeII._scope152 = nameScope;
        scopeII._scope153 = nameScope;
        scopeII._scope154 = nameScope;
        scopeII._scope155 = nameScope;
        scopeII._scope156 = nameScope;
        scopeII._scope157 = nameScope;
        scopeII._scope158 = nameScope;
        scopeII._scope159 = nameScope;
        scopeII._scope160 = nameScope;
        scopeII._scope161 = nameScope;
        scopeII._scope162 = nameScope;
        scopeII._scope163 = nameScope;
        scopeII._scope164 = nameScope;
        scopeII._scope165 = nameScope;
        scopeII._scope166 = nameScope;
        scopeII._scope167 = nameScope;
        scopeII._scope168 = nameScope;
        scopeII._scope169 = nameScope;
        scopeII._scope170 = nameScope;
        scopeII._scope171 = nameScope;
        scopeII._scope172 = nameScope;
        scopeII._scope173 = nameScope;
        scopeII._scope174 = nameScope;
        scopeII._scope175 = nameScope;
        scopeII._scope176 = nameScope;
        scopeII._scope177 = nameScope;
        scopeII._scope178 = nameScope;
        scopeII._scope179 = nameScope;
        scopeII._scope180 = nameScope;
        scopeII._scope181 = nameScope;
        scopeII._scope182 = nameScope;
        scopeII._scope183 = nameScope;
        scopeII._scope184 = nameScope;
        scopeII._scope185 = nameScope;
        scopeII._scope186 = nameScope;
        scopeII._scope187 = nameScope;
        scopeII._scope188 = nameScope;
        scopeII._scope189 = nameScope;
        scopeII._scope190 = nameScope;
        scopeII._scope191 = nameScope;
        scopeII._scope192 = nameScope;
        scopeII._scope193 = nameScope;
        scopeII._scope194 = nameScope;
        scopeII._scope195 = nameScope;
        scopeII._scope196 = nameScope;
        scopeII._scope197 = nameScope;
        scopeII._scope198 = nameScope;
        scopeII._scope199 = nameScope;
        scopeII._scope200 = nameScope;
        scopeII._scope201 = nameScope;
        scopeII._scope202 = nameScope;
        scopeII._scope203 = nameScope;
        scopeII._scope204 = nameScope;
        scopeII._scope205 = nameScope;
        scopeII._scope206 = nameScope;
        scopeII._scope207 = nameScope;
        scopeII._scope208 = nameScope;
        scopeII._scope209 = nameScope;
        scopeII._scope210 = nameScope;
        scopeII._scope211 = nameScope;
        scopeII._scope212 = nameScope;
        scopeII._scope213 = nameScope;
        scopeII._scope214 = nameScope;
        scopeII._scope215 = nameScope;
        scopeII._scope216 = nameScope;
        scopeII._scope217 = nameScope;
        scopeII._scope218 = nameScope;
        scopeII._scope219 = nameScope;
        scopeII._scope220 = nameScope;
        scopeII._scope221 = nameScope;
        scopeII._scope222 = nameScope;
        scopeII._scope223 = nameScope;
        scopeII._scope224 = nameScope;
        scopeII._scope225 = nameScope;
        scopeII._scope226 = nameScope;
        scopeII._scope227 = nameScope;
        scopeII._scope228 = nameScope;
        scopeII._scope229 = nameScope;
        scopeII._scope230 = nameScope;
        scopeII._scope231 = nameScope;
        scopeII._scope232 = nameScope;
        scopeII.parentValues = new object[] { template, MonthsList, monthsPane, rootGrid, this };
        scopeII.root = this;
        template.LoadTemplate = scopeII.LoadDataTemplate;
        MonthsList.ItemTemplate = template;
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
            nameLabel.Style = style;
            nameLabel.SetAppTheme<object>(Label.TextColorProperty, StaticResource(lightKey), StaticResource(darkKey));
            statsGrid.Children.Add(nameLabel);

            Grid.SetRow(valueLabel, row);
            Grid.SetColumn(valueLabel, 1);
            valueLabel.Text = "0";
            valueLabel.Style = style1;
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

    static object StaticResource(string key) => Application.Current!.Resources[key];
}
