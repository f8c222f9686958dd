/*
 * Tests backup export and import through the field-service app, driven by text commands. It seeds
 * a person, a congregation profile and a visit event, exports a backup whose path is read from the
 * share message, then changes the people. Importing a file from another app is refused and leaves
 * the current data in place. Importing the real backup after confirmation restores people, groups,
 * duties, meeting times, the profile and the event's host reference.
 */
using System.Text.RegularExpressions;
using Congregation.Core.Entities;
using Congregation.FieldService.Storage;

namespace Congregation.Tests.FieldService;

public class BackupTests
{
    [Fact]
    public async Task F13_ExportThenImportRestores_AForeignFileIsRefusedWithoutWiping()
    {
        using var app = new FieldServiceApp();
        var repo = await app.Repository();
        var kept = FieldServiceApp.Person("Megmaradó Mária");
        await FieldServiceApp.SeedAsync(repo, DayOfWeek.Saturday, new TimeOnly(9, 30), [kept], [kept], []);
        await repo.SaveCongregationProfileAsync(new CongregationProfile { Id = Guid.NewGuid(), Code = "123", Name = "Próba gyülekezet", UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        await repo.SaveCongregationEventAsync(new CongregationEvent
        {
            Id = Guid.NewGuid(), Type = CongregationEventType.CircuitOverseerVisit, Name = "Látogatás", StartDate = DateOnly.FromDateTime(DateTime.Today),
            FieldServicePlan = [new(DayOfWeek.Tuesday, new TimeOnly(9, 30), kept.Id)], UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
        });

        app.Send("go backup");
        // The export reports its file path on the share line, and the regex takes the run of
        // non-space characters after the label.
        var backup = Regex.Match(app.Send("tap Export"), @"\[share\] Biztonsági mentés: (\S+)").Groups[1].Value;
        Assert.Equal("Próba gyülekezet", BackupService.FromJson(File.ReadAllText(backup)).Profile!.Name);

        // Swaps the person so a restore is visible: the deleted id must come back and the new
        // person must disappear.
        await repo.DeletePersonAsync(kept.Id);
        await repo.SavePersonAsync(FieldServiceApp.Person("Új Ember"));
        var foreign = Path.Combine(app.Dir, "other.json");
        // Valid JSON, but with a different App value.
        File.WriteAllText(foreign, """{"App":"Other","FormatVersion":1,"People":[]}""");
        app.Send("file " + foreign);
        Assert.Contains("nem ennek az alkalmazásnak", app.Send("tap Import"));
        // The refusal happens before anything is wiped, so the new person is still there.
        Assert.Equal("Új Ember", Assert.Single(await repo.GetAllPeopleAsync()).DisplayName);

        app.Send("file " + backup);
        app.Send("tap Import");
        // The restore runs only after the confirmation is answered.
        Assert.Contains("Visszaállítva: 1 személy, 1 csoport", app.Send("answer Visszaállítás"));
        Assert.Equal(kept.Id, Assert.Single(await repo.GetAllPeopleAsync()).Id);
        Assert.Equal(2, (await repo.GetAllDutyTypesAsync()).Count);
        Assert.Single(await repo.GetAllPersonDutyTypeAssignmentsAsync());
        Assert.Single(await repo.GetAllFieldServiceMeetingTimesAsync());
        Assert.Equal("Próba gyülekezet", (await repo.GetCongregationProfileAsync())!.Name);
        // The restored event still points at the restored person's id, so ids survive the round
        // trip.
        Assert.Equal(kept.Id, Assert.Single(await repo.GetAllCongregationEventsAsync()).FieldServicePlan![0].HostId);
    }
}
