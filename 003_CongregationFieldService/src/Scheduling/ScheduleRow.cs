/*
 * One line of the field-service schedule. Date and StartTime key its stored assignment, the labels
 * are fixed when the row is created, and Conductor, Host and Technician change on assignment. A
 * notice row stands for a circuit overseer visit.
 */
using System;

namespace Congregation.FieldService.Scheduling;

/// <summary>One meeting of the field-service schedule with its assigned people.</summary>
public sealed class ScheduleRow
{
    public required DateOnly Date { get; init; }
    public required TimeOnly StartTime { get; init; }
    public required string DateLabel { get; init; }
    public required string TimeLabel { get; init; }
    public required string Groups { get; init; }
    public string? Conductor { get; set; }
    public string? Host { get; set; }
    public string? Technician { get; set; }
    public bool IsCoVisitNotice { get; init; }
    public string? CoVisitMessage { get; init; }
    public bool IsNext { get; set; }
}
