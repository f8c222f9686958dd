using Microsoft.Data.Sqlite;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Congregation.Core;

namespace Congregation.App;

public partial class LifeAndMinistrySchedulePage : ContentPage
{
    private DataTemplate CreateMonthHeaderTemplate()
    {
        return new DataTemplate(() =>
        {
            var label = new Label
            {
                FontAttributes = FontAttributes.Bold,
                Padding = new Thickness(10, 9)
            };
            label.SetBinding(Label.TextProperty, static (LamMonthHeader header) => header.Title);
            // A dynamic resource, so the size follows later changes to the resource.
            label.SetDynamicResource(Label.FontSizeProperty, "Fs13_5");
            label.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                Color.FromArgb("#E2E6EE"), Color.FromArgb("#222238"));
            // The light colour is looked up each time a header label is created, not when the
            // theme changes.
            label.SetAppThemeColor(Label.TextColorProperty,
                FindColorResource("Info"), Color.FromArgb("#9CC"));
            return label;
        });
    }

    /// <summary>
    /// Page resources win over application resources; a page entry under the key that is not a
    /// Color yields null without checking the application.
    /// </summary>
    private Color? FindColorResource(string key)
    {
        if (Resources.TryGetValue(key, out var local))
            return local as Color;
        var app = Application.Current;
        if (app != null && app.Resources.TryGetValue(key, out var global))
            return global as Color;
        return null;
    }
}
