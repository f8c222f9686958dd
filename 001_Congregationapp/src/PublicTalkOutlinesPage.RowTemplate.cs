/*
 * Builds, in code, the visual for one row of the outline list: a grid with a fixed 52-unit number
 * column and a star-sized title column. Each label binds by property name to the row's item, so
 * one template serves every item.
 */
namespace Congregation.App;

public partial class PublicTalkOutlinesPage : ContentPage
{
    private sealed partial class OutlineRowTemplate
    {
        /// <summary>
        /// Creates a new grid on each call, so rows share no controls.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(52)),
                    new ColumnDefinition(GridLength.Star),
                },
                Padding = new Thickness(10, 2, 4, 2),
                MinimumHeightRequest = 38,
                ColumnSpacing = 4,
            };

            var numberLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.End,
            };
            Grid.SetColumn(numberLabel, 0);
            // End-aligned text in the fixed column lines numbers of differing width up on their
            // last digit.
            numberLabel.SetBinding(Label.TextProperty, nameof(OutlineListItem.NumberLabel));
            // A dynamic resource follows later changes to the Fs13 entry, unlike a one-time
            // lookup.
            numberLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            numberLabel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#297552"), Color.FromArgb("#5BB98C"));
            grid.Children.Add(numberLabel);

            var titleLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap,
            };
            Grid.SetColumn(titleLabel, 1);
            // NoWrap keeps each row one line tall, so long titles are clipped.
            titleLabel.SetBinding(Label.TextProperty, nameof(OutlineListItem.Title));
            titleLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            // The title colors are read once here, so later replacement of these resources does
            // not reach rows already built.
            var resources = Application.Current!.Resources;
            titleLabel.SetAppThemeColor(Label.TextColorProperty,
                (Color)resources["TextPrimaryLight"],
                (Color)resources["TextPrimaryDark"]);
            grid.Children.Add(titleLabel);

            return grid;
        }
    }
}
