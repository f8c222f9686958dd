/*
 * Tests the week and date rules for congregation events: finding a week's Monday, matching
 * convention-kind events to a week, deciding overlap with a week, and finding a circuit overseer
 * visit by week or by day along with its field service notice. Every date is an offset from one
 * fixed Monday, so each week boundary is explicit.
 */
using Congregation.Core.Entities;
using Congregation.Core.Events;

namespace Congregation.Tests.Core;

public class CongregationEventRulesTests
{
    /// <summary>
    /// The event's name is its type's name and its audit fields are fixed, so each assertion
    /// depends only on the type, the dates and the single-day flag.
    /// </summary>
    private static CongregationEvent Ev(CongregationEventType type, DateOnly start, DateOnly? end = null, bool single = false) => new()
    {
        Id = Guid.NewGuid(), Type = type, Name = type.ToString(), StartDate = start, EndDate = end, SingleDay = single,
        UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
    };

    private static readonly DateOnly Monday = new(2025, 5, 12);

    [Fact]
    public void Monday_of_any_day_is_the_start_of_its_week()
    {
        Assert.Equal(Monday, CongregationEventRules.MondayOf(Monday));
        Assert.Equal(Monday, CongregationEventRules.MondayOf(Monday.AddDays(6)));   // Sunday
        Assert.Equal(Monday.AddDays(7), CongregationEventRules.MondayOf(Monday.AddDays(7)));
    }

    [Fact]
    public void Convention_week_is_found_only_for_convention_kinds_overlapping_the_week()
    {
        // The convention covers days 4–6 of the first week. The single-day assembly falls on day
        // 13, the Sunday of the second week, and still counts as a convention kind there. The
        // third week has none. The memorial overlaps week one but is not a convention kind.
        var convention = Ev(CongregationEventType.Convention, Monday.AddDays(4), Monday.AddDays(6));
        var assembly = Ev(CongregationEventType.CircuitAssembly, Monday.AddDays(13), single: true);
        var memorial = Ev(CongregationEventType.MemorialService, Monday.AddDays(2));
        var events = new[] { convention, assembly, memorial };

        Assert.Same(convention, CongregationEventRules.ConventionForWeek(events, Monday));
        Assert.Same(assembly, CongregationEventRules.ConventionForWeek(events, Monday.AddDays(7)));
        Assert.Null(CongregationEventRules.ConventionForWeek(events, Monday.AddDays(14)));
        Assert.True(CongregationEventRules.OverlapsWeek(memorial, Monday));
        // A single-day event ignores a stray end date; a multi-day one reaches into the next week.
        Assert.False(CongregationEventRules.OverlapsWeek(Ev(CongregationEventType.Other, Monday.AddDays(6), Monday.AddDays(9), single: true), Monday.AddDays(7)));
        Assert.True(CongregationEventRules.OverlapsWeek(Ev(CongregationEventType.Other, Monday.AddDays(6), Monday.AddDays(9)), Monday.AddDays(7)));
        Assert.Equal("Convention", CongregationEventTypes.Label(CongregationEventType.Convention));
    }

    [Fact]
    public void Circuit_overseer_visit_covers_its_days_and_weeks_and_gives_the_field_service_notice()
    {
        var visit = Ev(CongregationEventType.CircuitOverseerVisit, Monday.AddDays(1), Monday.AddDays(6));
        visit.CircuitOverseerName = "Kiss Péter";
        var events = new[] { visit, Ev(CongregationEventType.Other, Monday) };

        // The visit covers days 1–6, so the week lookup finds it only in week one. The date lookup
        // misses day 0 and hits day 6 because the end date is inclusive. The Other event on day 0
        // is never taken for a visit.
        Assert.Same(visit, CongregationEventRules.CircuitOverseerForWeek(events, Monday));
        Assert.Null(CongregationEventRules.CircuitOverseerForWeek(events, Monday.AddDays(7)));
        Assert.Null(CongregationEventRules.CircuitOverseerForDate(events, Monday));
        Assert.Same(visit, CongregationEventRules.CircuitOverseerForDate(events, Monday.AddDays(6)));
        var notice = CongregationEventRules.FieldServiceCoVisitNotice(visit);
        Assert.Contains("Kiss Péter", notice);
        // The notice writes the start date with its year and the end date as month and day only.
        Assert.Contains("2025.05.13. – 05.18.", notice);
    }
}
