/*
 * Tests how meeting workbooks get from a web source into storage. RtfText turns RTF into plain
 * text, and MeetingWorkbookParser splits that text into weeks and parts.
 * MeetingWorkbookWebImporter fetches an index, downloads the RTF file it names, parses it and
 * saves meetings in a SQLite repository. The end-to-end test serves both files from an
 * HttpListener on a loopback port. It checks import counts, which weeks are stored or skipped,
 * that re-importing keeps assignees, and that an outage reports failure.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.MeetingWorkbook;
using Congregation.Core.Storage;

namespace Congregation.Tests.Core;

public class WorkbookImportTests
{
    [Fact]
    public void Rtf_decodes_cp1250_bytes_unicode_escapes_and_skips_destination_groups()
    {
        const string rtf = @"{\rtf1\ansi\ansicpg1250\uc1{\fonttbl{\f0 Arial;}}{\colortbl;\red0\green0\blue0;}{\*\generator W;}{\info{\title X}}"
            + @"\pard Kincsek Isten Szav\'e1b\'f3l\par{\field{\*\fldinst HYPERLINK ""x""}{\fldrslt link}}Sz\u337?r\'f5 \'8a\tab v\'e9ge\line "
            + @"\{b\}\\ \~x{\uc2\u369\'3f\'3fA}\u337?\par}";
        const string expected = "Kincsek Isten Szavából\nSzőrő Š\tvége\n{b}\\ \u00A0xűAő\n";
        Assert.Equal(expected, RtfText.ToPlainText(rtf));
        // Another thread starts from the same \uc default.
        string? other = null;
        // Repeats the parse on a fresh thread and expects the same output.
        var t = new Thread(() => other = RtfText.ToPlainText(rtf));
        t.Start();
        t.Join();
        Assert.Equal(expected, other);
    }

    /// <summary>
    /// Week headers are a date label, a bar and a Bible reading. The first header spans two lines
    /// across the year end. A Songs line lists day and song numbers. Numbered lines are minutes, a
    /// section tag and a title. The comment and middle-song lines carry a number too.
    /// </summary>
    const string Workbook = """
        Munkafüzet
        DECEMBER 29–
        JANUARY 4 | ÉZSAIÁS 1
        Songs,Hétfő,1,2,3
        1,10-treasure-Régi hét
        JANUARY 5-11 | ÉZSAIÁS 2-3
        Songs,Hétfő,*2,45,130
        Opening comments,1
        1,10-treasure-„Bízz Jehovában”
        2,10-treasure Szellemi drágakövek
        3,4-treasure-Bibliaolvasás
        4,3-m-Beszélgetés kezdeményezése
        5,4-ministry-Újralátogatás
        Middle song,5
        6,15-living-Helyi szükségletek
        7,30-l-Gyülekezeti bibliatanulmányozás
        End comments,3
        JAN 12-18 | ÉZSAIÁS 4
        Songs,Hétfő,3,4,5
        1,10-treasure-Harmadik hét
        """;

    [Fact]
    public void Parser_joins_a_label_split_over_the_year_end()
    {
        // Parse is given the issue's year and month, so the December label in this January issue
        // falls in the previous year.
        var weeks = MeetingWorkbookParser.Parse(Workbook, 2026, 1);
        Assert.Equal([new DateOnly(2025, 12, 29), new DateOnly(2026, 1, 5), new DateOnly(2026, 1, 12)], weeks.Select(w => w.StartDate!.Value));
        // The two header lines are joined with a space into one label, the end date comes from the
        // second half, and the closing song is the third number on the Songs line.
        Assert.Equal((new DateOnly(2026, 1, 4), "DECEMBER 29– JANUARY 4", "ÉZSAIÁS 1", 1, 3), (weeks[0].EndDate, weeks[0].WeekLabel, weeks[0].BibleReading, weeks[0].OpeningSong, weeks[0].ClosingSong));
        // The line "1,10-treasure-Régi hét" becomes part 1 in Treasures with 10 minutes.
        Assert.Equal(new WorkbookPart(1, MeetingSection.Treasures, "Régi hét", 10), Assert.Single(weeks[0].Parts));
    }

    static string ToRtf(string text)
    {
        var sb = new StringBuilder(@"{\rtf1\ansi\uc1{\fonttbl{\f0 Arial;}}\pard ");
        foreach (var ch in text.Replace("\r", ""))
            sb.Append(ch == '\n' ? "\\par\n" : ch < 128 ? ch.ToString() : $"\\u{(int)ch}?");
        return sb.Append("\\par}").ToString();
    }

    [Fact]
    public async Task Workbook_from_a_local_server_becomes_meetings_and_a_reimport_keeps_assignees()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        // Borrows a free port from the OS and releases it so HttpListener can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var root = $"http://127.0.0.1:{port}/";
        // The index names the RTF by an absolute URL built from root. The server answers 404 for
        // any other path.
        var files = new Dictionary<string, byte[]>
        {
            ["/pm/202601"] = Encoding.UTF8.GetBytes("""{"files":{"H":{"RTF":[{"title":"Munkafüzet","file":{"url":"ROOTf/mwb_H_202601.rtf"}}]}}}""".Replace("ROOT", root)),
            ["/f/mwb_H_202601.rtf"] = Encoding.ASCII.GetBytes(ToRtf(Workbook)),
        };
        using var http = new HttpListener();
        http.Prefixes.Add(root);
        http.Start();
        // Serves requests in the background. GetContextAsync throws once the listener stops, which
        // ends the loop.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); } catch { return; }
                if (files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body)) await ctx.Response.OutputStream.WriteAsync(body);
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
        var repo = new SqliteCongregationRepository(Path.Combine(dir, "c.db"), new byte[32]);
        try
        {
            await repo.InitializeAsync();
            var prefs = new AppPreferences(Path.Combine(dir, "prefs.json"));
            // Because only /pm/202601 is served, the import can only succeed if the importer adds
            // the issue's year and month to this base.
            prefs.Set(MeetingWorkbookWebImporter.BaseUrlKey, root + "pm/");
            var importer = new MeetingWorkbookWebImporter(prefs);
            var today = new DateOnly(2026, 1, 7);
            // With no earlier run recorded, auto import is due.
            Assert.True(importer.IsAutoImportDue(DateTimeOffset.UtcNow));

            var first = await importer.AutoImportIfDueAsync(repo, today);
            // Two weeks with 11 parts: the week before today's week is not saved, the current week
            // gives 10 parts and the next week gives 1.
            Assert.Equal((true, 2, 11), (first!.Ok, first.Weeks, first.Parts));
            Assert.Null(await repo.FindLifeAndMinistryMeetingAsync(new DateOnly(2025, 12, 29)));
            var week = (await repo.FindLifeAndMinistryMeetingAsync(new DateOnly(2026, 1, 5)))!;
            Assert.Equal(("JANUARY 5-11", "ÉZSAIÁS 2-3", 2, 45, 130), (week.WeekLabel, week.BibleReading, week.OpeningSong, week.MiddleSong, week.ClosingSong));
            // Song and comment lines are stored as parts too, ordered by Ordinal among the
            // numbered parts.
            Assert.Equal(["Opening comments", "„Bízz Jehovában”", "Szellemi drágakövek", "Bibliaolvasás", "Beszélgetés kezdeményezése",
                "Újralátogatás", "Middle song", "Helyi szükségletek", "Gyülekezeti bibliatanulmányozás", "End comments"],
                week.Parts.OrderBy(p => p.Ordinal).Select(p => p.Title));
            var ministry = week.Parts.Single(p => p.Number == 4);
            Assert.Equal((MeetingSection.Ministry, 3), (ministry.Section, ministry.Minutes));
            Assert.Equal(MeetingSection.Closing, week.Parts.Single(p => p.Title == "End comments").Section);
            // A successful auto import is recorded: it is no longer due, its message becomes the
            // summary, and another call returns null.
            Assert.False(importer.IsAutoImportDue(DateTimeOffset.UtcNow));
            Assert.Equal(first.Message, importer.LastAutoImportSummary);
            Assert.Null(await importer.AutoImportIfDueAsync(repo, today));

            // Assign a part; give the next week an assigned part the workbook lacks (guarded week).
            var someone = Guid.NewGuid();
            await repo.SavePersonAsync(new Person { Id = someone, DisplayName = "Kis Anna", FullName = "Kis Anna", Gender = Gender.Female, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
            ministry.AssigneeId = someone;
            await repo.SaveLifeAndMinistryMeetingAsync(week);
            var next = (await repo.FindLifeAndMinistryMeetingAsync(new DateOnly(2026, 1, 12)))!;
            // A part that has an assignee but is missing from the workbook marks the next week as
            // guarded, so re-import must leave that week alone.
            next.Parts.Add(new LifeAndMinistryPart { Id = Guid.NewGuid(), WeekStart = next.WeekStart, Number = 9, Section = MeetingSection.ChristianLiving, Title = "Saját", AssigneeId = someone });
            await repo.SaveLifeAndMinistryMeetingAsync(next);

            // ImportAllAvailableAsync ignores the due check. It re-imports the current week's 10
            // parts and reports the guarded week by its label.
            var second = await importer.ImportAllAvailableAsync(repo, today);
            Assert.Equal((true, 1, 10), (second.Ok, second.Weeks, second.Parts));
            Assert.Equal(["JAN 12-18"], second.SkippedWeeks);
            week = (await repo.FindLifeAndMinistryMeetingAsync(new DateOnly(2026, 1, 5)))!;
            Assert.Equal(10, week.Parts.Count);
            // Parts are matched by number, so the stored part keeps its Id and assignee instead of
            // being replaced.
            Assert.Equal((ministry.Id, someone), (week.Parts.Single(p => p.Number == 4).Id, week.Parts.Single(p => p.Number == 4).AssigneeId));
            // The guarded week still has its own two parts: the imported one and the added one.
            Assert.Equal(2, (await repo.FindLifeAndMinistryMeetingAsync(new DateOnly(2026, 1, 12)))!.Parts.Count);

            http.Stop();
            // With the server stopped, the import returns Ok false instead of throwing.
            var failed = await importer.ImportAllAvailableAsync(repo, today);
            Assert.False(failed.Ok);
        }
        finally
        {
            await repo.DisposeAsync();
            // Clearing pooled SQLite connections releases the database file so the directory can
            // be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}
