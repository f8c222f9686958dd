/*
 * Maps each sync entity type tag to the adapter that saves and deletes that entity, so a record or
 * tombstone can be dispatched by its EntityType string. Default builds the table with one instance
 * of every adapter listed. Lookups go through TryGet, which reports whether a tag is known.
 * KnownTypes lists the registered tags.
 */
using System.Diagnostics.CodeAnalysis;

namespace Congregation.Core.Sync;

public sealed class SyncEntityRegistry
{
    /// <summary>
    /// Ordinal comparison: tags match only with exact case and characters.
    /// </summary>
    private readonly Dictionary<string, SyncEntityAdapter> _byType;

    public SyncEntityRegistry(IEnumerable<SyncEntityAdapter> adapters)
    {
        // ToDictionary throws if two adapters report the same EntityType, so duplicate tags fail
        // here at construction rather than at dispatch.
        _byType = adapters.ToDictionary(a => a.EntityType, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns a new array on every call, a snapshot of the keys.
    /// </summary>
    public IReadOnlyCollection<string> KnownTypes => _byType.Keys.ToArray();

    /// <summary>
    /// Returns false for an unknown tag; when true, adapter is not null.
    /// </summary>
    public bool TryGet(string entityType, [NotNullWhen(true)] out SyncEntityAdapter? adapter)
        => _byType.TryGetValue(entityType, out adapter);

    /// <summary>Every entity that syncs, one adapter each.</summary>
    public static SyncEntityRegistry Default() => new(
    [
        new CongregationEventSyncAdapter(),
        new CongregationRoleAssignmentSyncAdapter(),
        new EmailTemplatesSyncAdapter(),
        new EmergencyContactSyncAdapter(),
        new FieldServiceActivitySyncAdapter(),
        new FieldServiceAssignmentSyncAdapter(),
        new FieldServiceMeetingTimeSyncAdapter(),
        new LifeAndMinistryMeetingSyncAdapter(),
        new LocalNeedsTopicSyncAdapter(),
        new MeetingAttendanceSyncAdapter(),
        new MeetingTaskAssignmentSyncAdapter(),
        new MessageTemplateSyncAdapter(),
        new MobileAppSettingsSyncAdapter(),
        new MobileAppUserSyncAdapter(),
        new PublicWitnessingLocationSyncAdapter(),
        new PublicWitnessingShiftSyncAdapter(),
        new PublicWitnessingSignupSyncAdapter(),
        new PersonSyncAdapter(),
        new ServiceGroupSyncAdapter(),
        new ScheduleEventSyncAdapter(),
        new SwapRequestSyncAdapter(),
        new CleaningAssignmentSyncAdapter(),
        new SpeakerAwayEngagementSyncAdapter(),
        new FieldServiceReportSyncAdapter(),
        new DutyTypeSyncAdapter(),
        new DutyCategoryPermissionSyncAdapter(),
        new MenuPermissionSyncAdapter(),
        new UserActivitySyncAdapter(),
        new MobileAppInstallSyncAdapter(),
        new NotificationSyncAdapter(),
        new GlobalPermissionGrantSyncAdapter(),
        new CongregationMeetingScheduleSyncAdapter(),
        new SlotTemplateSyncAdapter(),
        new UnavailabilityEntrySyncAdapter(),
        new PersonDutyTypeAssignmentSyncAdapter(),
        new CongregationProfileSyncAdapter(),
        new NoticeBoardItemSyncAdapter(),
        new PublicTalkOutlineSyncAdapter(),
        new ExternalCongregationSyncAdapter(),
        new SpeakerSyncAdapter(),
        new PublicTalkMeetingSyncAdapter(),
        new TerritoryAddressSyncAdapter(),
        new TerritoryAssignmentSyncAdapter(),
        new TerritoryBoundarySyncAdapter(),
        new TerritoryCategorySyncAdapter(),
        new TerritoryImageSyncAdapter(),
        new TerritorySyncAdapter(),
        new WeekPublishStateSyncAdapter()
    ]);
}
