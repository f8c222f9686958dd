/*
 * Drives the app's public-talk pages through the text-command app harness and checks what lands in
 * the repository. Each test starts an onboarded app, seeds congregations, speakers, outlines or
 * meetings straight into the repository, then sends taps, answers and typed values and reads the
 * rendered screen. The app saves in the background, so repository reads go through Until and
 * screen checks go through Wait. Both give up after a bounded time and return what they last saw,
 * so the assert that follows reports the failure. Controls are addressed by the "#n" handles the
 * screen prints, often counted relative to a label's handle.
 */
using System.IO.Compression;
using System.Net;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Tests.App;

public class PublicTalkTests
{
    /// <summary>
    /// A Sunday 14 to 20 days ahead, so the schedule shows it as a future week. On a Wednesday
    /// (DayOfWeek 3) the offset is 14 + (7 - 3) % 7 = 18 days. On a Sunday the modulo gives 0, so
    /// the offset is exactly 14.
    /// </summary>
    static readonly DateOnly Sunday = DateOnly.FromDateTime(DateTime.Today).AddDays(14 + ((7 - (int)DateTime.Today.DayOfWeek) % 7));
    /// <summary>
    /// Renders a date the way the schedule rows are labelled and tapped, whatever the test
    /// machine's culture.
    /// </summary>
    static string Label(DateOnly d) => d.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Taken once per run, so every seeded entity carries the same timestamp.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Calls read every 100 ms until done holds, at most 101 times (about 10 s). The last value is
    /// returned even when done never held, so the caller's assert shows what was found.
    /// </summary>
    static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var value = await read();
            if (done(value) || i == 100) return value;
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Seeds one active congregation, one of its speakers and outline number 7. The speaker's
    /// CongregationId points to the congregation, and its talk list "7" matches the outline's
    /// Number.
    /// </summary>
    static async Task<(ExternalCongregation Cong, Speaker Speaker, PublicTalkOutline Outline)> SeedAsync(ICongregationRepository repo)
    {
        var cong = new ExternalCongregation { Id = Guid.NewGuid(), Name = "Északi", IsActive = true, UpdatedAt = Now, UpdatedBy = Guid.Empty };
        var speaker = new Speaker { Id = Guid.NewGuid(), Name = "Kovács Béla", CongregationId = cong.Id, TalkNumbers = "7", IsActive = true, UpdatedAt = Now, UpdatedBy = Guid.Empty };
        var outline = new PublicTalkOutline { Id = Guid.NewGuid(), Number = 7, Title = "Irgalmasság", IsActive = true, UpdatedAt = Now, UpdatedBy = Guid.Empty };
        await repo.SaveExternalCongregationAsync(cong);
        await repo.SaveSpeakerAsync(speaker);
        await repo.SavePublicTalkOutlineAsync(outline);
        return (cong, speaker, outline);
    }

    /// <summary>The panel button right after the label TEXT.</summary>
    static string After(CongregationApp app, string text) => "#" + (int.Parse(app.Ref(text)[1..]) + 1);

    /// <summary>The screen once it shows TEXT (or after 5 s).</summary>
    static string Wait(CongregationApp app, string text)
    {
        // Waits at most 50 times 100 ms, and returns the screen even if TEXT never appears.
        for (var i = 0; i < 50 && !app.Screen.Contains(text); i++) app.Send("wait 100");
        return app.Screen;
    }

    /// <summary>Taps the week's row and waits until its panel is loaded and enabled.</summary>
    static void Select(CongregationApp app, string date)
    {
        app.Send($"tap {date}");
        // Keeps waiting while any control is still rendered with the disabled marker, at most 50
        // times 100 ms.
        for (var i = 0; i < 50 && app.Screen.Contains("] (disabled)"); i++) app.Send("wait 100");
    }

    /// <summary>Opens ROUTE and waits until its loader shows TEXT.</summary>
    static void Go(CongregationApp app, string route, string text)
    {
        app.Send("go " + route);
        Wait(app, text);
    }

