#pragma warning disable CS1591
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class HelyiSzuksegletekPage : ContentPage
{
    private sealed partial class TopicRowTemplate
    {
        internal object LoadDataTemplate()
        {
            // The title column gets whatever width the fixed 200 and 110 columns leave.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(200.0)),
                    new ColumnDefinition(new GridLength(110.0))),
                Padding = new Thickness(8.0, 6.0),
                ColumnSpacing = 6.0,
                MinimumHeightRequest = 32.0
            };
            row.SetBinding(VisualElement.BackgroundColorProperty, nameof(LocalNeedsTopicRow.RowBackground));

            var title = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            Grid.SetColumn(title, 0);
            title.SetBinding(Label.TextProperty, nameof(LocalNeedsTopicRow.Title));
            // Unlike the colours, a dynamic resource follows later changes to "Fs12_5" in rows
            // already shown.
            title.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
            title.SetAppThemeColor(Label.TextColorProperty, ThemeColor("TextPrimaryLight"), ThemeColor("TextPrimaryDark"));
            row.Children.Add(title);

            var speaker = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            Grid.SetColumn(speaker, 1);
            speaker.SetBinding(Label.TextProperty, nameof(LocalNeedsTopicRow.Speaker));
            speaker.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
            speaker.SetAppThemeColor(Label.TextColorProperty, ThemeColor("TextSecondaryLight"), ThemeColor("TextSecondaryDark"));
            row.Children.Add(speaker);

            var scheduled = new Label
            {
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(scheduled, 2);
            scheduled.SetBinding(Label.TextProperty, nameof(LocalNeedsTopicRow.Scheduled));
            scheduled.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
            scheduled.SetAppThemeColor(Label.TextColorProperty, ThemeColor("TextSecondaryLight"), ThemeColor("TextSecondaryDark"));
            row.Children.Add(scheduled);

            return row;
        }

        /// <summary>
        /// Colours are read once when a row is built, so later resource changes reach only new
        /// rows; theme switches still flip between the two values read. Throws if no application is
        /// current or the key is missing or is not a Color.
        /// </summary>
        private static Color ThemeColor(string key)
        {
            return (Color)Application.Current!.Resources[key];
        }
    }
}
