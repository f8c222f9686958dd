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

    /// <summary>The Monday of the date's week; publish rows are keyed by it.</summary>
    public static DateOnly MondayOf(DateOnly date) => date.AddDays(-(((int)date.DayOfWeek + 6) % 7));

    /// <summary>
    /// The same id for the same week and area on every device, so rows made apart merge on sync.
    /// </summary>
    public static Guid MakeId(DateOnly monday, ScheduleModule module) =>
        new(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(
            FormattableString.Invariant($"WeekPublishState|{monday:yyyy-MM-dd}|{module}"))));

    /// <summary>
    /// The task area whose publish flag gates a meeting-task duty: technicians go with audio/video,
    /// attendants, microphones and the gate with the attendants; other duties have no area.
    /// </summary>
    public static ScheduleModule? TaskAreaForDuty(string dutyName)
    {
        var n = dutyName.Trim();
        if (n.Contains("technikus", StringComparison.OrdinalIgnoreCase)) return ScheduleModule.TasksAudioVideo;
        if (n.StartsWith("Rendez", StringComparison.OrdinalIgnoreCase) || n.StartsWith("Mikrofon", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("Kapu", StringComparison.OrdinalIgnoreCase)) return ScheduleModule.TasksAttendant;
        return null;
    }
}
