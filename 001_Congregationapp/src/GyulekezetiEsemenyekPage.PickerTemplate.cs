/*
 * Builds the cell template for a picker-style list: each item becomes a themed grid row with one
 * label bound to the item, coloured through FindResource.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class GyulekezetiEsemenyekPage : ContentPage
{
    private DataTemplate BuildCellDataTemplate()
    {
        // The factory runs for each created cell, so the lookups below repeat per cell.
        return new DataTemplate(() =>
        {
            var root = new Grid
            {
                Padding = new Thickness(16, 14),
                MinimumHeightRequest = 52
            };
            root.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                Color.FromArgb("#F4F4F6"),
                Color.FromArgb("#26263C"));

            var label = new Label
            {
                VerticalOptions = LayoutOptions.Center
            };
            // Path "." binds the label to the item itself.
            label.SetBinding(Label.TextProperty, new Binding("."));
            label.SetDynamicResource(Label.FontSizeProperty, "Fs16");
            // Colours are read once per cell; a missing key or non-Color value gives null.
            label.SetAppThemeColor(Label.TextColorProperty,
                FindResource("TextPrimaryLight") as Color,
                FindResource("TextPrimaryDark") as Color);

            root.Children.Add(label);
            return root;
        });
    }

    private object FindResource(string key)
    {
        // Page resources take precedence over application resources with the same key.
        if (Resources != null && Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
