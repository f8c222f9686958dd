namespace Congregation.App;

public partial class TerritoriesPage : ContentPage
{
    public TerritoriesPage()
    {
        BindingContext = this;
        InitializeComponent();
    }

    /// <summary>
    /// One address inside a territory group card.
    /// </summary>
    private DataTemplate CreateAddressRowTemplate()
    {
        // The factory runs once per row, so each row gets its own grid and tap recognizer.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                Padding = new Thickness(12, 9),
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#23232E"));

            var tap = new TapGestureRecognizer();
            tap.Tapped += OnAddressTapped;
            // The tap handler gets the row's AddressId through CommandParameter, so it can tell
            // which address was tapped without looking up the row.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "AddressId");
            grid.GestureRecognizers.Add(tap);

            var addressLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(addressLabel, 0);
            addressLabel.SetBinding(Label.TextProperty, "Address");
            addressLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            addressLabel.SetAppThemeColor(
                Label.TextColorProperty,
                FindStaticResource("TextPrimaryLight") as Color,
                FindStaticResource("TextPrimaryDark") as Color);
            grid.Children.Add(addressLabel);

            var statusLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold
            };
            Grid.SetColumn(statusLabel, 1);
            statusLabel.SetBinding(Label.TextProperty, "StatusText");
            statusLabel.SetDynamicResource(Label.FontSizeProperty, "Fs11_5");
            // The status colour comes from the item and does not follow the app theme.
            statusLabel.SetBinding(Label.TextColorProperty, "StatusColor");
            grid.Children.Add(statusLabel);

            return grid;
        });
    }

    /// <summary>
    /// Page resources win over application resources with the same key. Returns null when neither
    /// has the key, and the "as Color" casts then pass null.
    /// </summary>
    private object FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
