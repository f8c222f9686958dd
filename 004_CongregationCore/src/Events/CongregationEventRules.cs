/*
 * Answers week and date questions about special talks and congregation events, delegating date
 * derivation to CongregationEventSchedule and WeekPublishState. The talk tests all go through
 * TalkEventDate, so a talk without an event date never matches. A week is its first day plus six
 * days inclusive, an event ends at LastDay, and when several events match, the earliest start
 * wins.
 */
using System.Globalization;
using Congregation.Core.Entities;

namespace Congregation.Core.Events;

public static class CongregationEventRules
{
    public static DateOnly? SuggestedChairmanForWeek(
        IReadOnlyCollection<SpecialTalk> candidates,
        DateOnly weekStart)
    {
        // Eligible talks in the week, earliest first by the first non-null of SlotDate, ActualDate
        // and AnnouncedDate; the returned date comes from that same chain, not from TalkEventDate.
        var eligible = candidates
            .Where(c => c.EligibleAsChairmanForMidweek)
            .Where(c => TalkOnWeek(c, weekStart))
            .OrderBy(c => c.SlotDate ?? c.ActualDate ?? c.AnnouncedDate ?? weekStart)
            .FirstOrDefault();
        if (eligible is not null)
        {
            return eligible.SlotDate ?? eligible.ActualDate ?? eligible.AnnouncedDate ?? weekStart;
        }

        // With none in the week, the eligible talk with the latest SlotDate on or before weekStart
        // is passed through UsualHostGatheringDate; talks lacking a SlotDate are ignored here even
        // if they have other dates.
        return candidates
            .Where(c => c.EligibleAsChairmanForMidweek)
            .Where(c => c.SlotDate is { } d && d <= weekStart)
            .OrderByDescending(c => c.SlotDate)
            .Select(c => CongregationEventSchedule.UsualHostGatheringDate(c.SlotDate!.Value))
            .FirstOrDefault();
    }

    public static DateOnly? HostGatheringDate(SpecialTalk talk) =>
        CongregationEventSchedule.HostGatheringDate(TalkEventDate(talk));

    public static bool TalkOccursOnDate(SpecialTalk talk, DateOnly date)
    {
        var eventDate = TalkEventDate(talk);
        return eventDate is { } d && d == date;
    }

    public static bool TalkOccursOnWeek(SpecialTalk talk, DateOnly weekStart) =>
        TalkOnWeek(talk, weekStart);

    /// <summary>
    /// The host tests split on EligibleAsChairmanForMidweek, so no talk passes both: a midweek
    /// host's event date must map through UsualHostGatheringDate to weekStart, while a weekend
    /// host's must equal weekStart.
    /// </summary>
    public static bool TalkHostsMidweek(SpecialTalk talk, DateOnly weekStart) =>
        talk.EligibleAsChairmanForMidweek
        && TalkEventDate(talk) is { } d
        && CongregationEventSchedule.UsualHostGatheringDate(d) == weekStart;

    public static bool TalkHostsWeekend(SpecialTalk talk, DateOnly weekStart) =>
        !talk.EligibleAsChairmanForMidweek && TalkEventDate(talk) is { } d && d == weekStart;

    public static DateOnly? TalkEventDate(SpecialTalk talk) =>
        CongregationEventSchedule.TalkEventDate(talk);

    public static bool TalkOnWeek(SpecialTalk talk, DateOnly weekStart)
    {
        // Both ends are inclusive, so a Monday start covers the week through Sunday.
        var weekEnd = weekStart.AddDays(6);
        var d = TalkEventDate(talk);
        return d is { } date && date >= weekStart && date <= weekEnd;
    }

    /// <summary>The Monday of the date's week.</summary>
    public static DateOnly MondayOf(DateOnly date) => WeekPublishState.MondayOf(date);

    /// <summary>Last day of the event: the start day for single-day events, else EndDate or the start day.</summary>
    private static DateOnly LastDay(CongregationEvent e) =>
        e.SingleDay || e.EndDate is not { } end || end < e.StartDate ? e.StartDate : end;

    /// <summary>True when the event has a day within the Monday-based week.</summary>
    public static bool OverlapsWeek(CongregationEvent e, DateOnly monday) =>
        e.StartDate <= monday.AddDays(6) && LastDay(e) >= monday;

    /// <summary>
    /// Four types count as conventions; adding a type here changes which weeks ConventionForWeek
    /// reports.
    /// </summary>
    private static bool IsConvention(CongregationEventType type) => type is CongregationEventType.CircuitAssembly
        or CongregationEventType.RegionalConvention or CongregationEventType.Convention or CongregationEventType.ConventionWeek;

    /// <summary>A circuit assembly or convention overlapping the week: that week has no meetings.</summary>
    public static CongregationEvent? ConventionForWeek(IEnumerable<CongregationEvent> events, DateOnly monday) =>
        events.Where(e => IsConvention(e.Type) && OverlapsWeek(e, monday)).MinBy(e => e.StartDate);

    /// <summary>
    /// The earliest-starting visit with any day in the week, or null when none overlaps.
    /// </summary>
    public static CongregationEvent? CircuitOverseerForWeek(IEnumerable<CongregationEvent> events, DateOnly monday) =>
        events.Where(e => e.Type == CongregationEventType.CircuitOverseerVisit && OverlapsWeek(e, monday)).MinBy(e => e.StartDate);

    /// <summary>
    /// The date must lie from StartDate through LastDay inclusive, so a visit whose EndDate
    /// precedes its start counts only on that start day.
    /// </summary>
    public static CongregationEvent? CircuitOverseerForDate(IEnumerable<CongregationEvent> events, DateOnly date) =>
        events.Where(e => e.Type == CongregationEventType.CircuitOverseerVisit && e.StartDate <= date && LastDay(e) >= date)
            .MinBy(e => e.StartDate);

    /// <summary>The field-service notice shown in place of the visit's regular meetings.</summary>
    public static string FieldServiceCoVisitNotice(CongregationEvent e)
    {
        // The start is written as yyyy.MM.dd., followed by a dash and the last day as MM.dd. only
        // for multi-day events.
        var dates = e.StartDate.ToString("yyyy.MM.dd.", CultureInfo.InvariantCulture) + (LastDay(e) > e.StartDate ? " – " + LastDay(e).ToString("MM.dd.", CultureInfo.InvariantCulture) : "");
        // A blank overseer name omits the parentheses; otherwise the trimmed name goes inside
        // them.
        var who = string.IsNullOrWhiteSpace(e.CircuitOverseerName) ? "" : " (" + e.CircuitOverseerName.Trim() + ")";
        return $"Körzetfelvigyázói látogatás{who}, {dates}: a szántóföldi szolgálati összejövetelek a látogatás programja szerint lesznek.";
    }
}
