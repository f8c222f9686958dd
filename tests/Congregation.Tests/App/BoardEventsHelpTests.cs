/*
 * Tests for the notice board, congregation events and help pages that drive the app only through
 * text commands sent to a CongregationApp, then check the repository and the printed screen. Ref
 * looks up a control by its text and gives back its "#N" number, so later commands can target that
 * control even when several controls share a caption.
 */
using Congregation.Core.Entities;
using Congregation.Stubs.SignIn;

namespace Congregation.Tests.App;

public class BoardEventsHelpTests
{
    [Fact]
    public async Task A53_ANoticeWithAnAttachmentIsReorderedGivenAnExpiryAndDeleted()
    {
        // The first ＋ makes a notice titled "Új bejelentés", which is renamed by typing into its
        // entry. The second ＋ makes another notice under the same default title. The attachment, ▲
        // and the expiry check box all act on that second notice, which is why it ends up as
        // items[0].
        using var app = new CongregationApp(onboard: true);
        app.Send("go Faliujsag");
        app.Send("tap ＋");
        app.Send($"type {app.Ref("Entry: \"Új bejelentés\"")} Takarítási rend");
        app.Send("tap ＋");
        var file = Path.Combine(app.Dir, "rend.txt");
        File.WriteAllText(file, "hétfő: 1. csoport");
        app.Send("file " + file);
        app.Send("tap Melléklet hozzáadása");
        app.Send("tap ▲");
        app.Send($"toggle {app.Ref("[ ]")}");

        var repo = await app.Repository();
        var items = (await repo.GetNoticeBoardItemsAsync()).OrderBy(i => i.Ordinal).ToList();
        Assert.Equal(["Új bejelentés", "Takarítási rend"], items.Select(i => i.Title));
        Assert.NotNull(items[0].ExpiryDate);
        // Single also proves that the file was attached once, and only to the moved notice.
        var attachment = Assert.Single(await repo.GetNoticeBoardAttachmentsAsync(items[0].Id));
        Assert.Equal("hétfő: 1. csoport", System.Text.Encoding.UTF8.GetString((await repo.GetNoticeBoardAttachmentDataAsync(attachment.Id))!));

