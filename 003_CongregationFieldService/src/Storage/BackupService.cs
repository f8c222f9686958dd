/*
 * Copies the Field Service tables out of a repository into a BackupData snapshot and back, with
 * JSON text in between. ExportAsync reads each table in turn, ToJson and FromJson convert the
 * snapshot and check the app name and format version, and ImportAsync empties the tables through
 * ClearAllAsync before saving the rows back. Clearing deletes tables in the reverse of the order
 * import saves them, so duty assignments, which refer to people and duty types, and people, who
 * refer to groups, are removed before their targets and saved after them.
 */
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
    /// The export window runs from three years before today to one year after. For a today on 29
    /// February, AddYears lands on 28 February of the target year.
    /// </summary>
    private static readonly int YearsBack = 3;
    private static readonly int YearsForward = 1;

    /// <summary>
    /// The repository calls are awaited one after another, not in parallel. The profile is read
    /// first so its name can also fill CongregationName.
    /// </summary>
    public static async Task<BackupData> ExportAsync(
        ICongregationRepository repository,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);

        // DateTime.Today is the device's local date, so the window follows local midnight, not
        // UTC.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Both ends of the window are inclusive in the filters below.
        DateOnly from = today.AddYears(-YearsBack), to = today.AddYears(YearsForward);
        var profile = await repository
            .GetCongregationProfileAsync(cancellationToken)
            .ConfigureAwait(false);

        // Unavailability entries are kept when they overlap the window at all: an entry ending
        // exactly on from is kept. Circuit overseer visits are tested only on StartDate, so a
        // visit starting one day before from is left out even if it runs into the window. Without
        // a profile, CongregationName is an empty string.
        return new BackupData
        {
            FormatVersion = AppPaths.BackupFormatVersion,
            App = AppPaths.ApkName,
            CreatedAt = DateTimeOffset.UtcNow,
            CongregationName = profile?.Name ?? string.Empty,
            Profile = profile,
            DutyTypes = [.. await repository
                .GetAllDutyTypesAsync(cancellationToken)
                .ConfigureAwait(false)],
            Groups = [.. await repository
                .GetAllServiceGroupsAsync(cancellationToken)
                .ConfigureAwait(false)],
            People = [.. await repository
                .GetAllPeopleAsync(cancellationToken)
                .ConfigureAwait(false)],
            DutyAssignments = [.. await repository
                .GetAllPersonDutyTypeAssignmentsAsync(cancellationToken)
                .ConfigureAwait(false)],
            MeetingTimes = [.. await repository
                .GetAllFieldServiceMeetingTimesAsync(cancellationToken)
                .ConfigureAwait(false)],
            Assignments = [.. await repository
                .GetFieldServiceAssignmentsInRangeAsync(from, to, cancellationToken)
                .ConfigureAwait(false)],
            Unavailability = [.. (await repository
                .GetAllUnavailabilityAsync(cancellationToken)
                .ConfigureAwait(false))
                .Where(u => u.DateRangeEnd >= from && u.DateRangeStart <= to)],
            CircuitOverseerVisits = [.. (await repository
                .GetAllCongregationEventsAsync(cancellationToken)
                .ConfigureAwait(false))
                .Where(e => e.Type == CongregationEventType.CircuitOverseerVisit && e.StartDate >= from && e.StartDate <= to)],
        };
    }

    /// <summary>The backup as the JSON file holds it.</summary>
    public static string ToJson(BackupData data) =>
        System.Text.Json.JsonSerializer.Serialize(data, BackupJsonContext.Default.BackupData);

    /// <summary>
    /// Reads a backup file; anything that is not a backup of this app and format is refused with
    /// an <see cref="InvalidDataException"/>.
    /// </summary>
    public static BackupData FromJson(string json)
    {
        BackupData? data;
        try
        {
            // Deserialize returns null for the JSON literal null, which the check below refuses. A
            // null json argument raises ArgumentNullException, which is not caught here.
            data = System.Text.Json.JsonSerializer.Deserialize(json, BackupJsonContext.Default.BackupData);
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Only malformed JSON reaches this branch; the JsonException is kept as the inner
            // exception.
            throw new InvalidDataException("A fájl nem biztonsági mentés.", ex);
        }
        // Well-formed JSON of another shape still fails here: a missing App field keeps its empty
        // default and does not match.
        if (data is null || data.App != AppPaths.ApkName || data.FormatVersion != AppPaths.BackupFormatVersion)
            throw new InvalidDataException("A fájl nem ennek az alkalmazásnak a biztonsági mentése.");
        return data;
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

        // Clearing runs before any save. If a later save throws, the deleted rows are not restored
        // by this method.
        await ClearAllAsync(repository, cancellationToken).ConfigureAwait(false);

        // A backup without a profile keeps the current profile (the clear leaves it in place).
        if (data.Profile is not null)
        {
            await repository
                .SaveCongregationProfileAsync(data.Profile, cancellationToken)
                .ConfigureAwait(false);
        }

        // Duty types go in before the duty assignments that refer to them.
        foreach (var dutyType in data.DutyTypes)
        {
            await repository
                .SaveDutyTypeAsync(dutyType, cancellationToken)
                .ConfigureAwait(false);
        }

        // Groups are saved before people, who carry a service group id.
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

        // Duty assignments come after both the people and the duty types they join.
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

        // Only circuit overseer visits were cleared, so other congregation events stay alongside
        // these.
        foreach (var visit in data.CircuitOverseerVisits)
        {
            await repository
                .SaveCongregationEventAsync(visit, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deletes every row of the tables a backup holds (the profile is overwritten by the restore).
    /// </summary>
    private static async Task ClearAllAsync(ICongregationRepository repository, CancellationToken cancellationToken)
    {
        // Events of other types are left in place; only circuit overseer visits are deleted.
        foreach (var e in await repository.GetAllCongregationEventsAsync(cancellationToken).ConfigureAwait(false))
            if (e.Type == CongregationEventType.CircuitOverseerVisit)
                await repository.DeleteCongregationEventAsync(e.Id, cancellationToken).ConfigureAwait(false);
        foreach (var u in await repository.GetAllUnavailabilityAsync(cancellationToken).ConfigureAwait(false))
            await repository.DeleteUnavailabilityEntryAsync(u.Id, cancellationToken).ConfigureAwait(false);
        // MinValue to MaxValue fetches assignments of every date, including those outside the
        // export window.
        foreach (var a in await repository.GetFieldServiceAssignmentsInRangeAsync(DateOnly.MinValue, DateOnly.MaxValue, cancellationToken).ConfigureAwait(false))
            await repository.DeleteFieldServiceAssignmentAsync(a.Date, a.StartTime, cancellationToken).ConfigureAwait(false);
        foreach (var t in await repository.GetAllFieldServiceMeetingTimesAsync(cancellationToken).ConfigureAwait(false))
            await repository.DeleteFieldServiceMeetingTimeAsync(t.Id, cancellationToken).ConfigureAwait(false);
        foreach (var d in await repository.GetAllPersonDutyTypeAssignmentsAsync(cancellationToken).ConfigureAwait(false))
            await repository.DeletePersonDutyTypeAssignmentAsync(d.PersonId, d.DutyTypeId, cancellationToken).ConfigureAwait(false);
        foreach (var p in await repository.GetAllPeopleAsync(cancellationToken).ConfigureAwait(false))
            await repository.DeletePersonAsync(p.Id, cancellationToken).ConfigureAwait(false);
        foreach (var g in await repository.GetAllServiceGroupsAsync(cancellationToken).ConfigureAwait(false))
            await repository.DeleteServiceGroupAsync(g.Id, cancellationToken).ConfigureAwait(false);
        foreach (var t in await repository.GetAllDutyTypesAsync(cancellationToken).ConfigureAwait(false))
            await repository.DeleteDutyTypeAsync(t.Id, cancellationToken).ConfigureAwait(false);
    }
}
