/*
 * Builds in code the view for one congregation row: a padded grid holding a single-line label that
 * shows the congregation's name, with its font size and theme colors taken from application
 * resources.
 */
namespace Congregation.App;

using global::Congregation.Core.Entities;
using global::Microsoft.Maui;
using global::Microsoft.Maui.Controls;
using global::Microsoft.Maui.Graphics;

public partial class CongregationsAndSpeakersPage
{
    private sealed partial class CongregationRowTemplate
    {
        /// <summary>
        /// Each call creates a new grid and label, so no two rows share controls.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var grid = new Grid
            {
                Padding = new Thickness(12, 2, 4, 2),
                MinimumHeightRequest = 40
            };

            var label = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            // The path is resolved against the row's binding context, which is expected to be an
            // ExternalCongregation.
            label.SetBinding(Label.TextProperty, nameof(ExternalCongregation.Name));
            // A dynamic resource, so the label picks up later changes to the Fs14 entry.
            label.SetDynamicResource(Label.FontSizeProperty, "Fs14");
            // If a key is missing or holds no Color, the cast gives null for that theme.
            label.SetAppThemeColor(
                Label.TextColorProperty,
                FindResource("TextPrimaryLight") as Color,
                FindResource("TextPrimaryDark") as Color);

            grid.Children.Add(label);
            return grid;
        }

        private object FindResource(string key)
        {
            // The row is built outside the page, so it reads the application resources; null when
            // they lack the key.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
                return value;

            return null;
        }
    }
}
