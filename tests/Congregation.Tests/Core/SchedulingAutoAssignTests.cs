using Congregation.Core.Entities;
using Congregation.Core.Scheduling;

namespace Congregation.Tests.Core;

public class SchedulingAutoAssignTests
{
    [Fact]
    public void Rotation_FairEligibleAvailable_KeepsExisting()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), notEligible = Guid.NewGuid();
        Guid[] pool = [a, b, c];
        DateOnly start = new(2026, 3, 2);
        // Past: a conducted a week ago, b two weeks ago, c never.
        FieldServiceAssignment Past(int days, Guid who) => new()
        {
            Date = start.AddDays(-days), StartTime = new TimeOnly(9, 30), ConductorId = who, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
        };
        Dictionary<Guid, DateOnly> last = new(), hosts = new(), techs = new();
        FieldServiceAutoAssign.SeedLast([Past(7, a), Past(14, b), Past(21, a)], last, hosts, techs);
        Assert.Equal(start.AddDays(-7), last[a]);
        Dictionary<Guid, int> counts = new();
        UnavailabilityEntry[] away = [new() { Id = Guid.NewGuid(), PersonId = b, DateRangeStart = start.AddDays(14), DateRangeEnd = start.AddDays(16) }];

        // Week 1 keeps its existing conductor (a): counted like a pick.
        FieldServiceAutoAssign.Inc(counts, a);
        FieldServiceAutoAssign.NoteLast(last, a, start);
        List<Guid?> picks = [a];
        for (int w = 1; w < 6; w++)
        {
            DateOnly date = start.AddDays(7 * w);
            Guid? pick = FieldServiceAutoAssign.Pick(pool, date, away, counts, last);
            FieldServiceAutoAssign.Inc(counts, pick);
            FieldServiceAutoAssign.NoteLast(last, pick, date);
            picks.Add(pick);
        }
        // Fewest uses first, longest since last among equals; b is away in week 3, so a (used longer ago than c).
        Assert.Equal([a, c, a, b, c, b], picks);
        Assert.DoesNotContain(notEligible, picks.Cast<Guid>());
        // Already taken that day, or nobody left.
        Assert.Equal(b, FieldServiceAutoAssign.Pick(pool, start, away, counts, taken: new HashSet<Guid> { a, c }));
        Assert.Null(FieldServiceAutoAssign.Pick([b], start.AddDays(15), away, counts));
    }
}
