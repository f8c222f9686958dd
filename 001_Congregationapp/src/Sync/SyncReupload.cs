using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.App.Sync;

/// <summary>
/// A teljes tárolt állapot újramentése, hogy minden rekord újra bekerüljön a szinkronba.
/// </summary>
public sealed class SyncReupload
{
    // A dátumtartományos lekérdezésekhez: gyakorlatilag minden rekordot lefed.
    private static readonly DateOnly RangeStart = new DateOnly(1900, 1, 1);

    /// <summary>
    /// Date-ranged queries need explicit bounds. 1900-01-01 to 2200-12-31 is wide enough to return
    /// every stored record of those types.
    /// </summary>
    private static readonly DateOnly RangeEnd = new DateOnly(2200, 12, 31);

    private readonly CongregationRepositoryProvider _repositoryProvider;

    public SyncReupload(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
    }

    /// <summary>
    /// Re-saves every record through the repository's normal save path. The return value is the
    /// number of records saved: each list counts its items, and the profile and each global grant
    /// count 1.
    /// </summary>
    public async Task<int> ReuploadAllAsync(CancellationToken cancellationToken = default)
    {
        ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);

        var total = 0;

        // The profile is a single optional record, so it is saved only when present and adds at
        // most 1.
        var profile = await repo.GetCongregationProfileAsync(cancellationToken).ConfigureAwait(false);
        if (profile is not null)
        {
            await repo.SaveCongregationProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            total += 1;
        }

        // The person list is kept because it also drives the per-person loop below, so people and
        // their child records come from the same snapshot.
        var persons = await repo.GetPersonsAsync(cancellationToken).ConfigureAwait(false);
        total += await ReuploadEach(persons,
            (r, ct) => repo.SavePersonAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetServiceGroupsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveServiceGroupAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetDutyTypesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveDutyTypeAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetSpeakersAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveSpeakerAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetExternalCongregationsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveExternalCongregationAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetPublicTalkOutlinesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SavePublicTalkOutlineAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetCongregationMeetingSchedulesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveCongregationMeetingScheduleAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetUnavailabilityEntriesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveUnavailabilityEntryAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetPersonDutyTypeAssignmentsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SavePersonDutyTypeAssignmentAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetNoticeBoardItemsAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveNoticeBoardItemAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetPublicTalkMeetingsAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SavePublicTalkMeetingAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetLocalNeedsTopicsAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveLocalNeedsTopicAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetCongregationEventsAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveCongregationEventAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetFieldServiceMeetingTimesAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveFieldServiceMeetingTimeAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetFieldServiceReportsAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveFieldServiceReportAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetScheduleEventsAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveScheduleEventAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetLifeAndMinistryMeetingsAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveLifeAndMinistryMeetingAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetMeetingTaskAssignmentsAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveMeetingTaskAssignmentAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetCleaningAssignmentsAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveCleaningAssignmentAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetFieldServiceAssignmentsAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveFieldServiceAssignmentAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetUserActivitiesAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveUserActivityAsync(r, ct), cancellationToken);

        // These record types are queried by person id. Records whose person no longer appears in
        // the person list are not re-saved.
        foreach (var person in persons)
        {
            total += await ReuploadEach(await repo.GetEmergencyContactsAsync(person.Id, cancellationToken).ConfigureAwait(false),
                (r, ct) => repo.SaveEmergencyContactAsync(r, ct), cancellationToken);
            total += await ReuploadEach(await repo.GetDutyCategoryPermissionsAsync(person.Id, cancellationToken).ConfigureAwait(false),
                (r, ct) => repo.SaveDutyCategoryPermissionAsync(r, ct), cancellationToken);
            total += await ReuploadEach(await repo.GetMenuPermissionsAsync(person.Id, cancellationToken).ConfigureAwait(false),
                (r, ct) => repo.SaveMenuPermissionAsync(r, ct), cancellationToken);
            // Each person has at most one global grant, so it adds 0 or 1 to the total.
            var grant = await repo.GetGlobalPermissionGrantAsync(person.Id, cancellationToken).ConfigureAwait(false);
            if (grant is not null)
            {
                await repo.SaveGlobalPermissionGrantAsync(grant, cancellationToken).ConfigureAwait(false);
                total += 1;
            }
        }

        return total;
    }

    /// <summary>
    /// Items are saved one at a time. The first failing save throws and stops the whole re-upload,
    /// and earlier saves stay in place.
    /// </summary>
    private static async Task<int> ReuploadEach<T>(
        IReadOnlyList<T> items,
        Func<T, CancellationToken, Task> save,
        CancellationToken cancellationToken)
    {
        foreach (var item in items)
        {
            await save(item, cancellationToken).ConfigureAwait(false);
        }

        // The count is the list length, which equals the number saved only because any failure
        // throws before this line. An empty list returns 0.
        return items.Count;
    }
}
