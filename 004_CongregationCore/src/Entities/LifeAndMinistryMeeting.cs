/*
 * Holds one week's program, keyed by an init-only WeekStart, with optional songs, three role slots
 * (each an optional person Id plus a free-text note), a draft flag, audit stamps, and a list of
 * parts, each placed by Ordinal and MeetingSection.
 */
using Congregation.Core.MeetingWorkbook;

namespace Congregation.Core.Entities;

public sealed class LifeAndMinistryMeeting
{
    public required DateOnly WeekStart { get; init; }
    public string? WeekLabel { get; set; }
    public string? BibleReading { get; set; }
    public int? OpeningSong { get; set; }
    public int? MiddleSong { get; set; }
    public int? ClosingSong { get; set; }
    public Guid? ChairmanId { get; set; }
    public Guid? OpeningPrayerId { get; set; }
    public Guid? ClosingPrayerId { get; set; }
    public string? ChairmanNote { get; set; }
    public string? OpeningPrayerNote { get; set; }
    public string? ClosingPrayerNote { get; set; }
    public bool IsDraft { get; set; }
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
    /// <summary>
    /// Starts empty rather than null; each part's own WeekStart stays settable and this code does
    /// not keep it in step with the meeting.
    /// </summary>
    public List<LifeAndMinistryPart> Parts { get; set; } = [];
}

public sealed class LifeAndMinistryPart
{
    public required Guid Id { get; init; }
    public required DateOnly WeekStart { get; set; }
    public int Ordinal { get; set; }
    public MeetingSection Section { get; set; }
    public int? Number { get; set; }
    public string? PartType { get; set; }
    /// <summary>
    /// Defaults to an empty string, so Title is never null.
    /// </summary>
    public string Title { get; set; } = "";
    public int? Minutes { get; set; }
    public Guid? AssigneeId { get; set; }
    public Guid? AssistantId { get; set; }
    public string? AssigneeNote { get; set; }
    public string? AssistantNote { get; set; }
}
