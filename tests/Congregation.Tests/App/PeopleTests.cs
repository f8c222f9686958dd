using Congregation.App;
using Congregation.Core.Entities;
using Congregation.Core.LifeAndMinistry;
using Congregation.Core.Storage;
using Congregation.Stubs.Geocoder;
using Microsoft.AspNetCore.Builder;

namespace Congregation.Tests.App;

public class PeopleTests
{
    /// <summary>
    /// Both name parts are set, display and full names are built from them, and privilege defaults
    /// to Publisher.
    /// </summary>
    static Person Person(string last, string first, Gender gender, CongregationPrivilege privilege = CongregationPrivilege.Publisher) => new()
    {
        Id = Guid.NewGuid(), DisplayName = $"{last} {first}", FullName = $"{last} {first}", LastName = last, FirstName = first,
        Gender = gender, Privilege = privilege, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
    };

    /// <summary>The onboarded app with PEOPLE stored, restarted so the pages read them.</summary>
    static async Task<(CongregationApp App, ICongregationRepository Repo)> StartAsync(IReadOnlyDictionary<string, string>? preferences, params Person[] people)
    {
        var app = new CongregationApp(onboard: true, preferences);
        var repo = await app.Repository();
        foreach (var p in people) await repo.SavePersonAsync(p);
        // Restart runs a new host session, so the repository is fetched again from it instead of
        // reusing the first session's.
        app.Restart();
        return (app, await app.Repository());
    }

    /// <summary>Autosaves run after a delay: waits for the stored result.</summary>
    static async Task Eventually(Func<Task<bool>> stored)
    {
        // This tries up to 100 times, 50 ms apart, which is about 5 s. The assert then checks once
        // more, so a result stored during the last delay still passes.
        for (var i = 0; i < 100 && !await stored(); i++) await Task.Delay(50);
        Assert.True(await stored());
    }

    /// <summary>The #N of the control OFFSET lines after the line holding TEXT.</summary>
    static string Near(CongregationApp app, string text, int offset) => "#" + (int.Parse(app.Ref(text)[1..]) + offset);

    [Fact]
    public async Task A16_PeopleListFiltersSearchesAddsAndDeletes()
    {
        var (kovács, nagy) = (Person("Kovács", "Béla", Gender.Male, CongregationPrivilege.Elder), Person("Nagy", "Éva", Gender.Female));
        var (app, repo) = await StartAsync(null, kovács, nagy);
        using var _ = app;
        app.Send("go MainPage");
        // The gender picker is found by its current value "Mindkét nem" and set to women only. It
        // is later reset through the same reference before the search.
        app.Send($"pick {app.Ref("Mindkét nem")} Nő");
        Assert.Contains("Nagy Éva", app.Screen);
        Assert.DoesNotContain("Kovács Béla", app.Screen);
        app.Send($"pick {app.Ref("Mindkét nem")} Mindkét nem");
        app.Send($"type {app.Ref("(Keresés...)")} kov");
        Assert.Contains("Kovács Béla", app.Screen);
        Assert.DoesNotContain("Nagy Éva", app.Screen);
        app.Send("tap Szűrők törlése");

        app.Send("tap +");
        Assert.Contains("== Új hírnök ==", app.Screen);
        app.Send($"type {app.Ref("(Pl. Kovács)")} Szabó");
        app.Send($"type {app.Ref("(Pl. István)")} Ádám");
        app.Send("tap Mentés");
        Assert.Contains("Szabó Ádám", app.Screen);
        // No gender was chosen on the form, yet the saved person must be Male.
        Assert.Contains(await repo.GetAllPeopleAsync(), p => p is { DisplayName: "Szabó Ádám", Gender: Gender.Male });

        app.Send("tap Nagy Éva");
        // The minus deletes the open person after the "Igen" confirmation. The row must be gone
        // from both the repository and the list.
        app.Send("tap −");
        app.Send("answer Igen");
        Assert.Null(await repo.FindPersonAsync(nagy.Id));
        Assert.DoesNotContain("Nagy Éva", app.Screen);
    }

