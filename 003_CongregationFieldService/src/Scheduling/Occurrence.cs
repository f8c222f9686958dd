/*
 * Immutable value holding one occurrence's conductor, host or Kingdom Hall flag, technician, note
 * and combined flag.
 */
using System;

namespace Congregation.FieldService.Scheduling;

public readonly record struct Occurrence(
    Guid? ConductorId,
    Guid? HostId,
    bool HostIsKingdomHall,
    Guid? TechnicianId,
    string? Note,
    bool Combined);
