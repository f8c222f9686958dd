/*
 * Re-saves stored records through the repository's own save methods and returns how many save
 * calls it made. It fetches the repository once from the shared provider, then reads each
 * collection in turn and hands it to ReuploadEach, which saves the items one by one and returns
 * the list size; ReuploadAllAsync adds these sizes to a running total. Single optional records,
 * such as the profile, the mobile app settings and the e-mail templates, add one each when
 * present. Dependent records (territory images, swap requests and the per-person lists) are looked
 * up from parent lists loaded earlier in the same method, so those parent reads must run before
 * the loops that use them.
 */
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
    /// Paired with RangeStart for every date-range query below, so records dated before 1900-01-01
    /// or after 2200-12-31 are not returned and are not re-saved.
    /// </summary>
    private static readonly DateOnly RangeEnd = new DateOnly(2200, 12, 31);

    /// <summary>
    /// The provider opens the repository lazily and may swap it after a reset or restore; this
    /// class only asks it for the current instance.
    /// </summary>
    private readonly CongregationRepositoryProvider _repositoryProvider;

    public SyncReupload(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
    }

    /// <summary>
    /// Saves run one after another, each awaited before the next, with no surrounding transaction.
    /// An exception from any read or save stops the method and propagates, so no total is returned.
    /// Example: a profile, 3 people, 2 service groups and every other source empty gives 1 + 3 + 2
    /// = 6.
    /// </summary>
    public async Task<int> ReuploadAllAsync(CancellationToken cancellationToken = default)
    {
        // Fetched once, so every later read and save uses this instance even if the provider is
        // reopened while the loop is still running.
        ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);

        var total = 0;

        // The profile is a single record that may be absent; null skips the save and leaves the
        // total unchanged.
        var profile = await repo.GetCongregationProfileAsync(cancellationToken).ConfigureAwait(false);
        if (profile is not null)
        {
            await repo.SaveCongregationProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            total += 1;
        }

        // Kept in a variable because the per-person loop near the end reads emergency contacts,
        // permissions, activities and grants for each of these people.
        var persons = await repo.GetAllPeopleAsync(cancellationToken).ConfigureAwait(false);
        total += await ReuploadEach(persons,
            (r, ct) => repo.SavePersonAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllServiceGroupsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveServiceGroupAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllDutyTypesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveDutyTypeAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllSpeakersAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveSpeakerAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllExternalCongregationsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveExternalCongregationAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllPublicTalkOutlinesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SavePublicTalkOutlineAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllCongregationMeetingSchedulesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveCongregationMeetingScheduleAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllUnavailabilityAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveUnavailabilityEntryAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllPersonDutyTypeAssignmentsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SavePersonDutyTypeAssignmentAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetNoticeBoardItemsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveNoticeBoardItemAsync(r, ct), cancellationToken);
        // Meeting data is only reachable through date-range queries, so the fixed wide bounds
        // stand in for a full listing here and in the other range calls.
        total += await ReuploadEach(await repo.GetPublicTalkMeetingsInRangeAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SavePublicTalkMeetingAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllLocalNeedsTopicsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveLocalNeedsTopicAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllCongregationEventsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveCongregationEventAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllFieldServiceMeetingTimesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveFieldServiceMeetingTimeAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllFieldServiceReportsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveFieldServiceReportAsync(r, ct), cancellationToken);
        // Held in a variable because the swap-request loop below walks the slots of these same
        // events.
        var events = await repo.GetScheduleEventsInRangeAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false);
        total += await ReuploadEach(events,
            (r, ct) => repo.SaveScheduleEventAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetLifeAndMinistryMeetingsInRangeAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveLifeAndMinistryMeetingAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetMeetingTaskAssignmentsInRangeAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveMeetingTaskAssignmentAsync(r, ct), cancellationToken);
        // This collection goes through an upsert method instead of a Save method, but it is
        // counted the same way, one per item.
        total += await ReuploadEach(await repo.GetCleaningAssignmentsInRangeAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.UpsertCleaningAssignmentAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetFieldServiceAssignmentsInRangeAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveFieldServiceAssignmentAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllUserActivityAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveUserActivityAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllCongregationRoleAssignmentsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveCongregationRoleAssignmentAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetMeetingAttendanceInRangeAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveMeetingAttendanceAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllSpeakerAwayEngagementsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveSpeakerAwayEngagementAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllMobileAppUsersAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveMobileAppUserAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllMobileAppInstallsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveMobileAppInstallAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllMessageTemplatesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveMessageTemplateAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllNotificationsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveNotificationAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllWeekPublishStatesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveWeekPublishStateAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllPublicWitnessingLocationsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SavePublicWitnessingLocationAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetPublicWitnessingShiftsInRangeAsync(RangeStart, RangeEnd, cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SavePublicWitnessingShiftAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllPublicWitnessingSignupsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SavePublicWitnessingSignupAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllTerritoryCategoriesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveTerritoryCategoryAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllTerritoryBoundariesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveTerritoryBoundaryAsync(r, ct), cancellationToken);
        // Held in a variable because territory images are looked up per territory id further down.
        var territories = await repo.GetAllTerritoriesAsync(cancellationToken).ConfigureAwait(false);
        total += await ReuploadEach(territories,
            (r, ct) => repo.SaveTerritoryAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllTerritoryAssignmentsAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveTerritoryAssignmentAsync(r, ct), cancellationToken);
        total += await ReuploadEach(await repo.GetAllTerritoryAddressesAsync(cancellationToken).ConfigureAwait(false),
            (r, ct) => repo.SaveTerritoryAddressAsync(r, ct), cancellationToken);
        foreach (var territory in territories)
        {
            // An image is fetched per territory; a territory without an image adds nothing to the
            // total, one with an image adds exactly 1.
            if (await repo.GetTerritoryImageAsync(territory.Id, cancellationToken).ConfigureAwait(false) is { } image)
            {
                await repo.SaveTerritoryImageAsync(image, cancellationToken).ConfigureAwait(false);
                total += 1;
            }
        }
        // Slot templates are read per event type, so this makes one query for each value the
        // EventType enum defines, even when a type has no templates.
        foreach (var eventType in Enum.GetValues<EventType>())
        {
            total += await ReuploadEach(await repo.GetSlotTemplatesForEventTypeAsync(eventType, cancellationToken).ConfigureAwait(false),
                (r, ct) => repo.SaveSlotTemplateAsync(r, ct), cancellationToken);
        }
        // SelectMany flattens the slots of all loaded events; for example, 2 events with 3 and 4
        // slots give 7 swap-request queries. Events outside the date range contribute no slots.
        foreach (var slot in events.SelectMany(e => e.Slots))
        {
            total += await ReuploadEach(await repo.GetSwapRequestsForSlotAsync(slot.Id, cancellationToken).ConfigureAwait(false),
                (r, ct) => repo.SaveSwapRequestAsync(r, ct), cancellationToken);
        }
        // The mobile app settings and the e-mail templates are single optional records, like the
        // profile.
        if (await repo.GetMobileAppSettingsAsync(cancellationToken).ConfigureAwait(false) is { } mobileSettings)
        {
            // Like the profile, this record only counts when the read returns a non-null value.
            await repo.SaveMobileAppSettingsAsync(mobileSettings, cancellationToken).ConfigureAwait(false);
            total += 1;
        }
        if (await repo.GetEmailTemplatesAsync(cancellationToken).ConfigureAwait(false) is { } emailTemplates)
        {
            await repo.SaveEmailTemplatesAsync(emailTemplates, cancellationToken).ConfigureAwait(false);
            total += 1;
        }

        // For each person: four list reads, each re-saved through ReuploadEach, plus one global
        // permission grant lookup. With 3 people that is 15 reads before any saves are counted.
        foreach (var person in persons)
        {
            total += await ReuploadEach(await repo.GetEmergencyContactsForPersonAsync(person.Id, cancellationToken).ConfigureAwait(false),
                (r, ct) => repo.SaveEmergencyContactAsync(r, ct), cancellationToken);
            total += await ReuploadEach(await repo.GetDutyCategoryPermissionsForPersonAsync(person.Id, cancellationToken).ConfigureAwait(false),
                (r, ct) => repo.SaveDutyCategoryPermissionAsync(r, ct), cancellationToken);
            total += await ReuploadEach(await repo.GetMenuPermissionsForPersonAsync(person.Id, cancellationToken).ConfigureAwait(false),
                (r, ct) => repo.SaveMenuPermissionAsync(r, ct), cancellationToken);
            total += await ReuploadEach(await repo.GetFieldServiceActivitiesForPersonAsync(person.Id, cancellationToken).ConfigureAwait(false),
                (r, ct) => repo.SaveFieldServiceActivityAsync(r, ct), cancellationToken);
            // The grant is optional per person; when found it is saved and adds 1, otherwise the
            // person adds only their list counts.
            var grant = await repo.FindGlobalPermissionGrantAsync(person.Id, cancellationToken).ConfigureAwait(false);
            if (grant is not null)
            {
                await repo.SaveGlobalPermissionGrantAsync(grant, cancellationToken).ConfigureAwait(false);
                total += 1;
            }
        }

        // The total counts save calls made, not records that actually changed.
        return total;
    }

    /// <summary>
    /// Saves the items in list order and returns items.Count. An empty list makes no calls and
    /// returns 0. The count is only returned after every save has finished, because an exception
    /// from any save leaves the method early.
    /// </summary>
    private static async Task<int> ReuploadEach<T>(
        IReadOnlyList<T> items,
        Func<T, CancellationToken, Task> save,
        CancellationToken cancellationToken)
    {
        foreach (var item in items)
        {
            // The cancellation token is passed to each save call; this loop does not check it
            // itself between items.
            await save(item, cancellationToken).ConfigureAwait(false);
        }

        // Derived from the list size rather than counted per call; the two match because every
        // item's save is awaited before the method returns.
        return items.Count;
    }
}