    [Fact]
    public async Task A17_EditorAutosavesEachTabAndRefusesAForbiddenDuty()
    {
        var nagy = Person("Nagy", "Éva", Gender.Female);
        var (app, repo) = await StartAsync(null, nagy);
        using var _ = app;
        // The duty type has an empty EligibilityRule in the MidweekTreasures section. The toggles
        // below show the editor still allows it only to an elder.
        var chairman = new DutyType { Id = Guid.NewGuid(), Name = "Elnöklő", Category = DutyCategory.Meeting, Section = DutySection.MidweekTreasures, EligibilityRule = new EligibilityRule() };
        await repo.SaveDutyTypeAsync(chairman);
        app.Send("go MainPage");
        app.Send("tap Nagy Éva");
        // The editor opens on the tab last used in this process.
        app.Send("tap Személyes");

        // Typing stores nothing at once, so Eventually waits for the autosave to write the phone.
        app.Send($"type {app.Ref("(Pl. +36 30 123 4567)")} +36 30 111 2222");
        await Eventually(async () => (await repo.FindPersonAsync(nagy.Id))!.MobilePhone == "+36 30 111 2222");

        app.Send("tap Gyülekezeti");
        app.Send($"type {app.Ref("(pl. 2005.03.15)")} 2001.04.07");
        await Eventually(async () => (await repo.FindPersonAsync(nagy.Id))!.BaptismDate == new DateOnly(2001, 4, 7));
        // Elder-only duty: a sister publisher may not take it; neither may a brother publisher.
        Assert.Contains("disabled", app.Send($"toggle {Near(app, "Gyöngyszemek Isten Szavából", 1)}"));
        app.Send("tap Személyes");
        app.Send("tap Férfi");
        app.Send("tap Gyülekezeti");
        // Near adds the offset to the heading's number: a heading printed as #20 gives #21, the
        // duty's toggle under it. This check sees the gender changed on the personal tab.
        Assert.Contains("disabled", app.Send($"toggle {Near(app, "Gyöngyszemek Isten Szavából", 1)}"));
        app.Send("tap Vén");
        app.Send($"toggle {Near(app, "Gyöngyszemek Isten Szavából", 1)}");
        // Both the assignment and the Elder privilege chosen just before must reach the store.
        await Eventually(async () => (await repo.GetDutyTypeAssignmentsForPersonAsync(nagy.Id)).Any(a => a.DutyTypeId == chairman.Id)
            && (await repo.FindPersonAsync(nagy.Id))!.Privilege == CongregationPrivilege.Elder);

        app.Send("tap Vészhelyzet");
        app.Send("tap + Új kapcsolattartó");
        app.Send($"type {app.Ref("(Pl. Kiss János)")} Nagy Péter");
        await Eventually(async () => (await repo.GetEmergencyContactsForPersonAsync(nagy.Id)).Any(c => c.Name == "Nagy Péter"));

        app.Send("tap Távollét");
        app.Send("tap Hozzáadás");
        // Hozzáadás adds one unavailability period with no other input, so exactly one is stored.
        await Eventually(async () => (await repo.GetUnavailabilityForPersonAsync(nagy.Id)).Count == 1);
    }

    [Fact]
    public async Task A18_SelectionMarksTheUnavailableAndReturnsTheChosenPerson()
    {
        var (kovács, nagy) = (Person("Kovács", "Béla", Gender.Male), Person("Nagy", "Éva", Gender.Female));
        var (app, _) = await StartAsync(null, kovács, nagy);
        using var __ = app;
        var date = new DateOnly(2026, 3, 2);
        // The page gets a hand-built context. The second person is unavailable from a day before
        // to three days after 2026-03-02, printed as 2026.03.01.–2026.03.05., and the first
        // already has "Kezdő ima" this week.
        var ctx = new PersonPickContext
        {
            People = [kovács, nagy], GroupNameByPerson = new Dictionary<Guid, string>(),
            DutyTypeIdsByPerson = new Dictionary<Guid, HashSet<Guid>>(), MeetingDutyTypes = [],
            History = LifeAndMinistryHistory.Build([]),
            Unavailability = new Dictionary<Guid, List<(DateOnly, DateOnly, string)>> { [nagy.Id] = [(date.AddDays(-1), date.AddDays(3), "Szabadság")] },
        };
        // The page is created and shown on the UI dispatcher. ShowAsync's task is wrapped in
        // Task.FromResult, so this await only waits for the dispatch. It returns the unfinished
        // selection task, which is awaited once the taps below have chosen a person and a note.
        var result = await Application.Current!.Dispatcher.DispatchAsync(() =>
        {
            var page = new PersonSelectionPage(ctx, "Elnöklő", "Elnöklő", date, new Dictionary<Guid, List<string>> { [kovács.Id] = ["Kezdő ima"] });
            return Task.FromResult(page.ShowAsync(Application.Current.Windows[0].Navigation));
        });
        app.Send("show");
        app.Send("tap Nagy Éva");
        Assert.Contains("Nem elérhető: 2026.03.01.–2026.03.05. (Szabadság)", app.Screen);
        app.Send("tap Kovács Béla");
        Assert.Contains("Ezen a héten már: Kezdő ima", app.Screen);
        app.Send($"type {app.Ref("Editor")} Helyettes");
        app.Send("tap OK");
        Assert.Equal(new PersonSelectionResult(kovács.Id, "Helyettes"), await result);
        // The app's start work runs 2.5 s after a start: let it end in this session, not in the next one's window.
        app.Send("wait 3000");
    }

