/*
 * Checks three outline sources: pasted text lines, a feed that is either JSON or plain lines, and
 * a packaged publication holding a SQLite database inside a nested zip. Each source gives numbered
 * outlines plus the lines it could not read.
 */
using System.IO.Compression;
using Congregation.Core.PublicTalks;
using Microsoft.Data.Sqlite;

namespace Congregation.Tests.Core;

public class OutlineImportTests
{
    [Fact]
    public void Pasted_lines_feed_and_jwpub_give_outlines_and_count_invalid_lines()
    {
        // The number and title may be split by a hyphen, tab, dot or en dash. The blank line is
        // skipped without being counted. The line with no number, the zero, the number with no
        // title and the number run into the title are the four invalid lines.
        var pasted = OutlineImportParser.Parse("164 - Bízz Jehovában\n\n165\tMit jelent?\n166. Harmadik\n167 – Negyedik\nnincs szám\n0. Nulla\n12 -\n13Cím");
        Assert.Equal([new(164, "Bízz Jehovában"), new(165, "Mit jelent?"), new(166, "Harmadik"), new(167, "Negyedik")], pasted.Outlines);
        Assert.Equal(4, pasted.InvalidLines.Count);

        // The number and title may come from num/title or id/name, and a bare string is parsed
        // like a pasted line. The entry with a number but no title is the one invalid item. Text
        // that is not JSON is read line by line.
        var feed = OutlineFeedParser.ParseFeed("""{"outlines":[{"num":"1","title":"Első"},{"id":2,"name":"Második"},{"number":3},"4. Negyedik"]}""");
        Assert.Equal([new(1, "Első"), new(2, "Második"), new(4, "Negyedik")], feed.Outlines);
        Assert.Single(feed.InvalidLines);
        Assert.Equal([new ParsedOutline(5, "Öt")], OutlineFeedParser.ParseFeed("5. Öt\n").Outlines);

        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        try
        {
            var db = Path.Combine(dir, "s-34.db");
            // With pooling off, the connection lets go of the file before it is zipped and
            // deleted.
            using (var conn = new SqliteConnection($"Data Source={db};Pooling=False"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "CREATE TABLE Document(DocumentId INTEGER, Title TEXT);"
                    + "INSERT INTO Document VALUES (1,'Tartalom'),(2,'1. Mennyire ismered Istent?'),(3,'2 Túléled az utolsó napokat?');";
                cmd.ExecuteNonQuery();
            }
            var inner = Path.Combine(dir, "contents");
            // The database goes into an inner archive named contents, which is then stored in the
            // outer file beside a manifest.
            using (var zip = ZipFile.Open(inner, ZipArchiveMode.Create)) zip.CreateEntryFromFile(db, "s-34.db");
            var jwpub = Path.Combine(dir, "S-34.jwpub");
            using (var zip = ZipFile.Open(jwpub, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(inner, "contents");
                using var w = new StreamWriter(zip.CreateEntry("manifest.json").Open());
                w.Write("""{"name":"S-34.jwpub"}""");
            }
            var read = JwpubOutlineReader.ReadFromFile(jwpub);
            // Titles with or without a dot after the number are read, and the unnumbered row comes
            // back as an invalid line.
            Assert.Equal([new(1, "Mennyire ismered Istent?"), new(2, "Túléled az utolsó napokat?")], read.Outlines);
            Assert.Equal(["Tartalom"], read.InvalidLines);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
