namespace Congregation.FieldService.Pages;

using System;

/// <summary>
/// One auto-assignment run: which month to fill, which roles to assign, and whether
/// already-filled slots are kept.
/// </summary>
public sealed record AutoAssignOptions(
    DateOnly Month,
    bool Conductor,
    bool Host,
    bool Technician,
    bool KeepExisting);
