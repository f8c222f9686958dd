namespace Congregation.Core.Events;

/// <summary>
/// A special talk as the event rules read it: its possible dates and whether it takes the
/// midweek chairman's place.
/// </summary>
public sealed class SpecialTalk
{
    public bool EligibleAsChairmanForMidweek { get; set; }
    public DateOnly? SlotDate { get; set; }
    public DateOnly? ActualDate { get; set; }
    public DateOnly? AnnouncedDate { get; set; }
}

/// <summary>
/// Date rules of special talks: the talk's date and the week (Monday) of the gathering that hosts it.
/// </summary>
public static class CongregationEventSchedule
{
    /// <summary>The Monday of the date's week.</summary>
    public static DateOnly? UsualHostGatheringDate(DateOnly date) => CongregationEventRules.MondayOf(date);

    public static DateOnly? HostGatheringDate(DateOnly? eventDate) =>
        eventDate is { } d ? UsualHostGatheringDate(d) : null;

    /// <summary>Slot date first, then the actual, then the announced date.</summary>
    public static DateOnly? TalkEventDate(SpecialTalk talk) =>
        talk.SlotDate ?? talk.ActualDate ?? talk.AnnouncedDate;
}
