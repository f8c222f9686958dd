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
    /// The .jwpub is a zip whose "contents" entry is another zip holding the publication's SQLite
    /// database; each document title that reads "N. Title" is an outline, other titles count as
    /// invalid lines.
    /// </summary>
    public static OutlineImportResult ReadFromFile(string path)
    {
        var dir = Path.Combine(Path.GetTempPath(), "jwpub-" + Guid.NewGuid().ToString("N"));
        try
        {
            ZipFile.ExtractToDirectory(path, dir);
            var contents = Path.Combine(dir, "contents");
            if (File.Exists(contents)) ZipFile.ExtractToDirectory(contents, Path.Combine(dir, "contents.d"));
            var outlines = new List<ParsedOutline>();
            var invalid = new List<string>();
            foreach (var db in Directory.EnumerateFiles(dir, "*.db", SearchOption.AllDirectories))
            {
                foreach (var title in ReadTitles(db))
                {
                    var m = TitlePattern.Match(title.Trim());
                    if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > 0)
                        outlines.Add(new ParsedOutline(n, m.Groups[2].Value.Trim()));
                    else
                        invalid.Add(title);
                }
            }
            return new OutlineImportResult(outlines, invalid);
        }
        finally
        {
            TryDeleteDirectory(dir);
        }
    }

    private static List<string> ReadTitles(string dbPath)
    {
        SQLitePCL.Batteries_V2.Init();
        var titles = new List<string>();
        // Pooling off, so the file is closed when the connection is and the folder can be deleted.
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Title FROM Document ORDER BY DocumentId";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            if (!reader.IsDBNull(0)) titles.Add(reader.GetString(0));
        return titles;
    }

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