    [Fact]
    public async Task A20_A21_RolesAndGroupsAreSaved()
    {
        var kovács = Person("Kovács", "Béla", Gender.Male, CongregationPrivilege.Elder);
        var (app, repo) = await StartAsync(null, kovács);
        using var _ = app;
        app.Send("go ServiceGroups");
        app.Send("tap +");
        app.Send($"type {app.Ref("(Pl. 1. csoport)")} Dél");
        await Eventually(async () => (await repo.GetAllServiceGroupsAsync()).Any(g => g.Name == "Dél"));
        app.Send($"type {app.Ref("(Pl. 1. csoport)")} Dél-Buda");
        // The rename updates the group created by "+" rather than adding one, so Single finds
        // exactly one.
        await Eventually(async () => (await repo.GetAllServiceGroupsAsync()).Single().Name == "Dél-Buda");
        // Renamed and "+" tapped within the autosave's delay: the name goes to the group it was typed for.
        app.Send($"type {app.Ref("(Pl. 1. csoport)")} Dél-Pest");
        app.Send("tap +");
        await Eventually(async () => (await repo.GetAllServiceGroupsAsync()).Single().Name == "Dél-Pest");
        // The list shows the new name once the save's reload is done.
        await Eventually(() => Task.FromResult(app.Send("show").Contains("row: Dél-Pest")));
        app.Send("tap Dél-Pest");
        app.Send("tap −");
        app.Send("answer Törlés");
        // Deletion is checked at once, without Eventually, so it must be stored by the time the
        // confirming command returns.
        Assert.Empty(await repo.GetAllServiceGroupsAsync());

        app.Send("go CongregationRoles");
        app.Send($"pick {app.Ref("Picker: *—*")} Kovács Béla");
        await Eventually(async () => (await repo.GetAllCongregationRoleAssignmentsAsync()).Any(a => a.PersonId == kovács.Id));
    }

    [Fact]
    public async Task A22_GeocodingFillsFoundAddressesAndReportsTheOneNotFound()
    {
        var csv = Path.GetTempFileName();
        File.WriteAllLines(csv, ["Fő utca 1;47.5;19.05", "Kert utca 5;47.6;19.1"]);
        var geocoder = GeocoderStandIn.Build(["--urls", "http://127.0.0.1:0", "--csv", csv]);
        await geocoder.StartAsync();
        try
        {
            var (a, b, c) = (Person("Kovács", "Béla", Gender.Male), Person("Nagy", "Éva", Gender.Female), Person("Szabó", "Ádám", Gender.Male));
            (a.Address, b.Address, c.Address) = ("Fő utca 1", "Kert utca 5", "Nincs utca 9");
            var (app, repo) = await StartAsync(new Dictionary<string, string> { ["geocoding.url"] = geocoder.Urls.First() + "/search" }, a, b, c);
            using var _ = app;
            app.Send("go PeopleMap");
            app.Send("tap Címek geokódolása");
            await Eventually(() => Task.FromResult(app.Send("show").Contains("Kész: 2/3 cím bemérve. Nem sikerült: Szabó Ádám.")));
            Assert.Equal((47.5, 19.05), ((await repo.FindPersonAsync(a.Id))!.Latitude, (await repo.FindPersonAsync(a.Id))!.Longitude));
            Assert.Equal(47.6, (await repo.FindPersonAsync(b.Id))!.Latitude);
            Assert.Null((await repo.FindPersonAsync(c.Id))!.Latitude);

            // A pin placed on the map (the page reads it from the map's getMoved()) is saved.
            app.Send($"answer {{\"{c.Id}\":\"47.7,19.2\"}}");
            // The answer sent above is the JSON map from person id to "lat,lon" that the page
            // reads for moved pins. Saving stores 47.7 as the third person's latitude.
            app.Send("tap Módosítások mentése");
            Assert.Equal(47.7, (await repo.FindPersonAsync(c.Id))!.Latitude);
        }
        finally
        {
            await geocoder.StopAsync();
            File.Delete(csv);
        }
    }

    [Fact]
    public async Task A58_OverviewShowsThePeopleAndGroupsStored()
    {
        var (kovács, nagy) = (Person("Kovács", "Béla", Gender.Male, CongregationPrivilege.Elder), Person("Nagy", "Éva", Gender.Female));
        var dél = new ServiceGroup { Id = Guid.NewGuid(), Name = "Dél", CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow };
        (kovács.ServiceGroupId, kovács.GroupRole, nagy.ServiceGroupId) = (dél.Id, GroupRole.Overseer, dél.Id);
        // Nothing is restarted here: the overview is opened after the saves and reads them then.
        var app = new CongregationApp(onboard: true);
        using var _ = app;
        var repo = await app.Repository();
        await repo.SaveServiceGroupAsync(dél);
        foreach (var p in new[] { kovács, nagy }) await repo.SavePersonAsync(p);
        app.Send("go CongregationOverview");
        // There are 3 active people: the onboarded user plus the two saved. The group line counts
        // both members and names its overseer.
        Assert.Contains("Személyek: 3 aktív", app.Screen);
        Assert.Contains("Vének: 1, kisegítőszolgák: 0", app.Screen);
        Assert.Contains("Dél: 2 fő (felvigyázó: Kovács Béla)", app.Screen);
        app.Send("wait 3000");
    }
}
