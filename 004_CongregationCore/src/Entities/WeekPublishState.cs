namespace Congregation.Core.Entities;

// Per-week, per-area (module) publish flag.
public sealed class WeekPublishState
{
    /// <summary>
    /// One record per week start and module pair.
    /// </summary>
    public required Guid Id { get; init; }

    public required DateOnly WeekStart { get; set; }

    public required ScheduleModule Module { get; set; }

    public bool Published { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }

    public required Guid UpdatedBy { get; set; }

    /// <summary>
    /// Every schedule area that carries its own publish flag per week.
    /// </summary>
    public static readonly ScheduleModule[] AllAreas =
    [
        ScheduleModule.Chairman,
        ScheduleModule.AudioVideo,
        ScheduleModule.FieldService,
        ScheduleModule.Counselors,
        ScheduleModule.Maintenance,
        ScheduleModule.Service,
        ScheduleModule.PublicTalk,
    ];
}
