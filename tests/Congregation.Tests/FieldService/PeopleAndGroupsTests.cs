/*
 * Drives the people, groups, meeting-time and unavailability screens of the field-service app
 * through text commands and checks what reaches the repository. StartAsync seeds groups and
 * people, then restarts the app so the pages load them. Eventually polls storage because row
 * toggles save in the background. Near finds a control by its offset from a line of text. The
 * tests cover search and eligibility toggles, adding and removing people, CSV import, bad CSV
 * rows, renaming and deleting groups, meeting times with group selection, and unavailability
 * entries.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Congregation.FieldService.Storage;

namespace Congregation.Tests.FieldService;

public class PeopleAndGroupsTests
{
    /// <summary>
    /// Each group gets a new id and current timestamps, and only the name varies.
    /// </summary>
    static ServiceGroup Group(string name) => new() { Id = Guid.NewGuid(), Name = name, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow };

    static async Task<(FieldServiceApp App, ICongregationRepository Repo)> StartAsync(ServiceGroup[] groups, params Person[] people)
    {
        // The caller owns the returned app and must dispose it.
        var app = new FieldServiceApp();
        var repo = await app.Repository();
        foreach (var g in groups) await repo.SaveServiceGroupAsync(g);
        foreach (var p in people) await repo.SavePersonAsync(p);
        // Restarting makes the pages read the seeded rows. The returned repository is fetched
        // after the restart, not the one used for seeding.
        app.Restart();
        return (app, await app.Repository());
    }

    /// <summary>Row toggles save without the page awaiting them: waits for the stored result.</summary>
    static async Task Eventually(Func<Task<bool>> stored)
    {
        // Polls up to 100 times, 50 ms apart, for about five seconds. The last check runs once
        // more as an assertion, so a timeout fails the test.
        for (var i = 0; i < 100 && !await stored(); i++) await Task.Delay(50);
        Assert.True(await stored());
    }

    /// <summary>The #N of the control OFFSET lines after the line holding TEXT.</summary>
    static string Near(FieldServiceApp app, string text, int offset) => "#" + (int.Parse(app.Ref(text)[1..]) + offset);

    [Fact]
    public async Task F6_SearchTogglesGroupAddAndRemove()
    {
        var (dél, anna, béla) = (Group("Dél"), FieldServiceApp.Person("Anna"), FieldServiceApp.Person("Béla"));
        (anna.Address, béla.Address) = ("Fő utca 1", "Kert utca 5");
        var (app, repo) = await StartAsync([dél], anna, béla);
        using var _ = app;
        app.Send("go people");
        // Search matches addresses case-insensitively: the lowercase term hits only the other
        // person's street, so this row drops out, and an empty search shows everyone again.
        Assert.DoesNotContain("Anna", app.Send($"type {app.Ref("Search by name")} kert"));
        Assert.Contains("Anna", app.Send($"type {app.Ref("Search by name")} "));

        // The rows at offsets two to five after the name are the four eligibility checkboxes, and
        // offset six is the group picker.
        for (var toggle = 2; toggle <= 5; toggle++) app.Send($"toggle {Near(app, "Anna", toggle)}");
        app.Send($"pick {Near(app, "Anna", 6)} Dél");
        await Eventually(async () => await repo.FindPersonAsync(anna.Id) is { CanHostFieldService: true } p && p.ServiceGroupId == dél.Id
            && await FieldServiceEligibility.LoadAsync(repo) is var e && e.TechnicianIds.Contains(anna.Id) && e.ConductorIds.Contains(anna.Id) && e.PublicWitnessingIds.Contains(anna.Id));
        // Offset 4 is the conductor toggle, as the following check shows.
        app.Send($"toggle {Near(app, "Anna", 4)}");
        await Eventually(async () => !(await FieldServiceEligibility.LoadAsync(repo)).ConductorIds.Contains(anna.Id));

        app.Send("tap Add");
        app.Send($"type {app.Ref("(Name)")} Csaba");
        app.Send($"type {app.Ref("(Address)")} Tó utca 3");
        app.Send($"pick {app.Ref("Picker")} Dél");
        Assert.Contains("Added Csaba.", app.Send("tap Save"));
        // Saving stores the new person's name, address and chosen group.
        Assert.Contains(await repo.GetAllPeopleAsync(), p => p is { FullName: "Csaba", Address: "Tó utca 3" } && p.ServiceGroupId == dél.Id);

        // Offset 1 is the row's selection checkbox used by Remove.
        app.Send($"toggle {Near(app, "Béla", 1)}");
        app.Send("tap Remove");
        Assert.Contains("Removed 1 person(s).", app.Send("answer Remove"));
        Assert.Null(await repo.FindPersonAsync(béla.Id));
    }

    [Fact]
    public async Task F7_ImportCreatesGroupsAndUpdatesPeopleByKey()
    {
        var (dél, anna) = (Group("Dél"), FieldServiceApp.Person("Kovács Anna"));
        (anna.LastName, anna.FirstName, anna.DateOfBirth, anna.ServiceGroupId) = ("Kovács", "Anna", new DateOnly(1980, 5, 1), dél.Id);
        var (app, repo) = await StartAsync([dél], anna);
        using var _ = app;
        var csv = Path.Combine(app.Dir, "people.csv");
        // Columns are found by header name. The first row is taken as the seeded person although
        // its last name and group are lowercase. The second row names a new group and quotes an
        // address that contains a comma.
        File.WriteAllText(csv, """
            GroupName,CongregationName,FirstName,LastName,BirthDate,PioneerType,ElderType,MinisterialServantType,FemaleFlag,BaptismDate,EmailAddress,MobilePhoneNumber,Address,PocketFlag
            dél,Központ,Anna,kovács,1980-05-01,Regular,0,0,1,2000-01-01,anna@example.org,+36 30 1,Fő utca 1,1
            Észak,Központ,Béla,Szabó,1975-03-02,,1,0,0,,,,"Kert utca 5, 2. em.",
            """);
        app.Send("go people");
        app.Send($"file {csv}");
        // Only one group is new, because the lowercase group name resolves to the existing one.
        Assert.Contains("1 new, 1 updated, 1 new group(s)", app.Send("tap Import..."));

        var észak = Assert.Single(await repo.GetAllServiceGroupsAsync(), g => g.Name == "Észak");
        var people = await repo.GetAllPeopleAsync();
        Assert.Equal(2, people.Count);
        var a = Assert.Single(people, p => p.Id == anna.Id);
        // FemaleFlag 1 becomes Female, PioneerType Regular becomes the regular pioneer status, and
        // the remaining columns fill in contact data and the baptism date.
        Assert.Equal((dél.Id, Gender.Female, PioneerStatus.Regular, "anna@example.org", "+36 30 1", "Fő utca 1", new DateOnly(2000, 1, 1)),
            (a.ServiceGroupId!.Value, a.Gender, a.PioneerStatus, a.Email, a.MobilePhone, a.Address, a.BaptismDate!.Value));
        var b = Assert.Single(people, p => p.LastName == "Szabó");
        // DisplayName is the last name followed by the first name, and ElderType 1 gives exactly
        // one role, Elder.
        Assert.Equal(("Szabó Béla", észak.Id, CongregationRole.Elder, "Kert utca 5, 2. em.", new DateOnly(1975, 3, 2)),
            (b.DisplayName, b.ServiceGroupId!.Value, Assert.Single(b.CongregationRoles), b.Address, b.DateOfBirth!.Value));
    }

    [Fact]
    public async Task F7_MalformedRowsAreReportedAndTheRestImported()
    {
        var (app, repo) = await StartAsync([]);
        using var _ = app;
        var csv = Path.Combine(app.Dir, "people.csv");
        // Row 2 has an impossible date, row 3 has no name, and row 4 has a non-numeric flag, so
        // only row 5 is valid. The header counts as row 1 in the messages.
        File.WriteAllText(csv, "GroupName,FirstName,LastName,BirthDate,ElderType\nDél,Anna,Kovács,1980-13-40,0\nDél,,,,\nDél,Béla,Szabó,,talán\nDél,Csaba,Tóth,1990-01-02,1\n");
        app.Send("go people");
        app.Send($"file {csv}");
        var screen = app.Send("tap Import...");
        Assert.Contains("1 new, 0 updated, 1 new group(s)", screen);
        // Each skip message names the row, the column and the offending value.
        Assert.Contains("2. sor kimaradt: BirthDate: „1980-13-40”", screen);
        Assert.Contains("3. sor kimaradt: nincs név", screen);
        Assert.Contains("4. sor kimaradt: ElderType: „talán”", screen);
        Assert.Equal("Tóth Csaba", Assert.Single(await repo.GetAllPeopleAsync()).DisplayName);
    }

    [Fact]
    public async Task F8_GroupsAddRenameDeleteLeavesMembersGroupless()
    {
        var (dél, anna) = (Group("Dél"), FieldServiceApp.Person("Anna"));
        anna.ServiceGroupId = dél.Id;
        var (app, repo) = await StartAsync([dél], anna);
        using var _ = app;
        // The group list shows members under their group.
        Assert.Contains("Anna >", app.Send("go groups"));
        app.Send("tap Add group");
        app.Send($"type {app.Ref("(Group name)")} Észak");
        Assert.Contains("Created 'Észak'.", app.Send("tap Save"));
        app.Send("tap Dél");
        app.Send($"type {app.Ref("(Group name)")} Dél-Buda");
        Assert.Contains("Saved 'Dél-Buda'.", app.Send("tap Save"));
        // Renaming keeps the group and changes only its name.
        Assert.Equal(new[] { "Dél-Buda", "Észak" }, (await repo.GetAllServiceGroupsAsync()).Select(g => g.Name).Order());

        app.Send("tap Dél-Buda");
        app.Send("tap Delete Dél-Buda");
        Assert.Contains("Deleted 'Dél-Buda'.", app.Send("answer Delete"));
        Assert.Equal("Észak", Assert.Single(await repo.GetAllServiceGroupsAsync()).Name);
        // Deleting a group clears its members' group id instead of deleting the members.
        Assert.Null((await repo.FindPersonAsync(anna.Id))!.ServiceGroupId);
    }

    [Fact]
    public async Task F9_MeetingTimesAddWithGroupsSaveRemove()
    {
        var dél = Group("Dél");
        var (app, repo) = await StartAsync([dél]);
        using var _ = app;
        app.Send("go meetingtimes");
        app.Send("tap Add");
        app.Send($"pick {app.Ref("Picker")} Wednesday");
        // A time without a leading zero is accepted.
        app.Send($"type {app.Ref("(HH:mm)")} 9:30");
        app.Send($"tap {app.Ref("[—]")}");
        // Opens the group selector and ticks the only group.
        app.Send($"toggle {app.Ref("[ ]")}");
        Assert.Contains("[Dél]", app.Send("tap OK"));
        app.Send("tap Add");
        // A new row with an empty time blocks saving with an error.
        Assert.Contains("Hibás időpont", app.Send("tap Save"));
        app.Send($"type {app.Ref("Entry: \"\" (HH:mm)")} 18:00");
        Assert.Contains("Saved.", app.Send("tap Save"));
        var stored = (await repo.GetAllFieldServiceMeetingTimesAsync()).OrderBy(t => t.DayOfWeek).ToList();
        // The second row kept the default day, Sunday, and no groups.
        Assert.Equal(new[] { (DayOfWeek.Sunday, new TimeOnly(18, 0), 0), (DayOfWeek.Wednesday, new TimeOnly(9, 30), 1) },
            stored.Select(t => (t.DayOfWeek, t.StartTime, t.GroupIds.Count)));
        Assert.Equal(dél.Id, stored[1].GroupIds[0]);

        app.Send("go people");
        // Leaving and coming back reloads the page from storage.
        app.Send("go meetingtimes");
        app.Send($"tap {Near(app, "\"18:00\"", -2)}");
        app.Send("tap Remove");
        app.Send("answer Delete");
        // The removal only reaches storage after Save.
        app.Send("tap Save");
        Assert.Equal(DayOfWeek.Wednesday, Assert.Single(await repo.GetAllFieldServiceMeetingTimesAsync()).DayOfWeek);
    }

    [Fact]
    public async Task F10_UnavailabilityAddAndRemove()
    {
        var béla = FieldServiceApp.Person("Béla");
        var (app, repo) = await StartAsync([], FieldServiceApp.Person("Anna"), béla);
        using var _ = app;
        app.Send("go unavailability");
        app.Send("tap Hozzáadás");
        app.Send($"pick {app.Ref("Picker")} Béla");
        app.Send($"date {app.Ref("Date:")} 2026-07-01");
        // The end-date control is the row after the To label.
        app.Send($"date {Near(app, "To", 1)} 2026-07-14");
        app.Send($"type {app.Ref("(Reason)")} Szabadság");
        Assert.Contains("Szabadság", app.Send("tap Save"));
        var entry = Assert.Single(await repo.GetAllUnavailabilityAsync());
        Assert.Equal((béla.Id, new DateOnly(2026, 7, 1), new DateOnly(2026, 7, 14), "Szabadság"), (entry.PersonId, entry.DateRangeStart, entry.DateRangeEnd, entry.Reason));

        app.Send("tap Béla");
        // Deleting here needs no confirmation, and the list becomes empty.
        Assert.Contains("CollectionView: 0 rows", app.Send("tap Törlés"));
        Assert.Empty(await repo.GetAllUnavailabilityAsync());
    }
}
