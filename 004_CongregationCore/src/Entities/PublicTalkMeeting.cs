namespace Congregation.Core.Entities;

/// <summary>
/// One future meeting's public talk assignment. Speaker is null for "no speaker / covering
/// of another meeting" rows.
/// Outline is optional — some weeks only have a testimoney or purely name/title —
/// and its text can diverge from the standard outline title without
/// changing <see cref="OutlineId"/> (the outline number stays the link for polling/frequency).
/// </summary>
public sealed class PublicTalkMeeting
{
    /// <summary>
    /// Init-only, so a row's date cannot change after creation; moving a meeting means making a new
    /// row.
    /// </summary>
    public required DateOnly Date { get; init; }

    /// <summary>
    /// Null for rows where SpeakerNameOverride carries the text instead, such as a week with no
    /// speaker.
    /// </summary>
    public Guid? SpeakerId { get; set; }

    /// <summary>e.g. "no speaker", "our brothers and our good sisters" — rows with no matching Person.</summary>
    public string? SpeakerNameOverride { get; set; }

    /// <summary>
    /// Null when the week has no outline; OutlineTitleOverride may still supply text, and the
    /// outline number stays the link for frequency counts.
    /// </summary>
    public Guid? OutlineId { get; set; }

    /// <summary>Text that differs from (or substitutes for) the standard outline title.</summary>
    public string? OutlineTitleOverride { get; set; }

    /// <summary>
    /// Null when no song is recorded for the week.
    /// </summary>
    public int? SongNumber { get; set; }

    /// <summary>The chairman isn't always the same person as the speaker.</summary>
    public Guid? ChairmanId { get; set; }

    /// <summary>The reader isn't always the same person as the speaker.</summary>
    public Guid? ReaderId { get; set; }

    /// <summary>Often a different brother than either the speaker or the chairman.</summary>
    public Guid? ClosingPrayerId { get; set; }

    /// <summary>The congregation meal host for this meeting.</summary>
    public Guid? HostId { get; set; }

    /// <summary>The matching <c>MealHostRequest</c>, once one has been generated for this meeting.</summary>
    public Guid? HostRequestId { get; set; }

    /// <summary>Mirrors the linked <c>MealHostRequest</c>'s status for display.</summary>
    public MealHostRequestStatus HostRequestStatus { get; set; }

    /// <summary>The host's note on a Decline — carried here too so it's visible without joining.</summary>
    public string? HostResponseNote { get; set; }

    /// <summary>Set once the one-week reminder has been sent, so it isn't sent twice.</summary>
    public bool ReminderSent { get; set; }

    /// <summary>
    /// Free-text notes for the meeting; the host's decline note is kept separately in
    /// HostResponseNote.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>Set when this Date is really a special occasion rather than a normal week.</summary>
    public string? SpecialLabel { get; set; }

    /// <summary>
    /// Settable so each edit can refresh it together with UpdatedBy.
    /// </summary>
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
