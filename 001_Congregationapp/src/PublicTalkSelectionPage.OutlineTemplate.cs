/*
 * Builds, in code, the visual for one row of an outline list: a five-column Grid of labels whose
 * text, size, weight and colours all come from string-path bindings on the row's binding context.
 * Each call constructs a fresh Grid and returns it typed as object.
 */
using Congregation.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Congregation.App;

public partial class PublicTalkSelectionPage : ContentPage
{
    private sealed partial class OutlineRowTemplate
    {
        internal object LoadDataTemplate()
        {
            // Four columns are fixed and the second takes what is left: at a row width of 600,
            // subtracting 453 fixed, 16 padding and 16 spacing leaves 115 for the title.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(48)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(135)),
                    new ColumnDefinition(new GridLength(150)),
                    new ColumnDefinition(new GridLength(120))
                },
                Padding = new Thickness(8, 5),
                ColumnSpacing = 4,
                MinimumHeightRequest = 32
            };
            // Bindings are resolved by name against the row's binding context, so renaming a
            // property on the row item silently breaks the link here.
            grid.SetBinding(VisualElement.BackgroundColorProperty, "RowBackground");

            var numberLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.End
            };
            // Position comes from the attached column value, not from the order the children are
            // added.
            Grid.SetColumn(numberLabel, 0);
            numberLabel.SetBinding(Label.TextProperty, "NumberLabel");
            // Number, title, last and last-speaker labels share the RowFontSize binding, so one
            // row property scales them together.
            numberLabel.SetBinding(Label.FontSizeProperty, "RowFontSize");
            numberLabel.SetBinding(Label.TextColorProperty, "PrimaryColor");
            grid.Children.Add(numberLabel);

            var titleLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            // With NoWrap, a long title is cut at the star column's width instead of growing the
            // row's height.
            Grid.SetColumn(titleLabel, 1);
            titleLabel.SetBinding(Label.TextProperty, "Title");
            titleLabel.SetBinding(Label.FontSizeProperty, "RowFontSize");
            titleLabel.SetBinding(Label.FontAttributesProperty, "RowFont");
            titleLabel.SetBinding(Label.TextColorProperty, "TitleColor");
            grid.Children.Add(titleLabel);

            var lastLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            Grid.SetColumn(lastLabel, 2);
            lastLabel.SetBinding(Label.TextProperty, "LastLabel");
            lastLabel.SetBinding(Label.FontSizeProperty, "RowFontSize");
            lastLabel.SetBinding(Label.FontAttributesProperty, "RowFont");
            // The last and last-speaker columns share SecondaryColor, while the number and title
            // use PrimaryColor and TitleColor.
            lastLabel.SetBinding(Label.TextColorProperty, "SecondaryColor");
            grid.Children.Add(lastLabel);

            var lastSpeakerLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            Grid.SetColumn(lastSpeakerLabel, 3);
            lastSpeakerLabel.SetBinding(Label.TextProperty, "LastSpeakerLabel");
            lastSpeakerLabel.SetBinding(Label.FontSizeProperty, "RowFontSize");
            lastSpeakerLabel.SetBinding(Label.FontAttributesProperty, "RowFont");
            lastSpeakerLabel.SetBinding(Label.TextColorProperty, "SecondaryColor");
            grid.Children.Add(lastSpeakerLabel);

            var markLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(markLabel, 4);
            markLabel.SetBinding(Label.TextProperty, "MarkLabel");
            markLabel.SetBinding(Label.TextColorProperty, "MarkColor");
            // Unlike the other labels, the mark's size follows the Fs11_5 resource rather than
            // RowFontSize, and it updates when that resource changes.
            markLabel.SetDynamicResource(Label.FontSizeProperty, "Fs11_5");
            grid.Children.Add(markLabel);

            return grid;
        }
    }
}
