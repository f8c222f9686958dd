/*
 * Holds the app's text keys and a Hungarian lookup table. GetText returns the text for a key, or
 * the key itself when the table has no entry, so a missing text shows as its key instead of
 * failing.
 */
namespace Congregation.FieldService;

/// <summary>Keys of the app's texts.</summary>
public static class LocalizationKeys
{
    public const string UpdateAvailableTitle = "update.available.title";
    public const string UpdateAvailableMessage = "update.available.message";
    public const string UpdateDownload = "update.download";
    public const string UpdateSkip = "update.skip";
}

/// <summary>The app's texts (Hungarian); an unknown key comes back as itself.</summary>
public static class Localization
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        [LocalizationKeys.UpdateAvailableTitle] = "Új verzió elérhető",
        [LocalizationKeys.UpdateAvailableMessage] = "Elérhető a(z) {0} verzió (jelenlegi: {1}).",
        [LocalizationKeys.UpdateDownload] = "Letöltés",
        [LocalizationKeys.UpdateSkip] = "Később",
    };

    public static string GetText(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