        // The reply is sent ahead of the tap whose delete confirmation it answers. Only the first
        // notice, "Takarítási rend", may be left afterwards.
        app.Send("answer Törlés");
        app.Send("tap −");
        Assert.Equal(["Takarítási rend"], (await repo.GetNoticeBoardItemsAsync()).Select(i => i.Title));
    }

    [Fact]
    public async Task A53_AttachmentsGoToGoogleDriveWithTheEmailSettingsAccount()
    {
        var outDir = Path.Combine(Path.GetTempPath(), "drive-" + Guid.NewGuid().ToString("N"));
        await using var signIn = SignInStandIn.Build(["--urls", "http://127.0.0.1:0", "--address", "anna@gmail.example", "--out", outDir]);
        await signIn.StartAsync();
        var url = signIn.Urls.First();
        using var app = new CongregationApp(onboard: true, preferences: new Dictionary<string, string>
        {
            ["google.clientId"] = "test", ["google.authUrl"] = url + "/google/authorize",
            ["google.tokenUrl"] = url + "/google/token", ["google.driveUploadUrl"] = url + "/drive/upload",
        });
        app.Send("go Faliujsag");
        app.Send("tap ＋");
        var file = Path.Combine(app.Dir, "rend.txt");
        File.WriteAllText(file, "hétfő: 1. csoport");
        app.Send("file " + file);
        app.Send("tap Melléklet hozzáadása");
        // Before any sign-in, the Drive upload is refused with a pointer to the e-mail settings,
        // and OK closes that message.
        Assert.Contains("Google-fiókkal az E-mail beállítás", app.Send("tap ☁ Google Drive"));
        app.Send("answer OK");

        app.Send("go EmailSettings");
        app.Send("tap Bejelentkezés Google-fiókkal");
        app.Send("answer OK");
        app.Send("go Faliujsag");
        // Sent before the tap, so the upload confirmation is accepted. The result must report
        // exactly one uploaded attachment.
        app.Send("answer Feltöltés");
        Assert.Contains("Google Drive: 1 melléklet feltöltve.", app.Send("tap ☁ Google Drive"));
        var repo = await app.Repository();
        var attachment = Assert.Single(await repo.GetNoticeBoardAttachmentsAsync((await repo.GetNoticeBoardItemsAsync()).Single().Id));
        Assert.StartsWith(url + "/drive/", attachment.DriveLink);
        Assert.Equal("hétfő: 1. csoport", File.ReadAllText(Assert.Single(Directory.GetFiles(outDir, "*rend.txt"))));
        Directory.Delete(outDir, true);
    }

    [Fact]
    public async Task A54_AnEventIsAddedAndEditedAndAConventionHidesTheWeeksMeeting()
    {
        using var app = new CongregationApp(onboard: true);
        app.Send("go GyulekezetiEsemenyek");
        app.Send("tap ＋");
        app.Send("tap Special Event");
        app.Send("tap Other");
        app.Send($"type {app.Ref("Entry:")} Gyülekezeti kirándulás");
        // The single-day box starts checked, so toggling it leaves SingleDay false, as the tuple
        // assert expects.
        app.Send($"toggle {app.Ref("[x]")}");

        var ev = Assert.Single(await (await app.Repository()).GetAllCongregationEventsAsync());
        Assert.Equal((CongregationEventType.Other, "Gyülekezeti kirándulás", false), (ev.Type, ev.Name, ev.SingleDay));
        Assert.Contains("[Mindenki] Gyülekezeti kirándulás", app.Screen);

        // A convention that week: the weekly programme holds no meeting.
        app.Send($"tap {app.Ref("[Other]")}");
        app.Send("tap Convention");
        Assert.Contains("Nincs összejövetel ezen a héten.", app.Send("go HetiProgramterv"));
    }

    [Fact]
    public async Task A54_EachEndDatePickedInTheCalendarIsShownAndKept()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        // Moves to the first day of next month, so every day number tapped below exists in that
        // month. For example, on day 17 AddDays(1 - 17) goes back 16 days to day 1.
        var start = DateOnly.FromDateTime(DateTime.Today).AddMonths(1);
        start = start.AddDays(1 - start.Day);
        static string Label(DateOnly d) => d.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture);
        foreach (var name in new[] { "Első", "Második" })
            await repo.SaveCongregationEventAsync(new CongregationEvent { Id = Guid.NewGuid(), Type = CongregationEventType.Other, Name = name, StartDate = start, EndDate = start, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        app.Send("go GyulekezetiEsemenyek");
        app.Send("tap Első");
        var end = start;
        foreach (var day in new[] { 3, 5, 7, 9, 11 })
        {
            // The control numbered one after the "Befejezés dátuma" label is the end date button,
            // and tapping it opens the calendar. The day tapped, say 5, gives end = start + 4
            // days.
            app.Send($"tap #{int.Parse(app.Ref("Befejezés dátuma")[1..]) + 1}");
            app.Send($"tap {day}");
            app.Send("tap Kész");
            end = start.AddDays(day - 1);
            Assert.Contains($"{Label(start)} - {Label(end)} [Mindenki] Első", app.Screen);
        }
        // Switching to the other event and back checks that the last end date picked was saved,
        // and not only shown.
        app.Send("tap Második");
        app.Send("tap Első");
        Assert.Contains($"{Label(start)} - {Label(end)} [Mindenki] Első", app.Screen);
        Assert.Contains($"[{Label(end)}]", app.Screen);
        Assert.Equal(end, (await repo.GetAllCongregationEventsAsync()).Single(e => e.Name == "Első").EndDate);
    }

    [Fact]
    public void A64_HelpListsTheSectionsAndOpensAPage()
    {
        using var app = new CongregationApp(onboard: true);
        Assert.Contains("📅 Programterv", app.Send("go Help"));
        Assert.Contains("== Megjelenés ==", app.Send("tap Megjelenés (betűméret)"));
    }
}
