using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Congregation.Core.PublicTalks;

/// <summary>Reads talk titles and numbers from a JW .jwpub file.</summary>
public static class JwpubOutlineReader
{
    /// <summary>
    /// Captures a leading number and the rest as title; the dot after the number is optional, so
    /// "12. Title" and "12 Title" both match.
    /// </summary>
    private static readonly Regex TitlePattern = new(@"^(\d+)\.?\s+(.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Best-effort cleanup: any failure is swallowed so removing the folder never masks the import
    /// result.
    /// </summary>
    private static void TryDeleteDirectory(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch { }
    }
}