    /// <summary>
    /// Returns the first token of the last numbered screen line that contains TEXT. It is used
    /// where several rows carry the same button and the wanted one is listed last.
    /// </summary>
    static string LastRef(CongregationApp app, string text) =>
        app.Screen.Split('\n').Last(l => l.TrimStart().StartsWith('#') && l.Contains(text)).Trim().Split(' ')[0];

    [Fact]
    public async Task A38_CongregationWithSpeakersIsNotDeletedAndADeletedSpeakersNameStaysOnItsMeeting()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var (cong, speaker, _) = await SeedAsync(repo);
        // A meeting that uses the speaker, so deleting the speaker has a meeting to detach.
        await repo.SavePublicTalkMeetingAsync(new PublicTalkMeeting { Date = Sunday, SpeakerId = speaker.Id, UpdatedAt = Now, UpdatedBy = Guid.Empty });

        Go(app, "CongregationsAndSpeakers", "Északi");
        app.Send("tap Északi");
        app.Send("answer Törlés");
        // The delete is refused while a speaker belongs to the congregation, and the congregation
        // stays stored.
        app.Send("tap −");
        Assert.Contains("Nem törölhető: egy vagy több előadó ehhez a gyülekezethez tartozik", Wait(app, "Nem törölhető"));
        app.Send("answer OK");
        Assert.Contains(await repo.GetAllExternalCongregationsAsync(), c => c.Id == cong.Id);

