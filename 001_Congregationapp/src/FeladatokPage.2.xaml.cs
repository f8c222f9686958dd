using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class FeladatokPage : ContentPage
{
    // Egy feladatsor sablonja: dátum és az öt beosztás oszlopa
    private DataTemplate BuildFeladatRowTemplate() => new(() =>
    {
        var grid = new Grid
        {
            Padding = new Thickness(8, 5),
            ColumnSpacing = 6,
            MinimumHeightRequest = 40
        };
        grid.SetBinding(VisualElement.BackgroundColorProperty, nameof(FeladatRow.RowBackground));

        var dateColumn = new ColumnDefinition();
        ((IDynamicResourceHandler)dateColumn).SetDynamicResource(ColumnDefinition.WidthProperty, "GwDateShort");
        grid.ColumnDefinitions.Add(dateColumn);
        // Columns 1 to 5 share the remaining width by star weight, e.g. 1 + 1.2 + 1.25 + 1 + 1.15
        // = 5.6, so the sound column gets 1.25/5.6 of it.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });

        // Both colours are looked up once per row template, so a later change to these resources
        // does not reach rows already built.
        var light = StaticColor("TextPrimaryLight");
        var dark = StaticColor("TextPrimaryDark");

        Label Cell(int column, string path, bool bold = false)
        {
            var label = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            if (bold)
                label.FontAttributes = FontAttributes.Bold;
            Grid.SetColumn(label, column);
            label.SetBinding(Label.TextProperty, path);
            label.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
            label.SetAppThemeColor(Label.TextColorProperty, light, dark);
            return label;
        }

        grid.Children.Add(Cell(0, nameof(FeladatRow.DateLabel), bold: true));
        grid.Children.Add(Cell(1, nameof(FeladatRow.Rendezo)));
        grid.Children.Add(Cell(2, nameof(FeladatRow.Keptechnikus)));
        grid.Children.Add(Cell(3, nameof(FeladatRow.Hangtechnikus)));
        grid.Children.Add(Cell(4, nameof(FeladatRow.Mikrofon)));
        grid.Children.Add(Cell(5, nameof(FeladatRow.Kapuugyelet)));
        return grid;
    });

    private Color StaticColor(string key)
    {
        // The page's own resources are checked before the application's, so a page key overrides a
        // shared one; a missing key or a non-Color value gives null.
        if (Resources.TryGetValue(key, out var value)
            || (Application.Current?.Resources.TryGetValue(key, out value) ?? false))
            return value as Color;
        return null;
    }
}
