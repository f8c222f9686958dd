using System.Runtime.CompilerServices;
using System.Text.Json;
using Congregation.Core.Models;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

/// <summary>
/// Base for one handler per record kind. EntityType names the kind; Deserialize turns a decrypted
/// payload into a record object that ApplyAsync then saves; DeleteAsync removes a record by id.
/// </summary>
public abstract class SyncEntityAdapter
{
    /// <summary>
    /// Each subclass returns a fixed string, so two handlers with the same EntityType would name
    /// the same kind of record.
    /// </summary>
    public abstract string EntityType { [MethodImpl(MethodImplOptions.NoInlining)] get; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public abstract object Deserialize(byte[] plaintext);
    /// <summary>
    /// The entity passed in is the object returned by this handler's Deserialize, so each override
    /// may expect its own record type.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public abstract Task ApplyAsync(ICongregationRepository repository, object entity, CancellationToken cancellationToken);
    /// <summary>
    /// Removal needs only the id string, with no payload to decode.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public abstract Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken);
}

internal static class SyncJson
{
    /// <summary>
    /// Case-insensitive matching lets a payload written as "personId" or "PersonId" bind to the
    /// same property. Built once and shared, since the options object is reused for every payload.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>
/// Each sealed handler below only names its record kind here; the EntityType string is its whole
/// identity, so renaming one changes which records it matches.
/// </summary>
public sealed class PersonSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "Person";
}

public sealed class ServiceGroupSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "ServiceGroup";
}

public sealed class ScheduleEventSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "ScheduleEvent";
}

public sealed class SwapRequestSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "SwapRequest";
}

public sealed class CleaningAssignmentSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "CleaningAssignment";
}

public sealed class SpeakerAwayEngagementSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "SpeakerAwayEngagement";
}

public sealed class FieldServiceReportSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "FieldServiceReport";
}

public sealed class DutyTypeSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "DutyType";
}

public sealed class DutyCategoryPermissionSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "DutyCategoryPermission";
}

public sealed class MenuPermissionSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "MenuPermission";
}

public sealed class UserActivitySyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "UserActivity";
}

public sealed class MobileAppInstallSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "MobileAppInstall";
}

public sealed class NotificationSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "Notification";
}

public sealed class GlobalPermissionGrantSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "GlobalPermissionGrant";
}

public sealed class CongregationMeetingScheduleSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "CongregationMeetingSchedule";
}

public sealed class SlotTemplateSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "SlotTemplate";
}

public sealed class UnavailabilityEntrySyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "UnavailabilityEntry";
}

public sealed class PersonDutyTypeAssignmentSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "PersonDutyTypeAssignment";
}

public sealed class CongregationProfileSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "CongregationProfile";
}

public sealed class NoticeBoardItemSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "NoticeBoardItem";
}

public sealed class PublicTalkOutlineSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "PublicTalkOutline";
}

public sealed class ExternalCongregationSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "ExternalCongregation";
}

public sealed class SpeakerSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "Speaker";
}

public sealed class PublicTalkMeetingSyncAdapter : SyncEntityAdapter
{
    public override string EntityType => "PublicTalkMeeting";
}
