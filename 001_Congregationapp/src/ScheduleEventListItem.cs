namespace Congregation.App;

/// <summary>
/// List view model for Schedule Event.
/// Shows Id and date only for list display.
/// </summary>
public sealed record ScheduleEventListItem(
    Guid Id,
    string DateLabel);

/// <summary>
/// List view model for schedule slots (event assignments).
/// </summary>
public sealed record SlotListItem(
    string DutyTypeName,
    string AssignedPersonName,
    string StatusLabel);
