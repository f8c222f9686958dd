/*
 * UI tests for the midweek programme editor, its publish and confirmation handling, importing a
 * workbook over HTTP, the weekly overview and its print, circuit overseer weeks and local-needs
 * topics. Helpers seed a person and a two-part meeting in the current week, and switch the
 * profile's confirmation setting. Editor controls are found by the label line just before them.
 * Assertions read the repository after the UI has saved, usually once the page has been left.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.MeetingWorkbook;
using Congregation.Core.Scheduling;
using Congregation.Core.Storage;

namespace Congregation.Tests.App;

public class MeetingScheduleTests
{
    /// <summary>
    /// Monday of the current local week; the seeded meeting and all lookups use this key.
    /// </summary>
    static readonly DateOnly Monday = WeekPublishState.MondayOf(DateOnly.FromDateTime(DateTime.Today));

    static async Task<Person> AddPersonAsync(ICongregationRepository repo, string name)
    {
        // The name is split on spaces into last and first names. A name without a space throws,
        // because index 1 does not exist.
        var p = new Person { Id = Guid.NewGuid(), DisplayName = name, FullName = name, LastName = name.Split(' ')[0], FirstName = name.Split(' ')[1], Gender = Gender.Male, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty };
        await repo.SavePersonAsync(p);
        return p;
    }

    static async Task<LifeAndMinistryMeeting> AddMeetingAsync(ICongregationRepository repo)
    {
        // One meeting in this week: a numbered Treasures part and a local-needs part with an empty
        // title, which the topic picker in A35 fills.
        var m = new LifeAndMinistryMeeting { WeekStart = Monday, WeekLabel = "Próbahét", UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty };
        m.Parts.Add(new LifeAndMinistryPart { Id = Guid.NewGuid(), WeekStart = Monday, Ordinal = 1, Number = 1, Section = MeetingSection.Treasures, Title = "Kincsek", Minutes = 10 });
        m.Parts.Add(new LifeAndMinistryPart { Id = Guid.NewGuid(), WeekStart = Monday, Ordinal = 2, Number = 2, Section = MeetingSection.ChristianLiving, PartType = "Helyi szükségletek", Title = "", Minutes = 15 });
        await repo.SaveLifeAndMinistryMeetingAsync(m);
        return m;
    }

    /// <summary>
    /// Saves a profile whose only relevant value is whether assignments need confirmation.
    /// </summary>
    static async Task RequireConfirmationsAsync(ICongregationRepository repo, bool on) =>
        await repo.SaveCongregationProfileAsync(new CongregationProfile { Id = Guid.NewGuid(), Code = "T", RequireAssignmentConfirmations = on, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });

    /// <summary>The #N of the control printed right after the line that reads exactly TEXT.</summary>
    static string After(CongregationApp app, string text)
    {
        // Matches trimmed lines whose text after the first space equals TEXT exactly and returns
        // the next number, e.g. "#7 Elnöklő" gives "#8".
        var line = app.Screen.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith('#') && l[(l.IndexOf(' ') + 1)..] == text);
        return "#" + (int.Parse(line[1..line.IndexOf(' ')]) + 1);
    }

    /// <summary>Taps the person button at REF in the open editor, then picks NAME in PersonSelectionPage.</summary>
    static void Pick(CongregationApp app, string buttonRef, string name)
    {
        app.Send($"tap {buttonRef}");
        app.Send($"tap {app.Ref(name)}");
        app.Send("tap OK");
    }

    [Fact]
    public async Task A31_SongsPartsAndAssigneeAreSavedOnLeavingAndReloaded()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var bela = await AddPersonAsync(repo, "Kis Béla");
        var meeting = await AddMeetingAsync(repo);

        app.Send("go LifeAndMinistrySchedule");
        Assert.Contains("Próbahét", app.Screen);
        // The first empty entry gets 12. The next empty one gets "abc", which is not a number, so
        // the middle song stays null.
        app.Send($"type {app.Ref("Entry: \"\"")} 12");
        app.Send($"type {app.Ref("Entry: \"\"")} abc");
        Pick(app, After(app, "Elnöklő"), "Kis Béla");
        Pick(app, After(app, "1. Kincsek"), "Kis Béla");
        // The edits are stored when the page is left, so the repository is read only after
        // navigating away.
        app.Send("go HetiProgramterv");

        var saved = (await repo.FindLifeAndMinistryMeetingAsync(Monday))!;
        Assert.Equal((12, (int?)null, bela.Id), (saved.OpeningSong, saved.MiddleSong, saved.ChairmanId));
        Assert.Equal(bela.Id, saved.Parts.Single(p => p.Id == meeting.Parts[0].Id).AssigneeId);

        app.Restart();
        app.Send("go LifeAndMinistrySchedule");
        Assert.Contains("Entry: \"12\"", app.Screen);
        // Splitting on "[Kis Béla]" gives 3 pieces when the label appears twice: once for the
        // chairman and once for the Treasures part.
        Assert.Equal(3, app.Screen.Split("[Kis Béla]").Length);
    }

    [Fact]
    public async Task A31_TickingPublishReleasesTheHeldConfirmation()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        await RequireConfirmationsAsync(repo, true);
        var bela = await AddPersonAsync(repo, "Kis Béla");
        await AddMeetingAsync(repo);
        // Not published yet (stored, so the start-up seeder that publishes weeks with data leaves it).
        await repo.SaveWeekPublishStateAsync(new WeekPublishState { Id = WeekPublishState.MakeId(Monday, ScheduleModule.Midweek), WeekStart = Monday, Module = ScheduleModule.Midweek, Published = false, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });

        app.Send("go LifeAndMinistrySchedule");
        // The unchecked box is the week's publish switch, still off because of the stored flag.
        Assert.Contains("[ ]", app.Screen);
        Pick(app, After(app, "Elnöklő"), "Kis Béla");
        // With confirmations required and the week unpublished, the chairman notification is held:
        // it is stored but does not require a response.
        var held = Assert.Single(await repo.GetAssignmentNotificationsAsync(AssignmentConfirmations.KeyEletunkRole(Monday, "Chairman")));
        Assert.Equal((bela.Id, false), (held.RecipientPersonId, held.RequiresResponse));
        // ○ before the name marks a held request.
        Assert.Contains("[○ Kis Béla]", app.Screen);

        // Publishing releases the held request: it must now require a response, and the marker
        // becomes ⏳.
        app.Send($"toggle {app.Ref("[ ]")}");
        Assert.True(Assert.Single(await repo.GetAssignmentNotificationsAsync(held.Link)).RequiresResponse);
        Assert.Contains("[⏳ Kis Béla]", app.Screen);
        Assert.Contains(await repo.GetAllWeekPublishStatesAsync(), s => s.WeekStart == Monday && s.Module == ScheduleModule.Midweek && s.Published);
    }

    [Fact]
    public async Task A31_WorkbookImportFromALocalListingFillsAWeek()
    {
        // The first week from this Monday that lies in one month (the label names one month).
        var week = Monday;
        while (week.Month != week.AddDays(6).Month) week = week.AddDays(7);
        // The upper-case English month name from the invariant culture. Year 2000 is only there to
        // build a DateTime.
        var month = new DateTime(2000, week.Month, 1).ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant();
        // week.Day + 6 stays within the month, because the loop above picked a week that does not
        // cross a month boundary.
        var text = $"Munkafüzet\n{month} {week.Day}-{week.Day + 6} | ÉZSAIÁS 60\nSongs,Hétfő,*8,45,130\n1,10-treasure-Világosság\n2,3-m-Beszélgetés\n3,30-living-Gyülekezeti bibliatanulmányozás\n";
        var rtf = new StringBuilder(@"{\rtf1\ansi\uc1\pard ");
        foreach (var ch in text) rtf.Append(ch == '\n' ? "\\par\n" : ch < 128 ? ch.ToString() : $"\\u{(int)ch}?");
        rtf.Append('}');

        // Binding port 0 makes the OS pick a free port. The probe is stopped so that HttpListener
        // can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add(root);
        http.Start();
        // Background server: paths under /pm/ return a JSON listing whose file URL points back at
        // ROOT f/w.rtf, that path returns the RTF, and anything else gets 404.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is disposed at the end of the test,
                // which ends this loop.
                try { ctx = await http.GetContextAsync(); } catch { return; }
                var path = ctx.Request.Url!.AbsolutePath;
                var body = path.StartsWith("/pm/") ? """{"files":{"H":{"RTF":[{"title":"Munkafüzet","file":{"url":"ROOTf/w.rtf"}}]}}}""".Replace("ROOT", root)
                    : path == "/f/w.rtf" ? rtf.ToString() : null;
                if (body is null) ctx.Response.StatusCode = 404;
                else await ctx.Response.OutputStream.WriteAsync(Encoding.ASCII.GetBytes(body));
                ctx.Response.Close();
            }
        });

        // The importer's base URL setting points it at the local server instead of its default.
        using var app = new CongregationApp(onboard: true, new Dictionary<string, string> { [MeetingWorkbookWebImporter.BaseUrlKey] = root + "pm/" });
        app.Send("go LifeAndMinistrySchedule");
        // Supplies the Importálás reply for the dialog that the import button raises.
        app.Send("answer Importálás");
        app.Send("tap Importálás munkafüzetből");
        Assert.Contains("1 hét, 3 programrész importálva.", app.Screen);

        var saved = (await (await app.Repository()).FindLifeAndMinistryMeetingAsync(week))!;
        // The opening and closing songs are the first and last numbers on the Songs line; the
        // middle 45 is not checked here.
        Assert.Equal(("ÉZSAIÁS 60", 8, 130), (saved.BibleReading, saved.OpeningSong, saved.ClosingSong));
        Assert.Equal(["Világosság", "Beszélgetés", "Gyülekezeti bibliatanulmányozás"], saved.Parts.OrderBy(p => p.Ordinal).Select(p => p.Title));
    }

    [Fact]
    public async Task A32_OverviewShowsTheWeeksStoredRowsAndPrintWritesTheHtml()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var bela = await AddPersonAsync(repo, "Kis Béla");
        var meeting = await AddMeetingAsync(repo);
        meeting.ChairmanId = bela.Id;
        await repo.SaveLifeAndMinistryMeetingAsync(meeting);
        var now = DateTimeOffset.UtcNow;
        // Monday + 6 is this week's Sunday, + 2 Wednesday and + 5 Saturday, so all seeded items
        // fall in the week the overview shows.
        await repo.SavePublicTalkMeetingAsync(new PublicTalkMeeting { Date = Monday.AddDays(6), SpeakerNameOverride = "Vendég Előadó", OutlineTitleOverride = "Bízz Jehovában", UpdatedAt = now, UpdatedBy = Guid.Empty });
        var duty = new DutyType { Id = Guid.NewGuid(), Name = "Rendező", Category = DutyCategory.Meeting, Section = DutySection.Tasks, EligibilityRule = new() { AllowedRoles = [], AllowedGenders = [] } };
        await repo.SaveDutyTypeAsync(duty);
        await repo.SaveMeetingTaskAssignmentAsync(new MeetingTaskAssignment { Date = Monday.AddDays(2), DutyTypeId = duty.Id, Position = 0, PersonId = bela.Id, UpdatedAt = now, UpdatedBy = Guid.Empty });
        await repo.SaveFieldServiceMeetingTimeAsync(new FieldServiceMeetingTime { Id = Guid.NewGuid(), DayOfWeek = DayOfWeek.Saturday, StartTime = new TimeOnly(9, 30), UpdatedAt = now, UpdatedBy = Guid.Empty });
        await repo.SaveFieldServiceAssignmentAsync(new FieldServiceAssignment { Date = Monday.AddDays(5), StartTime = new TimeOnly(9, 30), ConductorId = bela.Id, UpdatedAt = now, UpdatedBy = Guid.Empty });

        app.Send("go HetiProgramterv");
        foreach (var shown in new[] { "Vendég Előadó", "Bízz Jehovában", "Rendező", "9:30", "Lev. Kis Béla" })
            Assert.Contains(shown, app.Screen);
        // The line after the one ending in " Elnöklő" holds the chairman's name after its #N.
        Assert.Equal("Kis Béla", app.Screen.Split('\n').Select(l => l.Trim()).SkipWhile(l => !l.EndsWith(" Elnöklő")).ElementAt(1).Split(' ', 2)[1]);

        app.Send($"tap {app.Ref("[Nyomtatás] (toolbar)")}");
        // The print is written to the cache folder under a name carrying the week's Monday.
        var html = File.ReadAllText(Path.Combine(app.Dir, "cache", $"programterv-{Monday:yyyy-MM-dd}.html"));
        Assert.Contains("Vendég Előadó", WebUtility.HtmlDecode(html));
    }

    [Fact]
    public async Task A33_TurningConfirmationsOffSavesAndClearsPendingRequests()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        await RequireConfirmationsAsync(repo, true);
        var bela = await AddPersonAsync(repo, "Kis Béla");
        var key = AssignmentConfirmations.KeyEletunkRole(Monday, "Chairman");
        // Sets an active assignment under the required setting, which stores one pending request
        // for this key.
        await AssignmentConfirmations.SetAssignmentAsync(repo, key, bela.Id, "Elnöklő", Monday, Guid.Empty, active: true);
        Assert.Single(await repo.GetAssignmentNotificationsAsync(key));

        app.Send("go ProgramtervSettings");
        // Tapping the "on" button switches confirmations off, saves the profile and clears the
        // pending requests.
        app.Send("tap ✓ Bekapcsolva");
        Assert.Contains("Beállítás mentve.", app.Screen);
        Assert.False((await repo.GetCongregationProfileAsync())!.RequireAssignmentConfirmations);
        Assert.Empty(await repo.GetAssignmentNotificationsAsync(key));
    }

    [Fact]
    public async Task A34_CircuitOverseerWeekWithFieldServiceAndLunchShowsInTheWeeklyProgramme()
    {
        using var app = new CongregationApp(onboard: true);
        app.Send("go KofSzolgalatiHet");
        app.Send("tap ＋ Új KÖF-hét");
        app.Send($"type {app.Ref("(pl. Kovács Péter)")} Kovács Péter");
        app.Send("tap ＋ Szántóföldi alkalom");
        app.Send($"pick {app.Ref("Picker: hétfő")} péntek");
        app.Send($"date {app.Ref("Time:")} 16:00");
        app.Send($"pick {app.Ref("Picker: *Királyságterem*")} Anna");
        app.Send($"pick {After(app, "szerda")} Anna");

        var repo = await app.Repository();
        // Only the onboarded person exists, so their id is the one both pickers chose.
        var anna = Assert.Single(await repo.GetAllPeopleAsync()).Id;
        var ev = Assert.Single(await repo.GetAllCongregationEventsAsync());
        Assert.Equal((CongregationEventType.CircuitOverseerVisit, "Kovács Péter"), (ev.Type, ev.CircuitOverseerName));
        // The slot holds Friday 16:00, the chosen person and false for its last field.
        Assert.Equal(new CoFieldServiceSlot(DayOfWeek.Friday, new TimeOnly(16, 0), anna, false), Assert.Single(ev.FieldServicePlan!));
        Assert.Equal(new CoLunchSlot(DayOfWeek.Wednesday, anna), Assert.Single(ev.LunchPlan!));

        app.Send("go HetiProgramterv");
        app.Send("tap ▶");
        // Slicing from "Szántóföldi szolgálat" limits the time, lunch and day checks to that
        // section and what follows.
        var screen = app.Screen[app.Screen.IndexOf("Szántóföldi szolgálat")..];
        Assert.Contains("16:00", screen);
        Assert.Contains("Ebéd a körzetfelvigyázóval", screen);
        Assert.Contains("Szerda", screen);
        Assert.Contains("Körzetfelvigyázói látogatás", app.Screen);
    }

    [Fact]
    public async Task A35_LocalNeedsTopicIsAPartsChoiceAndAnExtraPartIsAdded()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        await AddMeetingAsync(repo);
        app.Send("go HelyiSzuksegletek");
        app.Send("tap ＋");
        app.Send($"type {app.Ref("Entry: \"Új téma\"")} Biztonság a teremben");
        // The new topic is stored as soon as its title is typed, with no save step.
        Assert.Equal("Biztonság a teremben", Assert.Single(await repo.GetAllLocalNeedsTopicsAsync()).Title);
        app.Send("tap ＋ Extra helyi szükségletek a programhoz");
        app.Send("tap Hozzáadás");
        // "2 tervezett rész" counts the seeded local-needs part plus the extra one just added.
        Assert.Contains("2 tervezett rész", app.Screen);

        app.Send("go LifeAndMinistrySchedule");
        app.Send($"pick {app.Ref("Picker Válassz témát")} Biztonság a teremben");
        app.Send("go HetiProgramterv");
        var parts = (await repo.FindLifeAndMinistryMeetingAsync(Monday))!.Parts;
        // Both local-needs parts, the seeded one and the extra one, must carry the chosen topic as
        // their title.
        Assert.Equal(2, parts.Count(p => p.PartType == "Helyi szükségletek" && p.Title == "Biztonság a teremben"));
    }
}
