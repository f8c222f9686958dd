namespace Congregation.FieldService.Pages;

using System;

/// <summary>
/// One visit as a list row: its range and its overseer. The id is kept for the creation step.
/// </summary>
public sealed record VisitRow(Guid Id, string RangeLabel, string OverseerLabel);
