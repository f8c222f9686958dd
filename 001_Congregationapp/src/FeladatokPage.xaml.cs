namespace Congregation.App;

public partial class FeladatokPage : ContentPage
{
    /// <summary>
    /// Builds the page in code and assigns every named control, so the attributes let callers use
    /// these fields without null checks; Application.Current and the named resources must already
    /// exist.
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

        var editorItemTemplate = new DataTemplate(LoadEditorItemTemplate);
        Resources.Add("EditorItemTemplate", editorItemTemplate);
        var rowTemplate = new DataTemplate(LoadRowTemplate);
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
}
