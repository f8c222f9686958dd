using System;
using System.Collections.Generic;
using Congregation.Core.Entities;

namespace Congregation.FieldService.Storage;

/// <summary>
/// Snapshot of every Field Service table, produced by <see cref="BackupService.ExportAsync"/>
/// and consumed by <see cref="BackupService.ImportAsync"/>.
/// </summary>
public sealed class BackupData
{
    /// <summary>
    /// Written by ExportAsync from AppPaths.BackupFormatVersion; FromJson refuses any other version.
    /// </summary>
    public int FormatVersion { get; set; }

    public string App { get; set; } = string.Empty;

    public DateTimeOffset CreatedAt { get; set; }

    public string CongregationName { get; set; } = string.Empty;

    public CongregationProfile? Profile { get; set; }

    /// <summary>The duty types the duty assignments point at.</summary>
    public List<DutyType> DutyTypes { get; set; } = [];

    public List<ServiceGroup> Groups { get; set; } = [];

    public List<Person> People { get; set; } = [];

    public List<PersonDutyTypeAssignment> DutyAssignments { get; set; } = [];

    public List<FieldServiceMeetingTime> MeetingTimes { get; set; } = [];

    public List<FieldServiceAssignment> Assignments { get; set; } = [];

    public List<UnavailabilityEntry> Unavailability { get; set; } = [];

    /// <summary>
    /// Holds only events of type CircuitOverseerVisit; no other event type is exported or restored.
    /// </summary>
    public List<CongregationEvent> CircuitOverseerVisits { get; set; } = [];
}
