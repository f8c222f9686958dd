using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.FieldService.Storage;

/// <summary>
/// Pulls every row from the Field-Service-only repository into a <see cref="BackupData"/>
/// object, and writes such an object back into a repository.
/// </summary>
public static class BackupService
{
    /// <summary>
    /// Assignments, unavailability and visits are exported only for today minus three years to
    /// today plus one year. Rows outside that window are lost after a restore.
    /// </summary>
    private static readonly int YearsBack = 3;
    private static readonly int YearsForward = 1;

    public static async Task<BackupData> ExportAsync(
        ICongregationRepository repository,
        CancellationToken cancellationToken = default)
    {
        // Today is the device's local date, so the window edges shift with the time zone. For
        // example, on 2024-05-10 the window is 2021-05-10 to 2025-05-10.
        ArgumentNullException.ThrowIfNull(repository);

        var today = DateOnly.FromDateTime(DateTime.Today);

        return new BackupData
        {
            FormatVersion = AppPaths.BackupFormatVersion,
            App = AppPaths.ApkName,
            CreatedAt = DateTimeOffset.UtcNow,
            Profile = await repository
                .GetCongregationAsync(cancellationToken)
                .ConfigureAwait(false),
            Groups = [.. await repository
                .GetServiceGroupsAsync(cancellationToken)
                .ConfigureAwait(false)],
            People = [.. await repository
                .GetPeopleAsync(cancellationToken)
                .ConfigureAwait(false)],
            DutyAssignments = [.. await repository
                .GetPersonDutyTypeAssignmentsAsync(cancellationToken)
                .ConfigureAwait(false)],
            MeetingTimes = [.. await repository
                .GetFieldServiceMeetingTimesAsync(cancellationToken)
                .ConfigureAwait(false)],
            Assignments = [.. await repository
                .GetFieldServiceAssignmentsAsync(
                    today.AddYears(-YearsBack),
                    today.AddYears(YearsForward),
                    cancellationToken)
                .ConfigureAwait(false)],
            Unavailability = [.. await repository
                .GetUnavailabilityEntriesAsync(
                    today.AddYears(-YearsBack),
                    today.AddYears(YearsForward),
                    cancellationToken)
                .ConfigureAwait(false)],
            CircuitOverseerVisits = [.. (await repository
                .GetEventsAsync(
                    today.AddYears(-YearsBack),
                    today.AddYears(YearsForward),
                    cancellationToken)
                .ConfigureAwait(false))
                .Where(e => e.EventType == CongregationEventType.CircuitOverseerVisit)],
        };
    }

    /// <summary>
    /// Imports a backup into the local database. Wipes existing rows and repopulates
    /// from the backup payload.
    /// </summary>
    public static async Task ImportAsync(
        ICongregationRepository repository,
        BackupData data,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(data);

        // Every existing row is cleared before any save, so a failure or cancellation partway
        // through leaves a partly restored database.
        await repository
            .ClearAllAsync(cancellationToken)
            .ConfigureAwait(false);

        // A backup without a profile leaves the congregation profile empty after the clear.
        if (data.Profile is not null)
        {
            await repository
                .SaveCongregationAsync(data.Profile, cancellationToken)
                .ConfigureAwait(false);
        }

        // The order is groups, then people, then duty assignments, meeting times, assignments,
        // unavailability and visits, so that rows come before the rows that refer to them.
        foreach (var group in data.Groups)
        {
            await repository
                .SaveServiceGroupAsync(group, cancellationToken)
                .ConfigureAwait(false);
        }

        foreach (var person in data.People)
        {
            await repository
                .SavePersonAsync(person, cancellationToken)
                .ConfigureAwait(false);
        }

        foreach (var assignment in data.DutyAssignments)
        {
            await repository
                .SavePersonDutyTypeAssignmentAsync(assignment, cancellationToken)
                .ConfigureAwait(false);
        }

        foreach (var meetingTime in data.MeetingTimes)
        {
            await repository
                .SaveFieldServiceMeetingTimeAsync(meetingTime, cancellationToken)
                .ConfigureAwait(false);
        }

        foreach (var record in data.Assignments)
        {
            await repository
                .SaveFieldServiceAssignmentAsync(record, cancellationToken)
                .ConfigureAwait(false);
        }

        foreach (var entry in data.Unavailability)
        {
            await repository
                .SaveUnavailabilityEntryAsync(entry, cancellationToken)
                .ConfigureAwait(false);
        }

        foreach (var visit in data.CircuitOverseerVisits)
        {
            await repository
                .SaveEventAsync(visit, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