        app.Send("tap Kovács Béla");
        app.Send("answer Törlés");
        // The speaker's own delete button is the last "[−]" on the screen.
        app.Send($"tap {LastRef(app, "[−]")}");
        Assert.Contains("1 nyilvános előadás beosztásban szerepel", Wait(app, "beosztásban szerepel"));
        // Deleting the speaker clears the meeting's SpeakerId and keeps the name in
        // SpeakerNameOverride; Until waits for the background save.
        var meeting = await Until(() => repo.FindPublicTalkMeetingAsync(Sunday), m => m?.SpeakerId is null);
        Assert.Null(meeting!.SpeakerId);
        Assert.Equal("Kovács Béla", meeting.SpeakerNameOverride);
        Assert.Empty(await repo.GetAllSpeakersAsync());
    }

    [Fact]
    public async Task A36_ASundaysSpeakerTalkAndRolesAreSavedAndEmptyingTheWeekDeletesIt()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var (_, speaker, outline) = await SeedAsync(repo);
        // The onboarded person is the only person. It is read through Until because the onboarding
        // save may still be running.
        var anna = Assert.Single(await Until(() => repo.GetAllPeopleAsync(), l => l.Count == 1));

        Go(app, "PublicTalkSchedule", Label(Sunday));
        Select(app, Label(Sunday));
        app.Send("tap — Előadó és előadás kiválasztása —");
        app.Send("tap Kovács Béla");
        app.Send("tap Irgalmasság");
        app.Send("tap OK");
        app.Send("answer Anna");
        // The answer is sent before the tap that opens the chairman choice. The ChairmanId assert
        // checks that it lands on the onboarded person.
        app.Send($"tap {After(app, "Elnöklő")}");
        app.Send($"type {After(app, "Ének")} 12");
        // Waits for the last two edits to be stored before comparing all three ids.
        var saved = await Until(() => repo.FindPublicTalkMeetingAsync(Sunday), m => m?.SongNumber == 12 && m.ChairmanId != null);
        Assert.Equal((speaker.Id, outline.Id, anna.Id), (saved!.SpeakerId, saved.OutlineId, saved.ChairmanId));

        // Clearing the speaker, the chairman ("—") and the song leaves the week empty. That
        // deletes its row, so Find returns null.
        app.Send("tap Kovács Béla");
        app.Send("tap Kiválasztás törlése");
        app.Send("answer —");
        app.Send($"tap {After(app, "Elnöklő")}");
        app.Send($"type {After(app, "Ének")} ");
        Assert.Null(await Until(() => repo.FindPublicTalkMeetingAsync(Sunday), m => m is null));
    }

    [Fact]
    public async Task A36_A61_AReaderGivingATalkElsewhereThatWeekendIsFlagged()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var (cong, _, _) = await SeedAsync(repo);
        var anna = Assert.Single(await Until(() => repo.GetAllPeopleAsync(), l => l.Count == 1));
        // An engagement for the onboarded person on the Saturday before Sunday, so that weekend is
        // the one flagged.
        await repo.SaveSpeakerAwayEngagementAsync(new SpeakerAwayEngagement
        {
            Id = Guid.NewGuid(), PersonId = anna.Id, WeekendDate = Sunday.AddDays(-1), ExternalCongregationId = cong.Id, TalkNumber = 7, UpdatedAt = Now, UpdatedBy = Guid.Empty,
        });

        Go(app, "PublicTalkSchedule", Label(Sunday));
        // The following week has no engagement, so the reader choices list the person without a
        // warning.
        Select(app, Label(Sunday.AddDays(7)));
        Assert.Contains("choices: — | Anna | Mégse", app.Send($"tap {After(app, "Olvasó")}"));
        app.Send("answer Mégse");
        Select(app, Label(Sunday));
        // For the flagged weekend the choice names the other congregation and the talk number.
        // Picking it raises a warning, which the "Mégse" answer cancels.
        Assert.Contains("Anna  ⚠ máshol: Északi, 7. előadás", app.Send($"tap {After(app, "Olvasó")}"));
        Assert.Contains("máshol tart előadást (Északi, 7. előadás)", app.Send("answer Anna  ⚠ máshol: Északi, 7. előadás"));
        app.Send("answer Mégse");
        // Gives any background save time to run, so the null proves the cancelled choice was never
        // stored.
        app.Send("wait 700");
        Assert.Null(await repo.FindPublicTalkMeetingAsync(Sunday));
    }

    [Fact]
    public async Task A61_AnEngagementElsewhereIsAddedEditedAndDeleted()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        await SeedAsync(repo);

        // The count starts at zero because the seed adds no engagements.
        Go(app, "SpeakerAway", "0 előadás máshol");
        app.Send("tap +");
        app.Send($"pick {After(app, "Előadó")} Anna");
        app.Send($"date {After(app, "Hétvége")} {Sunday:yyyy-MM-dd}");
        app.Send($"pick {After(app, "Gyülekezet")} Északi");
        app.Send($"type {After(app, "Előadás száma")} 7");
        app.Send("tap Mentés");
        var added = Assert.Single(await Until(() => repo.GetAllSpeakerAwayEngagementsAsync(), l => l.Count == 1));
        Assert.Equal((Sunday, 7), (added.WeekendDate, added.TalkNumber));

        app.Send("tap Anna → Északi");
        app.Send($"type {After(app, "Előadás száma")} 8");
        app.Send("tap Mentés");
        // The edit changes the talk number in place: the single engagement keeps its Id.
        var edited = await Until(() => repo.GetAllSpeakerAwayEngagementsAsync(), l => l.Single().TalkNumber == 8);
        Assert.Equal(added.Id, Assert.Single(edited).Id);

        app.Send("tap Anna → Északi");
        app.Send("answer Törlés");
        app.Send("tap −");
        Assert.Empty(await Until(() => repo.GetAllSpeakerAwayEngagementsAsync(), l => l.Count == 0));
    }

    [Fact]
    public async Task A37_PasteImportCountsNewUpdatedAndSkippedLinesAndAJwpubFileImports()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        await SeedAsync(repo);

        // The seed stored one outline, hence the "1 előadás" count.
        Go(app, "PublicTalkOutlines", "1 előadás");
        app.Send("tap Tömeges importálás");
        // The pasted text has three lines. "7 - …" updates outline 7, "8. …" adds number 8, and
        // the line with no leading number is counted as skipped.
        app.Send($"type {app.Ref("Editor")} 7 - Irgalmasság ma\\n8. Új cím\\nnem sor");
        app.Send("tap Importálás");
        Assert.Contains("Kész: 1 új, 1 frissítve, 1 hibás sor kihagyva.", Wait(app, "Kész:"));
        Assert.Equal("Irgalmasság ma", (await repo.GetAllPublicTalkOutlinesAsync()).Single(o => o.Number == 7).Title);

        // The package holds "9. Kilences" (new), "8 Nyolcas" (replaces the pasted title of 8) and
        // a title with no number (skipped).
        app.Send("file " + Jwpub(app.Dir, "9. Kilences", "8 Nyolcas", "Tartalom"));
        app.Send("tap JWPUB importálás");
        Assert.Contains("Kész: 1 új, 1 frissítve, 1 kihagyva.", Wait(app, "Kész: 1 új, 1 f"));
        var outlines = await repo.GetAllPublicTalkOutlinesAsync();
        // Sorted by number, title 7 comes from the paste and titles 8 and 9 come from the package.
        Assert.Equal(["Irgalmasság ma", "Nyolcas", "Kilences"], outlines.OrderBy(o => o.Number).Select(o => o.Title));
    }

    /// <summary>A JWPUB as the reader takes it: a zip whose "contents" zip holds a database with a Document table.</summary>
    static string Jwpub(string dir, params string[] titles)
    {
        var work = Directory.CreateDirectory(Path.Combine(dir, "jw")).FullName;
        // Initialises the SQLite native provider before the first connection opens.
        SQLitePCL.Batteries_V2.Init();
        // Pooling is off, so disposing the connection closes the database file before it is
        // zipped.
        using (var db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(work, "S-34.db")};Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "CREATE TABLE Document (DocumentId INTEGER, Title TEXT)";
            cmd.ExecuteNonQuery();
            for (var i = 0; i < titles.Length; i++)
            {
                // Each title is bound as its own named parameter ($t0, $t1, …), with its index as
                // DocumentId.
                cmd.CommandText = $"INSERT INTO Document VALUES ({i}, $t{i})";
                cmd.Parameters.AddWithValue($"$t{i}", titles[i]);
                cmd.ExecuteNonQuery();
            }
        }
        var contents = Path.Combine(dir, "contents");
        // The inner archive holds only the work folder's database.
        ZipFile.CreateFromDirectory(work, contents);
        var file = Path.Combine(dir, "S-34_H.jwpub");
        // The outer archive gets the inner archive as its "contents" entry plus an empty JSON
        // manifest. The manifest writer is disposed before the archive at the end of the block, so
        // both entries are complete when the path is returned.
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(contents, "contents");
            using var manifest = new StreamWriter(zip.CreateEntry("manifest.json").Open());
            manifest.Write("{}");
        }
        return file;
    }

    [Fact]
    public async Task TheOutlineFeedFromALocalServerUpsertsOutlinesAtLaunch()
    {
        // A random high port for the local listener; if another process holds the port, Start
        // throws.
        var port = Random.Shared.Next(20000, 60000);
        using var feed = new HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        feed.Start();
        // Serves the same JSON array for every request until the listener is disposed. The array
        // holds one item with number/title, one with a string num and a name, and one with
        // neither.
        _ = Task.Run(async () =>
        {
            while (feed.IsListening)
            {
                var context = await feed.GetContextAsync();
                await context.Response.OutputStream.WriteAsync("""[{"number":7,"title":"Irgalmasság ma"},{"num":"8","name":"Nyolcas"},{"x":1}]"""u8.ToArray());
                context.Response.Close();
            }
        });

        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var (_, _, outline) = await SeedAsync(repo);
        // The feed address is read at launch, so it is set in preferences before Restart.
        Microsoft.Maui.Storage.Preferences.Default.Set("outline.source.url", $"http://127.0.0.1:{port}/s34.json");
        app.Restart();

        // Waits until outline 7's seeded title is replaced and number 8 is added; the third item
        // adds nothing.
        var outlines = await Until(() => repo.GetAllPublicTalkOutlinesAsync(), l => l.Count == 2 && l.All(o => o.Title != "Irgalmasság"));
        Assert.Equal([(7, "Irgalmasság ma"), (8, "Nyolcas")], outlines.OrderBy(o => o.Number).Select(o => (o.Number, o.Title)));
        // The upsert updates outline 7 in place instead of adding a second row.
        Assert.Equal(outline.Id, outlines.Single(o => o.Number == 7).Id);
    }

    [Fact]
    public async Task A38_LocalSpeakersAreMirroredFromTheLocalSpeakerDutyWhenThePageOpens()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var bela = Congregation.Tests.FieldService.FieldServiceApp.Person("Béla");
        bela.Privilege = CongregationPrivilege.Elder;
        await repo.SavePersonAsync(bela);
        // The duty type is made at the administrator's start, and ticked in the person editor.
        app.Restart();
        app.Send("wait 3000");
        app.Send("go MainPage");
        app.Send("tap Béla");
        app.Send("tap Gyülekezeti");
        // Here the toggle sits right before its label, so its handle is one less than the label's.
        app.Send($"toggle #{int.Parse(app.Ref("Helyi nyilvános előadó")[1..]) - 1}");
        app.Send("wait 1500");

        Go(app, "CongregationsAndSpeakers", "1 gyülekezet");
        // Opening the page mirrors the person into a speaker with the same Id and the display
        // name.
        var mirrored = Assert.Single(await repo.GetAllSpeakersAsync());
        Assert.Equal((bela.Id, bela.DisplayName), (mirrored.Id, mirrored.Name));
        app.Send($"tap {app.Ref("row:")}");
        Assert.Contains($"row: {bela.DisplayName}", Wait(app, "1 előadó"));
    }

    [Fact]
    public async Task A36_ApprovingAHostRequestMakesTheRequesterTheHostAndRejectingKeepsTheMessage()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var anna = Assert.Single(await Until(() => repo.GetAllPeopleAsync(), l => l.Count == 1));
        foreach (var date in new[] { Sunday, Sunday.AddDays(7) })
            await repo.SavePublicTalkMeetingAsync(new PublicTalkMeeting { Date = date, HostRequestId = anna.Id, HostRequestStatus = MealHostRequestStatus.Pending, UpdatedAt = Now, UpdatedBy = Guid.Empty });

        Go(app, "PublicTalkSchedule", "Vendéglátó-kérelmek (2)");
        app.Send("tap Jóváhagyás");
        // Approving the first request moves the requester into HostId, clears the request and
        // resets the status, and the count drops to one.
        Wait(app, "Vendéglátó-kérelmek (1)");
        var approved = await repo.FindPublicTalkMeetingAsync(Sunday);
        Assert.Equal((anna.Id, null, MealHostRequestStatus.None), (approved!.HostId, approved.HostRequestId, approved.HostRequestStatus));

        app.Send("tap Elutasítás");
        // Rejecting asks for a note. The meeting keeps the note and the Rejected status but gets
        // no host.
        app.Send("answer Most nem fér bele");
        var rejected = await Until(() => repo.FindPublicTalkMeetingAsync(Sunday.AddDays(7)), m => m?.HostRequestStatus == MealHostRequestStatus.Rejected);
        // With no request pending, the header section disappears.
        for (var i = 0; i < 50 && app.Screen.Contains("Vendéglátó-kérelmek"); i++) app.Send("wait 100");
        Assert.DoesNotContain("Vendéglátó-kérelmek", app.Screen);
        Assert.Equal((MealHostRequestStatus.Rejected, "Most nem fér bele", null), (rejected!.HostRequestStatus, rejected.HostResponseNote, rejected.HostId));
    }
}
