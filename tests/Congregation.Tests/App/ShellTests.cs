using System.Net;
using Congregation.Core.Entities;
using Congregation.Stubs.Geocoder;

namespace Congregation.Tests.App;

public class ShellTests
{
    [Fact]
    public void A2_NewerVersionInTheFeedDownloadsAndOpensTheInstaller()
    {
        // A local feed: feed.json advertises version 99.1 with a download URL on the same
        // listener, and any other path returns the three bytes 1, 2, 3 as the package.
        var port = Random.Shared.Next(20000, 60000);
        using var feed = new HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        feed.Start();
        _ = Task.Run(async () =>
        {
            while (feed.IsListening)
            {
                var context = await feed.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath.EndsWith("feed.json")
                    ? System.Text.Encoding.UTF8.GetBytes($$"""{"version":"99.1","url":"http://127.0.0.1:{{port}}/app.zip","notes":""}""")
                    : [1, 2, 3];
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        using var app = new CongregationApp(preferences: new Dictionary<string, string> { ["update.sourceUrl"] = $"http://127.0.0.1:{port}/feed.json" });
        // Gives the background update check up to 15 s to show its prompt.
        var shown = app.Send("wait 15000");
        Assert.Contains("Új verzió elérhető", shown);
        Assert.Contains("Elérhető a(z) 99.1 verzió", shown);
        // Accepting downloads the package into the cache folder and asks the launcher to open it.
        Assert.Contains("[launcher] open file", app.Send("answer Frissítés most"));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(app.Dir, "cache", "app.zip")));
    }

    [Fact]
    public async Task A11_A12_AViewLevelPersonSeesOnlyItsMenusAndReadsWithoutEditing()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        // A shared person with a global grant that sets no admin flag and View access to only two
        // menus.
        var bela = new Person
        {
            Id = Guid.NewGuid(), DisplayName = "Béla", FullName = "Kiss Béla", Gender = Gender.Male, Email = "bela@example.org",
            IsSharedPerson = true, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
        };
        await repo.SavePersonAsync(bela);
        await repo.SaveGlobalPermissionGrantAsync(new GlobalPermissionGrant { PersonId = bela.Id, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        await repo.SaveMenuPermissionAsync(new MenuPermission { PersonId = bela.Id, MenuKey = "CongregationInfo", Level = MenuAccessLevel.View, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        await repo.SaveMenuPermissionAsync(new MenuPermission { PersonId = bela.Id, MenuKey = "MainPage", Level = MenuAccessLevel.View, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        // These preferences make the restarted app run as that person rather than as the onboarded
        // administrator.
        Microsoft.Maui.Storage.Preferences.Default.Set("my_person_id", bela.Id.ToString());
        Microsoft.Maui.Storage.Preferences.Default.Set("user_email", "bela@example.org");
        Microsoft.Maui.Storage.Preferences.Default.Set("is_administrator", false);

        app.Restart();
        app.Send("wait 3000");
        // The menu line must list the info page but not the territories page or any administrator
        // route.
        var menu = app.Send("go CongregationInfo").Split('\n').First(l => l.StartsWith("menu:"));
        Assert.Contains("Gyülekezeti információk", menu);
        Assert.DoesNotContain("Területek", menu);
        foreach (var adminOnly in new[] { "Users", "DataMigration", "ImportExport" })
            Assert.DoesNotContain($"(go {adminOnly})", menu);
        // View level shows the read-only banner and renders entries disabled.
        Assert.Contains("🔒 Csak megtekintés", app.Screen);
        Assert.Contains("Entry: \"\" (disabled)", app.Screen);

        // A14: with no menu left to see, the app says so.
        foreach (var key in new[] { "CongregationInfo", "MainPage" })
            await repo.SaveMenuPermissionAsync(new MenuPermission { PersonId = bela.Id, MenuKey = key, Level = MenuAccessLevel.None, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        app.Restart();
        Assert.Contains("Nincs még jogosultságod", app.Screen);
    }

    [Fact]
    public async Task A19_CongregationInfoSavesTheProfileMeetingTimesAndGeocodesTheHall()
    {
        var csv = Path.GetTempFileName();
        File.WriteAllText(csv, "Kossuth Lajos utca 1, Budapest;47.5070;19.0455\n");
        await using var geocoder = GeocoderStandIn.Build(["--urls", "http://127.0.0.1:0", "--csv", csv]);
        await geocoder.StartAsync();

        using var app = new CongregationApp(onboard: true, new Dictionary<string, string> { ["geocoding.url"] = geocoder.Urls.First() + "/search" });
        Assert.Contains("== Gyülekezeti információk ==", app.Screen);
        app.Send($"type {app.Ref("Entry")} Pesti Gyülekezet");
        // The fifth Entry on the page is the hall address.
        app.Send($"type {app.Screen.Split('\n').Where(l => l.Contains("Entry:")).ElementAt(4).Trim().Split(' ')[0]} Kossuth Lajos utca 1, Budapest");
        // The later tap wins, so the midweek meeting day ends up Thursday.
        app.Send("tap Szerda");
        app.Send("tap Csütörtök");
        app.Send("wait 1000");

        var repo = await app.Repository();
        var profile = (await repo.GetCongregationProfileAsync())!;
        Assert.Equal("Pesti Gyülekezet", profile.Name);
        // Coordinates are stored as strings with a decimal comma and no trailing zero, so 47.5070
        // becomes "47,507".
        Assert.Equal(("47,507", "19,0455"), (profile.Latitude, profile.Longitude));
        Assert.Equal(DayOfWeek.Thursday, (await repo.FindCongregationMeetingScheduleAsync(EventType.MidweekMeeting))!.DayOfWeek);

        // An address missing from the CSV gives the not-found message.
        app.Send($"type {app.Screen.Split('\n').Where(l => l.Contains("Entry:")).ElementAt(4).Trim().Split(' ')[0]} Sehol utca 9");
        Assert.Contains("Nem található koordináta ehhez a címhez.", app.Screen);
    }

    [Fact]
    public async Task A55_MyPageListsMyAssignmentAndTheWarnings()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var me = (await repo.GetAllPeopleAsync()).Single();
        var day = DateOnly.FromDateTime(DateTime.Today.AddDays(3));
        // An assignment three days ahead with the onboarded person as conductor, so it shows up on
        // the personal page.
        await repo.SaveFieldServiceAssignmentAsync(new FieldServiceAssignment { Date = day, StartTime = new TimeOnly(9, 30), ConductorId = me.Id, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });

        var profile = app.Send("go Profile");
        Assert.Contains("Szántóföldi — Levezető", profile);
        Assert.Contains("1 személynél hiányzik a cím", profile);
    }

    [Fact]
    public void A56_TheFontScalePersistsAndRescales()
    {
        using var app = new CongregationApp(onboard: true);
        app.Send("go Appearance");
        // The large size is 130%, so the 14-point resource becomes 14 × 1.3 = 18.2.
        Assert.Contains("Méret: 130%", app.Send("tap Nagy"));
        Assert.Equal(18.2, (double)Microsoft.Maui.Controls.Application.Current!.Resources["Fs14"]);

        app.Restart();
        // The chosen scale survives a restart.
        Assert.Contains("Méret: 130%", app.Send("go Appearance"));
    }
}
