/*
 * Applies synced records to the local store through one handler per record kind. Each handler has
 * a kind name, a JSON decode, a save and a delete against ICongregationRepository. The generic
 * base turns a plaintext payload into the typed entity with System.Text.Json, and casts it back to
 * that type when the save runs. A delete gets only the id string, which SyncKey splits on '|' and
 * parses into the Guid, date, enum or string arguments that each repository delete takes.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

/// <summary>
/// The untyped contract lets handlers for different entity types be used the same way. The entity
/// travels as object between Deserialize and ApplyAsync, so ApplyAsync must be given the object
/// that the same handler's Deserialize returned.
/// </summary>
public abstract class SyncEntityAdapter
{
    /// <summary>
    /// Every subclass returns a fixed literal here, and nothing else in a handler ties it to a
    /// record kind.
    /// </summary>
    public abstract string EntityType { [MethodImpl(MethodImplOptions.NoInlining)] get; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public abstract object Deserialize(byte[] plaintext);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public abstract Task ApplyAsync(ICongregationRepository repository, object entity, CancellationToken cancellationToken);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public abstract Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken);
}

/// <summary>
/// Holds the single deserialization entry point shared by every generic handler.
/// </summary>
internal static class SyncJson
{
    /// <summary>
    /// One static options instance is reused for every payload, so its cached type metadata is
    /// built only once. Case-insensitive matching binds "personId" and "PersonId" to the same
    /// property.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A payload that is the JSON literal null deserializes to null, and the ?? turns that into a
    /// JsonException. Malformed JSON already makes the serializer throw a JsonException, so callers
    /// see one exception type for both cases.
    /// </summary>
    public static T Deserialize<T>(byte[] payload) where T : class
        => JsonSerializer.Deserialize<T>(payload, Options) ?? throw new JsonException("Empty sync payload.");
}

/// <summary>
/// The shared JSON implementation: the payload is the entity as the repository serialized it into
/// the outbox; each adapter names its entity type, its save and its delete.
/// </summary>
public abstract class SyncEntityAdapter<T> : SyncEntityAdapter where T : class
{
    /// <summary>
    /// Decodes straight to T, so the object that ApplyAsync later receives is already the right
    /// runtime type.
    /// </summary>
    public override object Deserialize(byte[] plaintext) => SyncJson.Deserialize<T>(plaintext);

    /// <summary>
    /// The cast throws InvalidCastException if the object is not a T. A null entity passes the cast
    /// and reaches SaveAsync as null.
    /// </summary>
    public override Task ApplyAsync(ICongregationRepository repository, object entity, CancellationToken cancellationToken)
        => SaveAsync(repository, (T)entity, cancellationToken);

    /// <summary>
    /// The only typed hook a subclass fills in; both decoding and the cast stay in this base.
    /// </summary>
    protected abstract Task SaveAsync(ICongregationRepository repository, T entity, CancellationToken cancellationToken);
}

/// <summary>
/// Reads an entity id as the repository writes it to the outbox: one Guid ("D"), or the parts of a
/// composite key joined with '|' (DateOnly yyyy-MM-dd, TimeOnly HH:mm:ss, enums by name).
/// </summary>
internal static class SyncKey
{
    /// <summary>
    /// With the default part of -1 the whole id is parsed as one Guid. Guid.Parse also accepts the
    /// other standard Guid formats and throws FormatException on anything else.
    /// </summary>
    public static Guid Id(string entityId, int part = -1) => Guid.Parse(Part(entityId, part));
    /// <summary>
    /// The parse is exact, so each date part must have a four-digit year, a two-digit month and a
    /// two-digit day; a single-digit month or day throws FormatException.
    /// </summary>
    public static DateOnly Date(string entityId, int part) => DateOnly.ParseExact(Part(entityId, part), "yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Uses a 24-hour clock and requires seconds, so a part of the form "HH:mm" alone fails.
    /// </summary>
    public static TimeOnly Time(string entityId, int part) => TimeOnly.ParseExact(Part(entityId, part), "HH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// Parses with the invariant culture and throws OverflowException for values outside the int
    /// range.
    /// </summary>
    public static int Int(string entityId, int part) => int.Parse(Part(entityId, part), CultureInfo.InvariantCulture);
    /// <summary>
    /// Enum.Parse is case-sensitive in this overload. It also accepts a numeric string such as "3"
    /// and returns it even when no member has that value.
    /// </summary>
    public static TEnum Enum<TEnum>(string entityId, int part) where TEnum : struct, System.Enum => System.Enum.Parse<TEnum>(Part(entityId, part));
    /// <summary>Everything after the first part, for a string key that may itself hold '|'.</summary>
    public static string Tail(string entityId) => entityId[(entityId.IndexOf('|') + 1)..];

    /// <summary>
    /// A negative part returns the id untouched, with no split. Otherwise "a|b|c" with part 1 gives
    /// "b". An index past the last piece throws IndexOutOfRangeException, and an id with no '|' has
    /// only part 0.
    /// </summary>
    private static string Part(string entityId, int part) => part < 0 ? entityId : entityId.Split('|')[part];
}

/// <summary>
/// Each sealed handler below names its record kind, its save and its delete; the EntityType string
/// is its whole identity, so renaming one changes which records it matches.
/// </summary>
public sealed class PersonSyncAdapter : SyncEntityAdapter<Person>
{
    /// <summary>
    /// The id is a single Guid with no '|' parts.
    /// </summary>
    public override string EntityType => "Person";
    protected override Task SaveAsync(ICongregationRepository repository, Person entity, CancellationToken cancellationToken)
        => repository.SavePersonAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeletePersonAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class ServiceGroupSyncAdapter : SyncEntityAdapter<ServiceGroup>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid, like most handlers here.
    /// </summary>
    public override string EntityType => "ServiceGroup";
    protected override Task SaveAsync(ICongregationRepository repository, ServiceGroup entity, CancellationToken cancellationToken)
        => repository.SaveServiceGroupAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteServiceGroupAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class ScheduleEventSyncAdapter : SyncEntityAdapter<ScheduleEvent>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "ScheduleEvent";
    protected override Task SaveAsync(ICongregationRepository repository, ScheduleEvent entity, CancellationToken cancellationToken)
        => repository.SaveScheduleEventAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteScheduleEventAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class SwapRequestSyncAdapter : SyncEntityAdapter<SwapRequest>
{
    /// <summary>
    /// Saves arrive normally, but a delete from the other side changes nothing locally.
    /// </summary>
    public override string EntityType => "SwapRequest";
    protected override Task SaveAsync(ICongregationRepository repository, SwapRequest entity, CancellationToken cancellationToken)
        => repository.SaveSwapRequestAsync(entity, cancellationToken);
    // The repository has no delete for it: the row is left as it is.
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => Task.CompletedTask;
}

public sealed class CleaningAssignmentSyncAdapter : SyncEntityAdapter<CleaningAssignment>
{
    /// <summary>
    /// Saves go through the repository's upsert method instead of a Save method.
    /// </summary>
    public override string EntityType => "CleaningAssignment";
    protected override Task SaveAsync(ICongregationRepository repository, CleaningAssignment entity, CancellationToken cancellationToken)
        => repository.UpsertCleaningAssignmentAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteCleaningAssignmentAsync(SyncKey.Date(entityId, 0), SyncKey.Id(entityId, 1), SyncKey.Id(entityId, 2), cancellationToken);
}

public sealed class SpeakerAwayEngagementSyncAdapter : SyncEntityAdapter<SpeakerAwayEngagement>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "SpeakerAwayEngagement";
    protected override Task SaveAsync(ICongregationRepository repository, SpeakerAwayEngagement entity, CancellationToken cancellationToken)
        => repository.SaveSpeakerAwayEngagementAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteSpeakerAwayEngagementAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class FieldServiceReportSyncAdapter : SyncEntityAdapter<FieldServiceReport>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "FieldServiceReport";
    protected override Task SaveAsync(ICongregationRepository repository, FieldServiceReport entity, CancellationToken cancellationToken)
        => repository.SaveFieldServiceReportAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteFieldServiceReportAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class DutyTypeSyncAdapter : SyncEntityAdapter<DutyType>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "DutyType";
    protected override Task SaveAsync(ICongregationRepository repository, DutyType entity, CancellationToken cancellationToken)
        => repository.SaveDutyTypeAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteDutyTypeAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class DutyCategoryPermissionSyncAdapter : SyncEntityAdapter<DutyCategoryPermission>
{
    public override string EntityType => "DutyCategoryPermission";
    protected override Task SaveAsync(ICongregationRepository repository, DutyCategoryPermission entity, CancellationToken cancellationToken)
        => repository.SaveDutyCategoryPermissionAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteDutyCategoryPermissionAsync(SyncKey.Id(entityId, 0), SyncKey.Enum<DutyCategory>(entityId, 1), cancellationToken);
}

public sealed class MenuPermissionSyncAdapter : SyncEntityAdapter<MenuPermission>
{
    /// <summary>
    /// The second half of this key is free text, so it is read differently from the enum keys.
    /// </summary>
    public override string EntityType => "MenuPermission";
    protected override Task SaveAsync(ICongregationRepository repository, MenuPermission entity, CancellationToken cancellationToken)
        => repository.SaveMenuPermissionAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteMenuPermissionAsync(SyncKey.Id(entityId, 0), SyncKey.Tail(entityId), cancellationToken);
}

public sealed class UserActivitySyncAdapter : SyncEntityAdapter<UserActivity>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "UserActivity";
    protected override Task SaveAsync(ICongregationRepository repository, UserActivity entity, CancellationToken cancellationToken)
        => repository.SaveUserActivityAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteUserActivityAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class MobileAppInstallSyncAdapter : SyncEntityAdapter<MobileAppInstall>
{
    public override string EntityType => "MobileAppInstall";
    protected override Task SaveAsync(ICongregationRepository repository, MobileAppInstall entity, CancellationToken cancellationToken)
        => repository.SaveMobileAppInstallAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteMobileAppInstallAsync(entityId, cancellationToken);
}

public sealed class NotificationSyncAdapter : SyncEntityAdapter<Notification>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "Notification";
    protected override Task SaveAsync(ICongregationRepository repository, Notification entity, CancellationToken cancellationToken)
        => repository.SaveNotificationAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteNotificationAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class GlobalPermissionGrantSyncAdapter : SyncEntityAdapter<GlobalPermissionGrant>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "GlobalPermissionGrant";
    protected override Task SaveAsync(ICongregationRepository repository, GlobalPermissionGrant entity, CancellationToken cancellationToken)
        => repository.SaveGlobalPermissionGrantAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteGlobalPermissionGrantAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class CongregationMeetingScheduleSyncAdapter : SyncEntityAdapter<CongregationMeetingSchedule>
{
    public override string EntityType => "CongregationMeetingSchedule";
    protected override Task SaveAsync(ICongregationRepository repository, CongregationMeetingSchedule entity, CancellationToken cancellationToken)
        => repository.SaveCongregationMeetingScheduleAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteCongregationMeetingScheduleAsync(SyncKey.Enum<EventType>(entityId, 0), cancellationToken);
}

public sealed class SlotTemplateSyncAdapter : SyncEntityAdapter<SlotTemplate>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "SlotTemplate";
    protected override Task SaveAsync(ICongregationRepository repository, SlotTemplate entity, CancellationToken cancellationToken)
        => repository.SaveSlotTemplateAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteSlotTemplateAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class UnavailabilityEntrySyncAdapter : SyncEntityAdapter<UnavailabilityEntry>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "UnavailabilityEntry";
    protected override Task SaveAsync(ICongregationRepository repository, UnavailabilityEntry entity, CancellationToken cancellationToken)
        => repository.SaveUnavailabilityEntryAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteUnavailabilityEntryAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class PersonDutyTypeAssignmentSyncAdapter : SyncEntityAdapter<PersonDutyTypeAssignment>
{
    public override string EntityType => "PersonDutyTypeAssignment";
    protected override Task SaveAsync(ICongregationRepository repository, PersonDutyTypeAssignment entity, CancellationToken cancellationToken)
        => repository.SavePersonDutyTypeAssignmentAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeletePersonDutyTypeAssignmentAsync(SyncKey.Id(entityId, 0), SyncKey.Id(entityId, 1), cancellationToken);
}

public sealed class CongregationProfileSyncAdapter : SyncEntityAdapter<CongregationProfile>
{
    /// <summary>
    /// Saves arrive normally, and as the comment on DeleteAsync says, deletes are ignored.
    /// </summary>
    public override string EntityType => "CongregationProfile";
    protected override Task SaveAsync(ICongregationRepository repository, CongregationProfile entity, CancellationToken cancellationToken)
        => repository.SaveCongregationProfileAsync(entity, cancellationToken);
    // The repository has no delete for it: the row is left as it is.
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => Task.CompletedTask;
}

public sealed class NoticeBoardItemSyncAdapter : SyncEntityAdapter<NoticeBoardItem>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "NoticeBoardItem";
    protected override Task SaveAsync(ICongregationRepository repository, NoticeBoardItem entity, CancellationToken cancellationToken)
        => repository.SaveNoticeBoardItemAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteNoticeBoardItemAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class PublicTalkOutlineSyncAdapter : SyncEntityAdapter<PublicTalkOutline>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "PublicTalkOutline";
    protected override Task SaveAsync(ICongregationRepository repository, PublicTalkOutline entity, CancellationToken cancellationToken)
        => repository.SavePublicTalkOutlineAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeletePublicTalkOutlineAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class ExternalCongregationSyncAdapter : SyncEntityAdapter<ExternalCongregation>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "ExternalCongregation";
    protected override Task SaveAsync(ICongregationRepository repository, ExternalCongregation entity, CancellationToken cancellationToken)
        => repository.SaveExternalCongregationAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteExternalCongregationAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class SpeakerSyncAdapter : SyncEntityAdapter<Speaker>
{
    /// <summary>
    /// Deletes by the whole id parsed as one Guid.
    /// </summary>
    public override string EntityType => "Speaker";
    protected override Task SaveAsync(ICongregationRepository repository, Speaker entity, CancellationToken cancellationToken)
        => repository.SaveSpeakerAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteSpeakerAsync(SyncKey.Id(entityId), cancellationToken);
}

public sealed class PublicTalkMeetingSyncAdapter : SyncEntityAdapter<PublicTalkMeeting>
{
    public override string EntityType => "PublicTalkMeeting";
    protected override Task SaveAsync(ICongregationRepository repository, PublicTalkMeeting entity, CancellationToken cancellationToken)
        => repository.SavePublicTalkMeetingAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeletePublicTalkMeetingAsync(SyncKey.Date(entityId, 0), cancellationToken);
}
