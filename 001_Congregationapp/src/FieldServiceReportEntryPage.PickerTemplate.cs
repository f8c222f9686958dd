/*
 * Builds the template for text rows in a picker list. Each item is shown as a padded grid whose
 * background follows the light or dark theme, holding a label bound to the item itself. The
 * label's text colours come from resources looked up on the page first and then on the
 * application.
 */
namespace Congregation.App;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public partial class FieldServiceReportEntryPage : ContentPage
{
    private DataTemplate CreateTextRowTemplate()
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                Padding = new Thickness(16, 14),
                MinimumHeightRequest = 52,
            };
            grid.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                Color.FromArgb("#F4F4F6"),
                Color.FromArgb("#26263C"));

            var label = new Label();
            // The "." path binds the label to the whole item rather than to one of its properties.
            label.SetBinding(Label.TextProperty, new Binding("."));
            // A dynamic resource, unlike a one-time lookup, lets the font size follow later
            // changes to "Fs15".
            label.SetDynamicResource(Label.FontSizeProperty, "Fs15");
            label.VerticalOptions = LayoutOptions.Center;
            label.SetAppTheme(
                Label.TextColorProperty,
                FindStaticResource("TextPrimaryLight"),
                FindStaticResource("TextPrimaryDark"));

            grid.Children.Add(label);
            return grid;
        });
    }

    private object? FindStaticResource(string key)
    {
        // Page resources win over application resources that share a key; if neither has the key,
        // the result is null.
        if (Resources.TryGetValue(key, out var value))
        {
            return value;
        }

        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
        {
            return value;
        }

        return null;
    }
}
