namespace Congregation.App;

/// <summary>Assignments for one field service occurrence, with a common <see cref="Note"/>, a <see cref="Published"/> flag and a same-day merge flag <see cref="Combined"/>.</summary>
public readonly record struct FieldServiceOccurrence(
    Guid? ConductorId,
    Guid? HostId,
    Guid? TechnicianId,
    string Note,
    bool Published = false,
    bool Combined = false);
