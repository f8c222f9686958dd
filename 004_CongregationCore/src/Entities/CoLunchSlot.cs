namespace Congregation.Core.Entities;

/// <summary>
/// One lunch slot: the person responsible on a given day of the event.
/// </summary>
public sealed record CoLunchSlot(DayOfWeek Day, Guid? PersonId);
