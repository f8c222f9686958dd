/*
 * Builds a data template that gives each item a padded label bound to its Display value, with its
 * font size taken from a resource and its text colour set for the light and dark app themes.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class PersonDetailView : ContentView
{
    private DataTemplate LoadDataTemplate()
    {
        // Looks in the view's own resources first, then in the application's, whose indexer throws
        // if the key is missing there too.
        object FindResource(string key) =>
            Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key];

        return new DataTemplate(() =>
        {
            var label = new Label
            {
                Padding = new Thickness(10, 8),
            };
            label.SetBinding(Label.TextProperty, "Display");
            // A dynamic resource lets the size follow later changes to Fs13. The colours below are
            // read only once, each time a label is created.
            label.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            label.SetAppThemeColor(
                Label.TextColorProperty,
                (Color)FindResource("TextPrimaryLight"),
                (Color)FindResource("TextPrimaryDark"));
            return label;
        });
    }
}
