/*
 * Supplies shared font sizes and colors for normal versus selected items; sizes go through
 * FontScale.Get, while colors are fixed once at startup.
 */
using Congregation.Core;

namespace Congregation.App;

internal static class SelStyle
{
    /// <summary>
    /// Each read calls FontScale.Get again, so sizes are not cached like the readonly colors.
    /// </summary>
    public static double NormalFont => FontScale.Get(12.5);
    public static double SelectedFont => FontScale.Get(14);

    public static readonly Color SelectedBg = Color.FromArgb("#0B5FD8");
    public static readonly Color SelectedText = Colors.White;
    public static readonly Color Primary = Color.FromArgb("#222222");
    public static readonly Color Secondary = Color.FromArgb("#666666");
    public static readonly Color Accent = Color.FromArgb("#2E5EA8");
}
