namespace Congregation.App;

/// <summary>
/// The app-wide font size factor: saved in the preferences and applied to the <c>Fs*</c> size
/// resources (Sizes.xaml), which the pages use as dynamic resources.
/// </summary>
public static class FontScale
{
    private const string PrefKey = "appearance.fontScale";
    private static readonly Dictionary<string, double> BaseSizes = new();

    public static double Scale { get; private set; } = 1.0;

    public static IReadOnlyList<(string Label, double Value)> Presets { get; } = new[]
    {
        ("Normál", 1.0), ("Nagyobb", 1.15), ("Nagy", 1.3), ("Nagyon nagy", 1.5), ("Óriás", 2.0),
    };

    /// <summary>Reads the saved scale and applies it; called once when the app starts.</summary>
    public static void Initialize()
    {
        Scale = Preferences.Default.Get(PrefKey, 1.0);
        Apply();
    }

    public static void SetScale(double scale)
    {
        Scale = scale;
        Preferences.Default.Set(PrefKey, scale);
        Apply();
    }

    /// <summary>A base size scaled, for sizes set in code.</summary>
    public static double Get(double baseSize) => Math.Round(baseSize * Scale, 1);

    private static void Apply()
    {
        var resources = Application.Current?.Resources;
        if (resources is null) return;
        if (BaseSizes.Count == 0)
            foreach (var dictionary in resources.MergedDictionaries)
                foreach (var key in dictionary.Keys.Where(k => k.StartsWith("Fs")))
                    if (dictionary[key] is double size) BaseSizes[key] = size;
        foreach (var (key, size) in BaseSizes) resources[key] = Get(size);
    }
}
