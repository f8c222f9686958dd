/*
 * Builds the row template for the month list on the field service statistics page: each row is a
 * padded grid holding one label bound to a month item's Label text. The row's background switches
 * between transparent and a theme-dependent highlight through visual states.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Congregation.App;

public partial class FieldServiceStatisticsPage : ContentPage
{
    /// <summary>
    /// The lambda runs once for each row the list creates, so each row gets its own grid, states
    /// and label.
    /// </summary>
    private static DataTemplate CreateMonthItemTemplate() => new(() =>
    {
        var cell = new Grid
        {
            Padding = new Thickness(14, 9),
            MinimumHeightRequest = 40
        };

        var normal = new VisualState { Name = "Normal" };
        normal.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });

        var selected = new VisualState { Name = "Selected" };
        // The highlight colour is fixed when the row is built, from whichever theme is requested
        // at that moment.
        selected.Setters.Add(new Setter
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = Application.Current?.RequestedTheme == AppTheme.Dark
                ? Color.FromArgb("#3A3320")
                : Color.FromArgb("#FFF0C2")
        });

        var commonStates = new VisualStateGroup { Name = "CommonStates" };
        commonStates.States.Add(normal);
        commonStates.States.Add(selected);
        // MAUI's collection views switch rows between the "Normal" and "Selected" states of the
        // "CommonStates" group.
        VisualStateManager.GetVisualStateGroups(cell).Add(commonStates);

        var label = new Label { VerticalOptions = LayoutOptions.Center };
        label.SetBinding(Label.TextProperty, nameof(ReportMonthItem.Label));
        label.SetDynamicResource(Label.FontSizeProperty, "Fs14");
        label.SetAppThemeColor(Label.TextColorProperty, ResourceColor("TextPrimaryLight"), ResourceColor("TextPrimaryDark"));

        cell.Children.Add(label);
        return cell;
    });

    /// <summary>
    /// Yields null when there is no current application, when the key is absent, or when its value
    /// is not a Color.
    /// </summary>
    private static Color? ResourceColor(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true ? value as Color : null;
}
