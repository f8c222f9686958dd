namespace Congregation.FieldService.Pages;

/// <summary>The colours the code-built pages look up by resource key.</summary>
internal static class PageColors
{
    private static readonly Dictionary<string, Color> Palette = new()
    {
        ["BackgroundColor"] = Colors.White,
        ["BackgroundAltColor"] = Color.FromArgb("#F4F5F8"),
        ["TextColor"] = Color.FromArgb("#1C1C1E"),
        ["TextSubColor"] = Color.FromArgb("#6B6B73"),
        ["CardColor"] = Color.FromArgb("#E6E8EE"),
        ["PrimaryColor"] = Color.FromArgb("#3B6FB6"),
    };

    /// <summary>An app resource colour of that key, or the built-in light palette's.</summary>
    public static Color ColorOf(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color color ? color : Palette[key];
}
