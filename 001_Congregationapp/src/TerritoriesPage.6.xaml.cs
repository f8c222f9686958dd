using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class TerritoriesPage : ContentPage
{
    /// <summary>
    /// One column spec. Either WidthPath or Width must be set; a null Width with no WidthPath
    /// throws when the template builds.
    /// </summary>
    private sealed class TerrCol(string bind, string? widthPath, GridLength? w)
    {
        public string Bind   { get; } = bind;
        public string? WidthPath { get; } = widthPath;
        public GridLength? Width { get; } = w;
    }

    /// <summary>
    /// Array order sets the column index, and the last entry gets no divider. Both date columns
    /// bind to "Out" so they always share one width.
    /// </summary>
    private static readonly TerrCol[] Cols =
    [
        new("Number",           "Num", null),
        new("CityArea",         null,  new GridLength(1.1, GridUnitType.Star)),
        new("Holder",           null,  new GridLength(1.1, GridUnitType.Star)),
        new("DateOutText",      "Out", null),
        new("DateReturnedText", "Out", null),
    ];

    private DataTemplate BuildDataTemplate()
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid { Padding = new Thickness(0, 7), ColumnSpacing = 0 };
            grid.SetBinding(BackgroundColorProperty, new Binding("RowBg"));

            // Page resources win over the application's. If neither has "TerrCols", the indexer
            // throws. This runs once per realised row.
            object terrCols = Resources.TryGetValue("TerrCols", out var res) ? res : Application.Current!.Resources["TerrCols"];

            foreach (var c in Cols)
            {
                var def = new ColumnDefinition();
                if (c.WidthPath != null)
                    def.SetBinding(ColumnDefinition.WidthProperty, new Binding(c.WidthPath, source: terrCols));
                else
                    def.Width = c.Width!.Value;
                grid.ColumnDefinitions.Add(def);
            }

            for (int i = 0; i < Cols.Length; i++)
            {
                var c = Cols[i];
                // Styling is keyed on the Bind strings, so renaming a Bind changes how its column
                // looks.
                bool secondary = c.Bind is "DateOutText" or "DateReturnedText";

                var lbl = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(8, 0),
                    LineBreakMode = secondary ? LineBreakMode.NoWrap : LineBreakMode.TailTruncation,
                };
                if (c.Bind == "Number")     lbl.FontAttributes = FontAttributes.Bold;
                if (secondary)
                {
                    lbl.SetDynamicResource(Label.FontSizeProperty, "Fs11");
                    // These colours are read once when the row is built; a missing or non-Color
                    // resource throws here.
                    lbl.SetAppThemeColor(Label.TextColorProperty,
                        (Color)Application.Current!.Resources["TextSecondaryLight"],
                        (Color)Application.Current!.Resources["TextSecondaryDark"]);
                }
                else
                {
                    lbl.SetDynamicResource(Label.FontSizeProperty, "Fs12");
                    lbl.SetAppThemeColor(Label.TextColorProperty,
                        (Color)Application.Current!.Resources["TextPrimaryLight"],
                        (Color)Application.Current!.Resources["TextPrimaryDark"]);
                }
                lbl.SetBinding(Label.TextProperty, new Binding(c.Bind));

                // the last column holds its label directly, without a divider
                if (i == Cols.Length - 1)
                {
                    lbl.SetValue(Grid.ColumnProperty, i);
                    grid.Children.Add(lbl);
                    continue;
                }

                // The inner grid lets the divider sit over the label's right edge in the same
                // cell.
                var pad = new Grid();
                pad.Children.Add(lbl);

                // divider between columns
                var sep = new BoxView
                {
                    WidthRequest = 1,
                    HorizontalOptions = LayoutOptions.End,
                };
                sep.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#B0B4BC"), Color.FromArgb("#4A4A60"));
                pad.Children.Add(sep);

                pad.SetValue(Grid.ColumnProperty, i);
                grid.Children.Add(pad);
            }
            return grid;
        });
    }
}
