/*
 * Builds, in code, the view for one speaker row: a four-column grid whose background comes from a
 * binding, as do each label's text, font size, font attributes and colour, so the row's look
 * follows its data item.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
namespace Congregation.App;
public partial class PublicTalkSelectionPage : ContentPage
{
    private sealed partial class SpeakerRowTemplate
    {
        /// <summary>
        /// Returns a new Grid on each call, so each row gets its own views; the caller receives it
        /// typed only as object.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Three fixed widths plus one star column that takes what is left; at 600 wide, with 8
            // padding each side and three 4-unit gaps, the last column gets 600−16−12−495 = 77.
            Grid row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                (
                    new ColumnDefinition(new GridLength(210d)),
                    new ColumnDefinition(new GridLength(150d)),
                    new ColumnDefinition(new GridLength(135d)),
                    new ColumnDefinition(GridLength.Star)
                ),
                Padding = new Thickness(8d, 5d),
                ColumnSpacing = 4d,
                MinimumHeightRequest = 34d
            };
            row.SetBinding(VisualElement.BackgroundColorProperty, "RowBackground");

            // Local helper that gives all four cells the same centred, no-wrap layout and shared
            // font bindings; only the column, the text path and the colour path differ.
            Label CreateCell(int column, string textPath, string colorPath)
            {
                Label cell = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    LineBreakMode = LineBreakMode.NoWrap
                };
                Grid.SetColumn(cell, column);
                // These string paths are resolved against the row's binding context once it is
                // set.
                cell.SetBinding(Label.TextProperty, textPath);
                cell.SetBinding(Label.FontSizeProperty, "RowFontSize");
                cell.SetBinding(Label.FontAttributesProperty, "RowFont");
                cell.SetBinding(Label.TextColorProperty, colorPath);
                return cell;
            }

            // Cell order must match the widths above: the name gets the widest fixed column and
            // the repertoire text gets the star column.
            row.Children.Add(CreateCell(0, "Name", "PrimaryColor"));
            row.Children.Add(CreateCell(1, "CongregationName", "SecondaryColor"));
            row.Children.Add(CreateCell(2, "LastLabel", "SecondaryColor"));
            row.Children.Add(CreateCell(3, "RepertoireLabel", "AccentColor"));
            return row;
        }
    }
}
