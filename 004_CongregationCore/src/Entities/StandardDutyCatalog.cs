/*
 * Provides a fixed, ordered list of the standard weekend duties, each pairing a section with a
 * name; callers read it through Items, and the class never changes the list after static
 * initialization.
 */
namespace Congregation.Core.Entities;

/// <summary>
/// The standard duties shared by the weekend events, in their display order.
/// </summary>
public static class StandardDutyCatalog
{
    /// <summary>
    /// Record equality compares both Section and Name, and a name such as "Bible Reading" repeats
    /// across four sections, so only the pair identifies a duty.
    /// </summary>
    public sealed record StandardDuty(DutySection Section, string Name);

    /// <summary>
    /// Entries are grouped by program part, keeping each part's Microphone, Video, Driver and
    /// RequestMic duties together; names built with nameof take the ProgramPart member names as
    /// written, so renaming those members changes these duty names.
    /// </summary>
    private static readonly IReadOnlyList<StandardDuty> s_items =
    [
        new(DutySection.Snack, "Welcome"),
        new(DutySection.Snack, "Dessert"),
        new(DutySection.Snack, "Coffee"),
        new(DutySection.Chair, "Opening comments"),
        new(DutySection.Microphone, "Watchtower Conductor (15 min.)"),
        new(DutySection.Video, nameof(ProgramPart.Watchtower)),
        new(DutySection.Driver, nameof(ProgramPart.Watchtower)),
        new(DutySection.RequestMic, nameof(ProgramPart.Watchtower)),
        new(DutySection.Microphone, "Bible Reading"),
        new(DutySection.Video, "Bible Reading"),
        new(DutySection.Driver, "Bible Reading"),
        new(DutySection.RequestMic, "Bible Reading"),
        new(DutySection.Microphone, nameof(ProgramPart.WtStudy)),
        new(DutySection.Video, nameof(ProgramPart.WtStudy)),
        new(DutySection.Driver, nameof(ProgramPart.WtStudy)),
        new(DutySection.RequestMic, nameof(ProgramPart.WtStudy)),
        new(DutySection.Microphone, "Concluding talk"),
        new(DutySection.Video, "Concluding talk"),
        new(DutySection.Driver, "Concluding talk"),
        new(DutySection.RequestMic, "Concluding talk"),
        new(DutySection.Chair, "Concluding comments")
    ];

    /// <summary>
    /// Returns the same shared list instance on every read.
    /// </summary>
    public static IReadOnlyList<StandardDuty> Items
    {
        get => s_items;
    }
}
