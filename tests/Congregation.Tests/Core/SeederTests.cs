/*
 * Runs each seeder against a fresh repository in its own temp folder. The public talk demo seeder
 * fills past Sundays, skips dates that already hold a meeting, does nothing when run again and
 * clears only what it added. The sample seeder writes a whole congregation whose rows carry
 * recognisable sample ids, and PurgeSampleDataAsync removes every such row.
 */
using Congregation.Core.Entities;
using Congregation.Core.MeetingWorkbook;
using Congregation.Core.Storage;

namespace Congregation.Tests.Core;

public class SeederTests
{
    /// <summary>
    /// Sets up without the shared fixture. ClearAllPools releases pooled connections after
    /// disposal, so no handle keeps the database file open when the folder is deleted.
    /// </summary>
    static async Task InRepo(Func<SqliteCongregationRepository, string, Task> body)
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        var repo = new SqliteCongregationRepository(Path.Combine(dir, "c.db"), new byte[32]);
        try
        {
            await repo.InitializeAsync();
            await body(repo, dir);
        }
        finally
        {
            await repo.DisposeAsync();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public Task Public_talk_demo_seed_then_clear_keeps_own_data() => InRepo(async (repo, _) =>
    {
        var own = new DateOnly(2024, 6, 2);
        // A meeting the user saved on a Sunday before seeding, which the demo data must neither
        // overwrite nor remove.
        await repo.SavePublicTalkMeetingAsync(new PublicTalkMeeting { Date = own, SpeakerNameOverride = "Saját", UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        var seeded = await PublicTalkDemoSeeder.SeedAsync(repo);
        var meetings = await repo.GetAllPublicTalkMeetingsAsync();
        // The bounds of 208 to 213 allow four years of 52 or 53 Sundays each, plus the user's
        // meeting.
        Assert.InRange(meetings.Count, 52 * 4, 53 * 4 + 1);
        Assert.All(meetings, m => Assert.Equal(DayOfWeek.Sunday, m.Date.DayOfWeek));
        Assert.Equal("Saját", meetings.Single(m => m.Date == own).SpeakerNameOverride);
        // The summary counts every meeting except the user's, so the occupied date was skipped
        // rather than seeded.
        Assert.Contains($"{meetings.Count - 1} múltbeli vasárnap", seeded);
        Assert.Equal(8, (await repo.GetAllSpeakersAsync()).Count);
        // Seeding a second time adds no past Sundays.
        Assert.Contains("0 múltbeli vasárnap", await PublicTalkDemoSeeder.SeedAsync(repo));

        // Clearing reports exactly what the first seed added.
        Assert.Equal($"Demo adatok törölve: {meetings.Count - 1} beosztás, 8 előadó, 3 gyülekezet.", await PublicTalkDemoSeeder.ClearAsync(repo));
        Assert.Equal([own], (await repo.GetAllPublicTalkMeetingsAsync()).Select(m => m.Date));
        Assert.Empty(await repo.GetAllSpeakersAsync());
        Assert.Empty(await repo.GetAllExternalCongregationsAsync());
    });

    [Fact]
    public Task Sample_seed_then_purge_leaves_nothing_sample() => InRepo(async (repo, dir) =>
    {
        var prefs = new AppPreferences(Path.Combine(dir, "prefs.json"));
        // The workbook source is unreachable: the sample is written without it.
        prefs.Set(MeetingWorkbookWebImporter.BaseUrlKey, "http://127.0.0.1:9/pm/");
        await SampleDataSeeder.SeedAsync(repo, new MeetingWorkbookWebImporter(prefs));

        Assert.Equal(SampleDataSeeder.CongregationName, (await repo.GetCongregationProfileAsync())!.Name);
        var people = await repo.GetAllPeopleAsync();
        Assert.Equal(73, people.Count);
        Assert.All(people, p => Assert.True(SampleDataSeeder.IsSampleRowId(p.Id)));
        var times = await repo.GetAllFieldServiceMeetingTimesAsync();
        // The seeded meeting times are exactly the seeder's own id list, compared without regard
        // to order.
        Assert.Equal(SampleDataSeeder.FieldServiceSeedMeetingTimeIds.Order(), times.Select(t => t.Id).Order());
        var today = DateOnly.FromDateTime(DateTime.Today);
        var slots = await repo.GetFieldServiceAssignmentsInRangeAsync(today.AddDays(-7), today.AddDays(21));
        Assert.Equal(10, slots.Count);
        // No slot is a leftover when checked against the seeded times, yet every slot is one when
        // checked against an empty list, so each slot belongs to a seeded meeting time.
        Assert.DoesNotContain(slots, a => SampleDataSeeder.IsLeftoverSampleFieldServiceSlot(a.Date, a.StartTime, times));
        Assert.All(slots, a => Assert.True(SampleDataSeeder.IsLeftoverSampleFieldServiceSlot(a.Date, a.StartTime, [])));
        // There is one life and ministry meeting in the week around today, with six parts, even
        // though the workbook source could not be reached.
        Assert.Equal(6, (await repo.GetLifeAndMinistryMeetingsInRangeAsync(today.AddDays(-7), today.AddDays(7))).Single().Parts.Count);
        Assert.NotNull(await repo.GetTerritoryImageAsync(SampleDataSeeder.Id("territory-map", 1)));

        await repo.PurgeSampleDataAsync();
        var profile = await repo.GetCongregationProfileAsync();
        Assert.True(profile is null || !SampleDataSeeder.IsSampleRowId(profile.Id));
        // Collects the ids from every table the sample touches, including event slots and meeting
        // parts, to check that none survives the purge.
        var left = (await repo.GetAllPeopleAsync()).Select(p => p.Id)
            .Concat((await repo.GetAllServiceGroupsAsync()).Select(g => g.Id))
            .Concat((await repo.GetAllFieldServiceMeetingTimesAsync()).Select(t => t.Id))
            .Concat((await repo.GetAllSpeakersAsync()).Select(s => s.Id))
            .Concat((await repo.GetAllPublicTalkOutlinesAsync()).Select(o => o.Id))
            .Concat((await repo.GetAllSpeakerAwayEngagementsAsync()).Select(e => e.Id))
            .Concat((await repo.GetAllNotificationsAsync()).Select(n => n.Id))
            .Concat((await repo.GetAllTerritoryBoundariesAsync()).Select(b => b.Id))
            .Concat((await repo.GetAllTerritoriesAsync()).Select(t => t.Id))
            .Concat((await repo.GetScheduleEventsInRangeAsync(today.AddDays(-30), today.AddDays(30))).SelectMany(e => e.Slots.Select(s => s.Id).Append(e.Id)))
            .Concat((await repo.GetLifeAndMinistryMeetingsInRangeAsync(today.AddDays(-30), today.AddDays(30))).SelectMany(m => m.Parts.Select(p => p.Id)));
        Assert.DoesNotContain(left, SampleDataSeeder.IsSampleRowId);
    });
}
