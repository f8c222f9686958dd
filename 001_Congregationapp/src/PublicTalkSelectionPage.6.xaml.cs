using Congregation.Core;

namespace Congregation.App;

public partial class PublicTalkSelectionPage : ContentPage
{
    /// <summary>
    /// Builds one row per outline. Every visual value (background, size, weight, colours) comes
    /// from bindings on the item, so a selection change restyles the row without recreating it.
    /// </summary>
    private static DataTemplate CreateOutlineRowTemplate() => new(() =>
    {
        var row = new Grid
        {
            Padding = new Thickness(8, 4),
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            }
        };
        // The background is bound on the grid itself, so the highlight spans all five columns,
        // padding included.
        row.SetBinding(VisualElement.BackgroundColorProperty, static (OutlineSelItem i) => i.RowBackground);

        var number = new Label { VerticalOptions = LayoutOptions.Center };
        number.SetBinding(Label.TextProperty, static (OutlineSelItem i) => i.NumberLabel);
        // Number, title, last-given and speaker share RowFontSize, so the selected row grows as a
        // whole. The mark label keeps the default size and does not grow.
        number.SetBinding(Label.FontSizeProperty, static (OutlineSelItem i) => i.RowFontSize);
        number.SetBinding(Label.TextColorProperty, static (OutlineSelItem i) => i.PrimaryColor);

        var title = new Label { VerticalOptions = LayoutOptions.Center };
        title.SetBinding(Label.TextProperty, static (OutlineSelItem i) => i.Title);
        title.SetBinding(Label.FontSizeProperty, static (OutlineSelItem i) => i.RowFontSize);
        title.SetBinding(Label.FontAttributesProperty, static (OutlineSelItem i) => i.RowFont);
        title.SetBinding(Label.TextColorProperty, static (OutlineSelItem i) => i.TitleColor);

        var last = new Label { VerticalOptions = LayoutOptions.Center };
        last.SetBinding(Label.TextProperty, static (OutlineSelItem i) => i.LastLabel);
        last.SetBinding(Label.FontSizeProperty, static (OutlineSelItem i) => i.RowFontSize);
        last.SetBinding(Label.FontAttributesProperty, static (OutlineSelItem i) => i.RowFont);
        last.SetBinding(Label.TextColorProperty, static (OutlineSelItem i) => i.SecondaryColor);

        var lastSpeaker = new Label { VerticalOptions = LayoutOptions.Center };
        lastSpeaker.SetBinding(Label.TextProperty, static (OutlineSelItem i) => i.LastSpeakerLabel);
        lastSpeaker.SetBinding(Label.FontSizeProperty, static (OutlineSelItem i) => i.RowFontSize);
        lastSpeaker.SetBinding(Label.FontAttributesProperty, static (OutlineSelItem i) => i.RowFont);
        lastSpeaker.SetBinding(Label.TextColorProperty, static (OutlineSelItem i) => i.SecondaryColor);

        var mark = new Label { VerticalOptions = LayoutOptions.Center };
        mark.SetBinding(Label.TextProperty, static (OutlineSelItem i) => i.MarkLabel);
        mark.SetBinding(Label.TextColorProperty, static (OutlineSelItem i) => i.MarkColor);

        // Column order must match the ColumnDefinitions above: only column 1 is Star, so the title
        // absorbs spare width and gets squeezed first when the row is narrow.
        row.Add(number, 0, 0);
        row.Add(title, 1, 0);
        row.Add(last, 2, 0);
        row.Add(lastSpeaker, 3, 0);
        row.Add(mark, 4, 0);
        return row;
    });
}

internal static class SelStyle
{
    /// <summary>
    /// Sizes go through FontScale.Get rather than being fixed, so both the normal and the selected
    /// size follow its scaling. The selected row stays 14 against 12.5 before scaling.
    /// </summary>
    public static double NormalFont => FontScale.Get(12.5);
    public static double SelectedFont => FontScale.Get(14);

    public static readonly Color SelectedBg = Color.FromArgb("#0B5FD8");
    public static readonly Color SelectedText = Colors.White;
    public static readonly Color Primary = Color.FromArgb("#222222");
    public static readonly Color Secondary = Color.FromArgb("#666666");
    public static readonly Color Accent = Color.FromArgb("#2E5EA8");
}
