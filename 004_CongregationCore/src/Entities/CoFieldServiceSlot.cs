namespace Congregation.Core.Entities;

/// <summary>
/// One field-service slot of a congregation event: the day, the
/// meeting time and the host.
/// </summary>
public sealed record CoFieldServiceSlot(
    DayOfWeek Day,
    TimeOnly Time,
    Guid? HostId,
    bool HostIsKingdomHall = false);
