using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class HelyiSzuksegletekPage : ContentPage
{
    private sealed partial class LocalNeedsRowTemplate
    {
        internal object LoadDataTemplate()
        {
            Grid row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(110)),
                    new ColumnDefinition(new GridLength(44)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(200))
                },
                Padding = new Thickness(8, 6),
                ColumnSpacing = 6,
                MinimumHeightRequest = 32
            };
            row.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#1A1A2A"));

            // Column indexes must match the order of ColumnDefinitions above.
            row.Children.Add(CreateCell(0, nameof(LocalNeedsPlanRow.DateLabel), "TextPrimaryLight", "TextPrimaryDark", false));
            row.Children.Add(CreateCell(1, nameof(LocalNeedsPlanRow.NumberLabel), "TextSecondaryLight", "TextSecondaryDark", false));
            row.Children.Add(CreateCell(2, nameof(LocalNeedsPlanRow.Title), "TextPrimaryLight", "TextPrimaryDark", true));
            row.Children.Add(CreateCell(3, nameof(LocalNeedsPlanRow.Speaker), "TextSecondaryLight", "TextSecondaryDark", true));
            return row;
        }

        static Label CreateCell(int column, string path, string lightColorKey, string darkColorKey, bool noWrap)
        {
            Label label = new Label { VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(label, column);
            label.SetBinding(Label.TextProperty, new Binding(path));
            // The font size stays linked to the shared resource and follows its changes.
            label.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
            if (noWrap)
            {
                label.LineBreakMode = LineBreakMode.NoWrap;
            }
            // The colours are looked up once, when the cell is built, so later changes to these
            // resources do not reach existing cells. A missing key, or a value that is not a
            // Color, gives null here.
            label.SetAppThemeColor(Label.TextColorProperty, FindResource(lightColorKey) as Color, FindResource(darkColorKey) as Color);
            return label;
        }

        /// <summary>
        /// Gives null when there is no current application or the key is absent.
        /// </summary>
        static object? FindResource(string key) =>
            Application.Current?.Resources.TryGetValue(key, out object? value) == true ? value : null;
    }
}
