/*
 * Persists the congregation's entities in one SQLite file, opened with a key passed as the
 * connection password, and records sync metadata for every synced change. Every call opens a fresh
 * connection behind one process-wide gate, so calls from all instances run one at a time. Each
 * write runs in a single transaction that commits only if its work returns without throwing. Most
 * saves go through a reflective upsert that matches the file's columns to entity properties, then
 * stamp the clock's value into SyncState or SyncTombstone and a pending SyncOutbox row. Replayed
 * peer changes run in a StampSuppression scope, which skips stamping and absorbs the peer clock
 * when it closes.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

using Congregation.Core.Entities;

namespace Congregation.Core.Storage;

/// <summary>
/// SQLite-backed implementation of <see cref="ICongregationRepository"/>.
/// </summary>
/// <remarks>
/// This repository provides persistence and retrieval of congregation domain entities,
/// including persons, organization data, and territory information. It applies Last-Write-Wins (LWW)
/// conflict resolution using hybrid logical clock (HLC) timestamps for synchronization across devices.
/// All async operations respect cancellation tokens.
/// </remarks>
public sealed partial class SqliteCongregationRepository : ICongregationRepository, IAsyncDisposable
{
    /// <summary>
    /// Public size for callers that prepare the key; the constructor copies whatever span it
    /// receives and does not compare its length with this value.
    /// </summary>
    public const int DatabaseKeySizeBytes = 32;
    /// <summary>
    /// Holds 0 until the first constructor runs EnsureProviderInitialized, then 1 for the rest of
    /// the process; it is read and set only through Interlocked.Exchange.
    /// </summary>
    private static int s_providerInitialized;

    /// <summary>
    /// Runs in full on every InitializeAsync call. Each statement uses IF NOT EXISTS, so a second
    /// run on an existing file changes nothing, and a column added to a CREATE TABLE here does not
    /// reach a file whose table already exists. Upsert and DeleteRow take columns and keys from the
    /// file itself, not from this text.
    /// </summary>
    private const string SchemaScript = """
CREATE TABLE IF NOT EXISTS Person (
    Id TEXT PRIMARY KEY NOT NULL,
    DisplayName TEXT NOT NULL,
    FullName TEXT NOT NULL,
    Gender INTEGER NOT NULL,
    CongregationRoles TEXT NOT NULL,
    PhoneNumber TEXT NULL,
    Status INTEGER NOT NULL,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL,
    Email TEXT NULL,
    EmailVerifiedAt TEXT NULL,
    IsSharedPerson INTEGER NOT NULL,
    SharingStatus INTEGER NOT NULL,
    FirstName TEXT NULL,
    LastName TEXT NULL,
    DateOfBirth TEXT NULL,
    MobilePhone TEXT NULL,
    Address TEXT NULL,
    Notes TEXT NULL,
    IsElderly INTEGER NOT NULL DEFAULT 0,
    IsChild INTEGER NOT NULL DEFAULT 0,
    IsDeaf INTEGER NOT NULL DEFAULT 0,
    IsBlind INTEGER NOT NULL DEFAULT 0,
    IsImprisoned INTEGER NOT NULL DEFAULT 0,
    Privilege INTEGER NOT NULL DEFAULT 0,
    PioneerStatus INTEGER NOT NULL DEFAULT 0,
    BaptismDate TEXT NULL,
    CongregationNotes TEXT NULL,
    ServiceGroupId TEXT NULL,
    GroupRole INTEGER NOT NULL DEFAULT 0,
    PublicTalkOutlineNumbers TEXT NULL,
    PublicTalkIntervalWeeks INTEGER NULL,
    TaskMeetingScope INTEGER NOT NULL DEFAULT 0,
    ShepherdingVisitDate TEXT NULL,
    EmergencyNotes TEXT NULL,
    CanHostDisasterVictims INTEGER NOT NULL DEFAULT 0,
    CanHostFieldService INTEGER NOT NULL DEFAULT 0,
    EmergencyContactConsent INTEGER NOT NULL DEFAULT 0,
    CanSpeakElsewhere INTEGER NOT NULL DEFAULT 0,
    CanUseMobileApp INTEGER NOT NULL DEFAULT 0,
    Latitude REAL NULL,
    Longitude REAL NULL,
    IsRegularPublisher INTEGER NOT NULL DEFAULT 0,
    IsClmStudent INTEGER NOT NULL DEFAULT 0,
    IsRemoved INTEGER NOT NULL DEFAULT 0,
    RemovedDate TEXT NULL,
    FamilyStatus INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ServiceGroup (
    Id TEXT PRIMARY KEY NOT NULL,
    Name TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS DutyType (
    Id TEXT PRIMARY KEY NOT NULL,
    Name TEXT NOT NULL,
    Category INTEGER NOT NULL,
    EligibilityAllowedRoles TEXT NOT NULL,
    EligibilityAllowedGenders TEXT NOT NULL,
    RecurrencePattern TEXT NULL,
    Section INTEGER NOT NULL DEFAULT 5
);

CREATE TABLE IF NOT EXISTS DutyCategoryPermission (
    PersonId TEXT NOT NULL REFERENCES Person(Id),
    DutyCategory INTEGER NOT NULL,
    CanView INTEGER NOT NULL,
    CanEditSchedule INTEGER NOT NULL,
    CanPublish INTEGER NOT NULL,
    CanApproveSwaps INTEGER NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL,
    PRIMARY KEY (PersonId, DutyCategory)
);
CREATE INDEX IF NOT EXISTS IX_DutyCategoryPermission_PersonId ON DutyCategoryPermission(PersonId);

CREATE TABLE IF NOT EXISTS MenuPermission (
    PersonId TEXT NOT NULL REFERENCES Person(Id),
    MenuKey TEXT NOT NULL,
    Level INTEGER NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL,
    PRIMARY KEY (PersonId, MenuKey)
);
CREATE INDEX IF NOT EXISTS IX_MenuPermission_PersonId ON MenuPermission(PersonId);

CREATE TABLE IF NOT EXISTS UserActivity (
    PersonId TEXT PRIMARY KEY NOT NULL REFERENCES Person(Id),
    LastSeenUtc TEXT NOT NULL,
    Platform TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS MobileAppInstall (
    DeviceId TEXT PRIMARY KEY NOT NULL,
    PersonId TEXT NOT NULL,
    AppVersion TEXT NULL,
    Platform TEXT NULL,
    DeviceModel TEXT NULL,
    Manufacturer TEXT NULL,
    OsVersion TEXT NULL,
    LastSeenUtc TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Notification (
    Id TEXT PRIMARY KEY NOT NULL,
    RecipientPersonId TEXT NOT NULL,
    Kind INTEGER NOT NULL DEFAULT 0,
    Title TEXT NOT NULL,
    Body TEXT NULL,
    Link TEXT NULL,
    RequiresResponse INTEGER NOT NULL DEFAULT 0,
    Response INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    CreatedBy TEXT NOT NULL,
    ReadAt TEXT NULL,
    RespondedAt TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL,
    ResponseOptions TEXT NULL,
    ResponseChoice TEXT NULL,
    ResponseDeadline TEXT NULL,
    BatchId TEXT NULL
);

-- The scheduler reads only assignment requests, scoped to one domain's link prefix (see
-- AssignmentConfirmations) — without this the confirmation lookup scans the whole, ever-growing table.
CREATE INDEX IF NOT EXISTS IX_Notification_Kind_Link ON Notification(Kind, Link);

CREATE TABLE IF NOT EXISTS GlobalPermissionGrant (
    PersonId TEXT PRIMARY KEY NOT NULL REFERENCES Person(Id),
    IsAdmin INTEGER NOT NULL,
    IsSharingAdministrator INTEGER NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS CongregationMeetingSchedule (
    EventType INTEGER PRIMARY KEY NOT NULL,
    DayOfWeek INTEGER NOT NULL,
    StartTime TEXT NULL,
    IsActive INTEGER NOT NULL,
    HorizonDays INTEGER NOT NULL DEFAULT 56,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS SlotTemplate (
    Id TEXT PRIMARY KEY NOT NULL,
    EventType INTEGER NOT NULL,
    DutyTypeId TEXT NOT NULL REFERENCES DutyType(Id),
    OrderIndex INTEGER NOT NULL,
    CadenceKind INTEGER NOT NULL,
    CadenceWeekOfMonth INTEGER NULL,
    IsActive INTEGER NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_SlotTemplate_EventType ON SlotTemplate(EventType);

CREATE TABLE IF NOT EXISTS ScheduleEvent (
    Id TEXT PRIMARY KEY NOT NULL,
    Date TEXT NOT NULL,
    EventType INTEGER NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_ScheduleEvent_Date_EventType ON ScheduleEvent(Date, EventType);

CREATE TABLE IF NOT EXISTS AssignmentSlot (
    Id TEXT PRIMARY KEY NOT NULL,
    ScheduleEventId TEXT NOT NULL REFERENCES ScheduleEvent(Id),
    DutyTypeId TEXT NOT NULL REFERENCES DutyType(Id),
    AssignedPersonId TEXT NULL REFERENCES Person(Id),
    Status INTEGER NOT NULL,
    Notes TEXT NULL,
    SlotTemplateId TEXT NULL REFERENCES SlotTemplate(Id)
);
CREATE INDEX IF NOT EXISTS IX_AssignmentSlot_ScheduleEventId ON AssignmentSlot(ScheduleEventId);

CREATE TABLE IF NOT EXISTS UnavailabilityEntry (
    Id TEXT PRIMARY KEY NOT NULL,
    PersonId TEXT NOT NULL REFERENCES Person(Id),
    DateRangeStart TEXT NOT NULL,
    DateRangeEnd TEXT NOT NULL,
    Reason TEXT NULL
);
CREATE INDEX IF NOT EXISTS IX_UnavailabilityEntry_PersonId ON UnavailabilityEntry(PersonId);

CREATE TABLE IF NOT EXISTS SwapRequest (
    Id TEXT PRIMARY KEY NOT NULL,
    AssignmentSlotId TEXT NOT NULL REFERENCES AssignmentSlot(Id),
    RequestedByPersonId TEXT NOT NULL REFERENCES Person(Id),
    ProposedReplacementPersonId TEXT NULL REFERENCES Person(Id),
    Status INTEGER NOT NULL,
    ResolvedByPersonId TEXT NULL REFERENCES Person(Id),
    ResolvedAt TEXT NULL
);
CREATE INDEX IF NOT EXISTS IX_SwapRequest_AssignmentSlotId ON SwapRequest(AssignmentSlotId);

CREATE TABLE IF NOT EXISTS Device (
    DeviceId TEXT PRIMARY KEY NOT NULL,
    PersonId TEXT NOT NULL REFERENCES Person(Id),
    RefreshTokenHash TEXT NULL,
    LastSeenAt TEXT NULL,
    Platform TEXT NULL,
    FriendlyName TEXT NULL,
    RevokedAt TEXT NULL
);
CREATE INDEX IF NOT EXISTS IX_Device_PersonId ON Device(PersonId);

CREATE TABLE IF NOT EXISTS EmergencyContact (
    Id TEXT PRIMARY KEY NOT NULL,
    PersonId TEXT NOT NULL REFERENCES Person(Id),
    Name TEXT NULL,
    Mobile TEXT NULL,
    Phone TEXT NULL,
    Email TEXT NULL,
    Relationship TEXT NULL,
    Notes TEXT NULL,
    IsCongregationMember INTEGER NOT NULL DEFAULT 0,
    LinkedPersonId TEXT NULL REFERENCES Person(Id),
    OrderIndex INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_EmergencyContact_PersonId ON EmergencyContact(PersonId);

CREATE TABLE IF NOT EXISTS FieldServiceActivity (
    Id TEXT PRIMARY KEY NOT NULL,
    PersonId TEXT NOT NULL REFERENCES Person(Id),
    Date TEXT NOT NULL,
    Minutes INTEGER NOT NULL,
    BibleStudies INTEGER NOT NULL DEFAULT 0,
    CreditMinutes INTEGER NOT NULL DEFAULT 0,
    Note TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_FieldServiceActivity_PersonId ON FieldServiceActivity(PersonId);

CREATE TABLE IF NOT EXISTS PersonDutyTypeAssignment (
    PersonId TEXT NOT NULL REFERENCES Person(Id),
    DutyTypeId TEXT NOT NULL REFERENCES DutyType(Id),
    PRIMARY KEY (PersonId, DutyTypeId)
);
CREATE INDEX IF NOT EXISTS IX_PersonDutyTypeAssignment_PersonId ON PersonDutyTypeAssignment(PersonId);

CREATE TABLE IF NOT EXISTS CongregationSharingConfig (
    CongregationId TEXT PRIMARY KEY NOT NULL,
    Region TEXT NOT NULL,
    SharingEnabled INTEGER NOT NULL,
    EncryptionSalt BLOB NULL,
    AuthSalt BLOB NULL,
    KeyDerivationParametersVersion INTEGER NOT NULL,
    SyncEnvelopeFormatVersion INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS PublicTalkOutline (
    Id TEXT PRIMARY KEY NOT NULL,
    Number INTEGER NOT NULL,
    Title TEXT NOT NULL,
    IsActive INTEGER NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS ExternalCongregation (
    Id TEXT PRIMARY KEY NOT NULL,
    Name TEXT NOT NULL,
    IsActive INTEGER NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Speaker (
    Id TEXT PRIMARY KEY NOT NULL,
    Name TEXT NOT NULL,
    CongregationId TEXT NULL REFERENCES ExternalCongregation(Id),
    Phone TEXT NULL,
    Mobile TEXT NULL,
    Email TEXT NULL,
    Privilege INTEGER NOT NULL DEFAULT 0,
    TalkNumbers TEXT NULL,
    IsActive INTEGER NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS PublicTalkMeeting (
    Date TEXT PRIMARY KEY NOT NULL,
    SpeakerId TEXT NULL REFERENCES Speaker(Id),
    SpeakerNameOverride TEXT NULL,
    OutlineId TEXT NULL REFERENCES PublicTalkOutline(Id),
    OutlineTitleOverride TEXT NULL,
    SongNumber INTEGER NULL,
    ChairmanId TEXT NULL REFERENCES Person(Id),
    ReaderId TEXT NULL REFERENCES Person(Id),
    ClosingPrayerId TEXT NULL REFERENCES Person(Id),
    HostId TEXT NULL REFERENCES Person(Id),
    HostRequestId TEXT NULL REFERENCES Person(Id),
    HostRequestStatus INTEGER NOT NULL DEFAULT 0,
    HostResponseNote TEXT NULL,
    ReminderSent INTEGER NOT NULL DEFAULT 0,
    Notes TEXT NULL,
    SpecialLabel TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS LifeAndMinistryMeeting (
    WeekStart TEXT PRIMARY KEY NOT NULL,
    WeekLabel TEXT NULL,
    BibleReading TEXT NULL,
    OpeningSong INTEGER NULL,
    MiddleSong INTEGER NULL,
    ClosingSong INTEGER NULL,
    ChairmanId TEXT NULL REFERENCES Person(Id),
    OpeningPrayerId TEXT NULL REFERENCES Person(Id),
    ClosingPrayerId TEXT NULL REFERENCES Person(Id),
    ChairmanNote TEXT NULL,
    OpeningPrayerNote TEXT NULL,
    ClosingPrayerNote TEXT NULL,
    IsDraft INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS LifeAndMinistryPart (
    Id TEXT PRIMARY KEY NOT NULL,
    WeekStart TEXT NOT NULL REFERENCES LifeAndMinistryMeeting(WeekStart) ON DELETE CASCADE,
    Ordinal INTEGER NOT NULL,
    Section INTEGER NOT NULL,
    Number INTEGER NULL,
    PartType TEXT NULL,
    Title TEXT NOT NULL,
    Minutes INTEGER NULL,
    AssigneeId TEXT NULL REFERENCES Person(Id),
    AssistantId TEXT NULL REFERENCES Person(Id),
    AssigneeNote TEXT NULL,
    AssistantNote TEXT NULL
);
CREATE INDEX IF NOT EXISTS IX_LifeAndMinistryPart_WeekStart ON LifeAndMinistryPart(WeekStart);

CREATE TABLE IF NOT EXISTS MeetingTaskAssignment (
    Date TEXT NOT NULL,
    DutyTypeId TEXT NOT NULL REFERENCES DutyType(Id),
    Position INTEGER NOT NULL,
    PersonId TEXT NOT NULL REFERENCES Person(Id),
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL,
    PRIMARY KEY (Date, DutyTypeId, Position)
);
CREATE INDEX IF NOT EXISTS IX_MeetingTaskAssignment_Date ON MeetingTaskAssignment(Date);

CREATE TABLE IF NOT EXISTS CleaningAssignment (
    WeekStart TEXT NOT NULL,
    DutyTypeId TEXT NOT NULL REFERENCES DutyType(Id),
    ServiceGroupId TEXT NOT NULL REFERENCES ServiceGroup(Id),
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL,
    PRIMARY KEY (WeekStart, DutyTypeId, ServiceGroupId)
);
CREATE INDEX IF NOT EXISTS IX_CleaningAssignment_WeekStart ON CleaningAssignment(WeekStart);

CREATE TABLE IF NOT EXISTS FieldServiceMeetingTime (
    Id TEXT PRIMARY KEY NOT NULL,
    DayOfWeek INTEGER NOT NULL,
    StartTime TEXT NOT NULL,
    Location TEXT NULL,
    GroupIds TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS FieldServiceAssignment (
    Date TEXT NOT NULL,
    StartTime TEXT NOT NULL,
    ConductorId TEXT NULL REFERENCES Person(Id),
    HostId TEXT NULL REFERENCES Person(Id),
    TechnicianId TEXT NULL REFERENCES Person(Id),
    Note TEXT NULL,
    Published INTEGER NOT NULL DEFAULT 0,
    GroupId TEXT NULL,
    Combined INTEGER NOT NULL DEFAULT 0,
    HostIsKingdomHall INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL,
    PRIMARY KEY (Date, StartTime)
);
CREATE INDEX IF NOT EXISTS IX_FieldServiceAssignment_Date ON FieldServiceAssignment(Date);

CREATE TABLE IF NOT EXISTS PublicWitnessingLocation (
    Id TEXT PRIMARY KEY NOT NULL,
    Name TEXT NOT NULL,
    Address TEXT NULL,
    Notes TEXT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS PublicWitnessingShift (
    Id TEXT PRIMARY KEY NOT NULL,
    LocationId TEXT NOT NULL REFERENCES PublicWitnessingLocation(Id),
    Date TEXT NOT NULL,
    StartTime TEXT NOT NULL,
    EndTime TEXT NULL,
    Notes TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_PublicWitnessingShift_Date ON PublicWitnessingShift(Date);

CREATE TABLE IF NOT EXISTS PublicWitnessingSignup (
    ShiftId TEXT NOT NULL REFERENCES PublicWitnessingShift(Id),
    PersonId TEXT NOT NULL REFERENCES Person(Id),
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL,
    PRIMARY KEY (ShiftId, PersonId)
);

CREATE TABLE IF NOT EXISTS TerritoryBoundary (
    Id TEXT PRIMARY KEY NOT NULL,
    Kind INTEGER NOT NULL DEFAULT 0,
    Name TEXT NULL,
    PointsText TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Territory (
    Id TEXT PRIMARY KEY NOT NULL,
    Number TEXT NOT NULL,
    Name TEXT NULL,
    CityArea TEXT NULL,
    Category TEXT NULL,
    AssignmentType INTEGER NOT NULL DEFAULT 0,
    Visibility INTEGER NOT NULL DEFAULT 0,
    Link1 TEXT NULL,
    Link2 TEXT NULL,
    PointsText TEXT NULL,
    Notes TEXT NULL,
    DoNotCalls TEXT NULL,
    PublisherNotes TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS TerritoryAssignment (
    Id TEXT PRIMARY KEY NOT NULL,
    TerritoryId TEXT NOT NULL REFERENCES Territory(Id),
    PersonId TEXT NOT NULL REFERENCES Person(Id),
    DateOut TEXT NOT NULL,
    DateReturned TEXT NULL,
    Notes TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_TerritoryAssignment_Territory ON TerritoryAssignment(TerritoryId);

CREATE TABLE IF NOT EXISTS TerritoryAddress (
    Id TEXT PRIMARY KEY NOT NULL,
    TerritoryId TEXT NOT NULL REFERENCES Territory(Id),
    Address TEXT NOT NULL,
    Status INTEGER NOT NULL DEFAULT 0,
    Notes TEXT NULL,
    OrderIndex INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_TerritoryAddress_Territory ON TerritoryAddress(TerritoryId);

CREATE TABLE IF NOT EXISTS TerritoryImage (
    TerritoryId TEXT PRIMARY KEY NOT NULL REFERENCES Territory(Id),
    Data BLOB NOT NULL,
    FileName TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS TerritoryCategory (
    Id TEXT PRIMARY KEY NOT NULL,
    Name TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS LocalNeedsTopic (
    Id TEXT NOT NULL PRIMARY KEY,
    Title TEXT NOT NULL,
    Description TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS CongregationEvent (
    Id TEXT NOT NULL PRIMARY KEY,
    Type INTEGER NOT NULL DEFAULT 0,
    Name TEXT NOT NULL,
    Description TEXT NULL,
    Link TEXT NULL,
    StartDate TEXT NOT NULL,
    SingleDay INTEGER NOT NULL DEFAULT 1,
    StartTime TEXT NULL,
    EndDate TEXT NULL,
    EndTime TEXT NULL,
    ServiceGroupId TEXT NULL REFERENCES ServiceGroup(Id),
    CircuitOverseerName TEXT NULL,
    CircuitOverseerSpouseName TEXT NULL,
    ServiceTalkTitle TEXT NULL,
    PublicTalkTitle TEXT NULL,
    ConcludingTalkTitle TEXT NULL,
    FieldServicePlan TEXT NULL,
    LunchPlan TEXT NULL,
    OutreachPlan TEXT NULL,
    PioneerMeeting TEXT NULL,
    EldersMeeting TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_CongregationEvent_StartDate ON CongregationEvent(StartDate);

CREATE TABLE IF NOT EXISTS MeetingAttendance (
    Date TEXT NOT NULL PRIMARY KEY,
    InPerson INTEGER NULL,
    Online INTEGER NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS CongregationRoleAssignment (
    RoleKey TEXT NOT NULL PRIMARY KEY,
    CustomTitle TEXT NULL,
    PersonId TEXT NULL,
    Helper1Id TEXT NULL,
    Helper2Id TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS MobileAppSettings (
    Id TEXT NOT NULL PRIMARY KEY,
    Json TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS EmailTemplates (
    Id TEXT NOT NULL PRIMARY KEY,
    Json TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS MessageTemplate (
    Id TEXT NOT NULL PRIMARY KEY,
    Name TEXT NOT NULL,
    Subject TEXT NULL,
    Body TEXT NULL,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS WeekPublishState (
    Id TEXT NOT NULL PRIMARY KEY,
    WeekStart TEXT NOT NULL,
    Module INTEGER NOT NULL,
    Published INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS MobileAppUser (
    PersonId TEXT NOT NULL PRIMARY KEY,
    Pin TEXT NULL,
    Delegate INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS CongregationProfile (
    Id TEXT NOT NULL PRIMARY KEY,
    Code TEXT NOT NULL,
    Name TEXT NULL,
    Number TEXT NULL,
    Language TEXT NULL,
    Country TEXT NULL,
    KingdomHallAddress TEXT NULL,
    Latitude TEXT NULL,
    Longitude TEXT NULL,
    MeetingSoftware TEXT NULL,
    MeetingPhone TEXT NULL,
    MeetingLink TEXT NULL,
    MeetingId TEXT NULL,
    MeetingPassword TEXT NULL,
    DistrictName TEXT NULL,
    CircuitOverseerName TEXT NULL,
    CircuitOverseerWifeName TEXT NULL,
    CircuitOverseerPhone TEXT NULL,
    CircuitOverseerEmail TEXT NULL,
    RequireAssignmentConfirmations INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS NoticeBoardItem (
    Id TEXT NOT NULL PRIMARY KEY,
    Category INTEGER NOT NULL DEFAULT 0,
    Title TEXT NOT NULL,
    Body TEXT NULL,
    DisplayDate TEXT NULL,
    ExpiryDate TEXT NULL,
    Link TEXT NULL,
    Ordinal INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS SpeakerAwayEngagement (
    Id TEXT NOT NULL PRIMARY KEY,
    PersonId TEXT NOT NULL,
    WeekendDate TEXT NOT NULL,
    ExternalCongregationId TEXT NULL,
    TalkNumber INTEGER NULL,
    Note TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_SpeakerAwayEngagement_Date ON SpeakerAwayEngagement(WeekendDate);

CREATE TABLE IF NOT EXISTS FieldServiceReport (
    Id TEXT NOT NULL PRIMARY KEY,
    PersonId TEXT NOT NULL,
    Year INTEGER NOT NULL,
    Month INTEGER NOT NULL,
    Participated INTEGER NOT NULL DEFAULT 0,
    BibleStudies INTEGER NULL,
    AuxiliaryPioneer INTEGER NOT NULL DEFAULT 0,
    Hours INTEGER NULL,
    CreditHours INTEGER NULL,
    ReportedLate INTEGER NOT NULL DEFAULT 0,
    Note TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_FieldServiceReport_Month ON FieldServiceReport(Year, Month);
CREATE INDEX IF NOT EXISTS IX_FieldServiceReport_Person ON FieldServiceReport(PersonId);

CREATE TABLE IF NOT EXISTS NoticeBoardAttachment (
    Id TEXT NOT NULL PRIMARY KEY,
    NoticeItemId TEXT NOT NULL REFERENCES NoticeBoardItem(Id) ON DELETE CASCADE,
    FileName TEXT NOT NULL,
    ContentType TEXT NULL,
    Data BLOB NOT NULL,
    DriveFileId TEXT NULL,
    DriveLink TEXT NULL,
    UpdatedAt TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_NoticeBoardAttachment_Item ON NoticeBoardAttachment(NoticeItemId);

-- ── Sync bookkeeping (Phase 1) ─────────────────────────────────────────────
-- Per-record sync metadata lives in these dedicated side tables, keyed by
-- (EntityType, EntityId), instead of as columns bolted onto every entity. This keeps
-- the 30+ entity tables, their INSERT statements and their ordinal-based row mappers
-- untouched. The conflict-resolution clock is HlcTimestamp (see Sync/HlcClock.cs);
-- see docs/architecture/sync-and-encryption.md §6.

-- Authoritative local HLC for every live (non-deleted) synced record.
CREATE TABLE IF NOT EXISTS SyncState (
    EntityType   TEXT NOT NULL,
    EntityId     TEXT NOT NULL,
    HlcTimestamp INTEGER NOT NULL,
    UpdatedBy    TEXT NOT NULL,
    PRIMARY KEY (EntityType, EntityId)
);

-- Deleted records, so a delete propagates instead of the row "resurrecting" on pull.
CREATE TABLE IF NOT EXISTS SyncTombstone (
    EntityType   TEXT NOT NULL,
    EntityId     TEXT NOT NULL,
    HlcTimestamp INTEGER NOT NULL,
    DeletedBy    TEXT NOT NULL,
    PRIMARY KEY (EntityType, EntityId)
);

-- Pending local changes awaiting push (one latest op per record). Payload holds the
-- serialized entity snapshot for upserts (null for deletes), captured at edit time.
CREATE TABLE IF NOT EXISTS SyncOutbox (
    EntityType   TEXT NOT NULL,
    EntityId     TEXT NOT NULL,
    Operation    TEXT NOT NULL,
    HlcTimestamp INTEGER NOT NULL,
    UpdatedBy    TEXT NOT NULL,
    CreatedAt    TEXT NOT NULL,
    Payload      BLOB NULL,
    PRIMARY KEY (EntityType, EntityId)
);

-- Key/value bookmarks for the sync engine (e.g. last-pulled HLC).
CREATE TABLE IF NOT EXISTS SyncCursor (
    Key   TEXT NOT NULL PRIMARY KEY,
    Value INTEGER NOT NULL
);

-- Perf indexes (Phase 1 review): the notification inbox query (WHERE RecipientPersonId ORDER BY CreatedAt)
-- runs on ~8 hot pages and had no index; the person-delete manual cascade scans AssignmentSlot by person.
CREATE INDEX IF NOT EXISTS IX_Notification_Recipient ON Notification(RecipientPersonId, CreatedAt);
CREATE INDEX IF NOT EXISTS IX_AssignmentSlot_AssignedPerson ON AssignmentSlot(AssignedPersonId);
""";

    /// <summary>
    /// Round-trip text keeps the offset and seven fractional-second digits, and FromDb parses it
    /// back with RoundtripKind. Because the values are stored as text, ORDER BY on these columns
    /// compares strings.
    /// </summary>
    private const string DateTimeOffsetFormat = "O";
    /// <summary>
    /// Fixed-width year-month-day text sorts in calendar order, so BETWEEN on the Date and
    /// WeekStart columns compares correctly as plain text, and both bounds are inclusive.
    /// </summary>
    private const string DateOnlyFormat = "yyyy-MM-dd";
    /// <summary>
    /// Times are written to the second. KeyPart uses the same format, so the time part of a stamped
    /// key matches the stored column text.
    /// </summary>
    private const string TimeOnlyFormat = "HH:mm:ss";

    /// <summary>
    /// Built once in the constructor; every OpenAsync opens a new connection from it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Supplies the HLC for every local stamp. InitializeAsync moves it past the stamps already in
    /// the file, and ObserveRemoteHlc moves it past peer stamps.
    /// </summary>
    private readonly Sync.HlcClock _syncClock;
    private readonly bool _disableForeignKeys;

    // Set while replaying a pulled or promoted record so the write is not stamped into
    // SyncState/SyncTombstone/SyncOutbox again (the depth of open StampSuppression scopes).
    private static readonly AsyncLocal<int> _stampSuppressed = new();

    /// <summary>
    /// ReadFieldServiceActivity reads by ordinal in exactly this column order. Adding or moving a
    /// column means changing both places.
    /// </summary>
    private const string FieldServiceActivitySelect = """
SELECT Id, PersonId, Date, Minutes, BibleStudies, CreditMinutes, Note, UpdatedAt, UpdatedBy
FROM FieldServiceActivity
""";

    /// <summary>
    /// ReadFieldServiceReport reads by ordinal in exactly this column order. Adding or moving a
    /// column means changing both places.
    /// </summary>
    private const string FieldServiceReportSelect = """
SELECT Id, PersonId, Year, Month, Participated, BibleStudies, AuxiliaryPioneer, Hours, CreditHours, ReportedLate, Note, UpdatedAt, UpdatedBy
FROM FieldServiceReport
""";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. These options serve the JSON
    /// columns (settings, email templates, event plans). StampSave's payload uses the serializer's
    /// default options instead.
    /// </summary>
    private static readonly JsonSerializerOptions MobileJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// ReadNotification reads ordinals 0 to 17 in exactly this order, so every notification query
    /// selects this list rather than *.
    /// </summary>
    private const string NotificationColumns = "Id, RecipientPersonId, Kind, Title, Body, Link, RequiresResponse, Response, CreatedAt, CreatedBy, ReadAt, RespondedAt, UpdatedAt, UpdatedBy, ResponseOptions, ResponseChoice, ResponseDeadline, BatchId";

    /// <summary>
    /// The override and host-request columns come last here, unlike in the table definition.
    /// ReadPublicTalkMeeting's ordinals 13 to 17 depend on this order.
    /// </summary>
    private const string PublicTalkMeetingSelect = "SELECT Date, SpeakerId, OutlineId, SongNumber, ChairmanId, ReaderId, ClosingPrayerId, HostId, ReminderSent, Notes, SpecialLabel, UpdatedAt, UpdatedBy, SpeakerNameOverride, OutlineTitleOverride, HostRequestId, HostRequestStatus, HostResponseNote FROM PublicTalkMeeting";

    /// <summary>
    /// Serializes SQLite access across the async write methods.
    /// </summary>
    private static readonly SemaphoreSlim s_ioGate = new(1, 1);

    /// <summary>
    /// Private copy of the caller's key bytes. Its hex text becomes the connection password.
    /// </summary>
    private readonly byte[] _databaseKey;
    /// <summary>
    /// Absorbs the highest peer HLC seen while stamping was suppressed, once the outermost scope ends.
    /// </summary>
    private readonly Action? _absorbCallback;
    /// <summary>
    /// Highest peer HLC seen while suppression was active, or 0 when none is waiting. A
    /// compare-and-swap loop raises it, and the absorb callback empties it with
    /// Interlocked.Exchange.
    /// </summary>
    private long _pendingRemoteHlc;
    private readonly Dictionary<string, (string[] Columns, string[] Keys)> _tables = new();

    /// <summary>
    /// Invariant culture for every number, date and time conversion, so stored text does not depend
    /// on the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Process-wide cache of each type's public instance properties that can be both read and
    /// written, keyed by exact property name. Map, Upsert and StampSave all share it.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> s_props = new();

    /// <summary>
    /// Tables whose rows are not synced on their own: local configuration, attachments, and child
    /// rows that travel inside their parent (assignment slots stamp their ScheduleEvent).
    /// </summary>
    private static readonly HashSet<string> s_unsyncedTypes =
        [nameof(Device), nameof(CongregationSharingConfig), nameof(NoticeBoardAttachment), nameof(AssignmentSlot), nameof(LifeAndMinistryPart)];

    /// <summary>
    /// Counts open suppression scopes on the current async flow. The counter is an AsyncLocal, and
    /// a value set inside an awaited callee does not flow back to its caller. So the scope must be
    /// created and disposed in the same async method that performs the replayed writes. The counter
    /// is static, so one scope covers every repository instance on that flow.
    /// </summary>
    public sealed class StampSuppression : IDisposable
    {
        /// <summary>
        /// Cleared on the first Dispose. While it is non-null, this scope still counts toward the
        /// suppression depth.
        /// </summary>
        private SqliteCongregationRepository? _owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public StampSuppression(SqliteCongregationRepository owner)
        {
            _owner = owner;
            // Plain read and write with no Interlocked: each async flow sees its own copy of the
            // AsyncLocal value.
            _stampSuppressed.Value = _stampSuppressed.Value + 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Exchange makes Dispose idempotent: a second call finds null and leaves the counter
            // alone.
            var o = Interlocked.Exchange(ref _owner, null);
            if (o is null) return;
            _stampSuppressed.Value = _stampSuppressed.Value - 1;
            // Only the end of the outermost scope absorbs the pending peer HLC. Resetting to 0
            // clamps the counter there, so it never stays negative.
            if (_stampSuppressed.Value <= 0)
            {
                _stampSuppressed.Value = 0;
                // Calls the owner's callback, which takes the highest HLC that ObserveRemoteHlc
                // collected during the scope, or 0 if none came, and passes it to the clock's
                // Observe.
                o._absorbCallback?.Invoke();
            }
        }
    }

    /// <summary>
    /// Only builds the connection string and the clock; nothing opens the file until the first
    /// call. The tables exist only after InitializeAsync.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SqliteCongregationRepository(string databasePath, ReadOnlySpan<byte> databaseKey, bool disableForeignKeys = false)
    {
        EnsureProviderInitialized();
        _databaseKey = databaseKey.ToArray();
        // Shared cache with pooling off: each OpenAsync creates a new native connection, and
        // disposing it releases the gate for the next one.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Cache = SqliteCacheMode.Shared,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            // The key bytes are passed as hex text, the form DatabaseMigrator uses.
            Password = Convert.ToHexString(_databaseKey)
        };

        _disableForeignKeys = disableForeignKeys;
        _connectionString = builder.ConnectionString;
        // Each instance starts with a fresh clock; InitializeAsync moves it past the stamps
        // already stored in the file.
        _syncClock = new Sync.HlcClock();
        // Exchange empties the pending value before it is observed, so an HLC kept by
        // ObserveRemoteHlc is absorbed at most once.
        _absorbCallback = () => _syncClock.Observe(Interlocked.Exchange(ref _pendingRemoteHlc, 0));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void EnsureProviderInitialized()
    {
        // Registers the native SQLite provider once per process, before any connection opens.
        if (Interlocked.Exchange(ref s_providerInitialized, 1) == 0)
            SQLitePCL.Batteries_V2.Init();
    }

    /// <summary>
    /// Absorbs a peer's HLC so that stamps generated locally afterwards order
    /// strictly after it. While stamping is suppressed on the current async flow the value is
    /// kept and absorbed when the outermost suppression scope ends.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ObserveRemoteHlc(long hlc)
    {
        // Inside a suppression scope, the peer HLC is kept rather than observed until the
        // outermost scope ends.
        if (_stampSuppressed.Value > 0)
        {
            long seen;
            // Keeps the maximum. With 100 pending, a call with 90 leaves the loop at once because
            // 100 is not below 90. A call with 120 swaps in 120, unless another thread changed the
            // value first; in that case the loop reads again and retries.
            while ((seen = Interlocked.Read(ref _pendingRemoteHlc)) < hlc
                   && Interlocked.CompareExchange(ref _pendingRemoteHlc, hlc, seen) != seen) { }
            return;
        }
        // Outside any scope, the clock absorbs the peer value immediately.
        _syncClock.Observe(hlc);
    }

    /// <summary>
    /// Owns one hold of s_ioGate from OpenAsync until it is disposed. Every later call waits until
    /// then.
    /// </summary>
    private sealed class GatedSqliteConnection : SqliteConnection
    {
        /// <summary>
        /// Holds 0 until the gate is released, then 1.
        /// </summary>
        private int _released;

        public GatedSqliteConnection(string connectionString) : base(connectionString) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            // The release comes before the base close, so the next waiter may start opening its
            // connection while this one is still closing. The finally still closes the connection
            // if the release throws.
            try
            {
                ReleaseGate();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// NoInlining keeps this call as its own frame, separate from Dispose. Releases the gate
        /// once, however often the connection is disposed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReleaseGate()
        {
            // A second Release would exceed the semaphore's maximum count of 1 and throw. The
            // exchange limits each connection to one release, however often it is disposed.
            if (Interlocked.Exchange(ref _released, 1) == 0) s_ioGate.Release();
        }
    }

    // ── Infrastructure ─────────────────────────────────────────────────────────

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // The wait comes first: a cancelled wait throws before any connection exists, so nothing
        // has to be released.
        await s_ioGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // From here on, the gate belongs to this connection object and is released when it is
        // disposed.
        var conn = new GatedSqliteConnection(_connectionString);
        try
        {
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"PRAGMA foreign_keys = {(_disableForeignKeys ? "OFF" : "ON")}; PRAGMA journal_mode = WAL;";
            cmd.ExecuteNonQuery();
            return conn;
        }
        catch
        {
            conn.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs the synchronous work without an explicit transaction, holding the gate until the work
    /// returns; the connection is disposed when the method ends.
    /// </summary>
    private async Task<TR> ReadAsync<TR>(Func<SqliteConnection, TR> work, CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        return work(conn);
    }

    /// <summary>
    /// Work runs synchronously inside one transaction. If it throws, Commit is skipped and
    /// disposing the transaction rolls back everything, stamps included.
    /// </summary>
    private async Task WriteAsync(Action<SqliteTransaction> work, CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        using var tx = conn.BeginTransaction();
        work(tx);
        tx.Commit();
    }

    /// <summary>
    /// Binds args by position as $p0, $p1 and so on, after ToDb conversion, so the SQL text must
    /// use those names in that order.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection conn, SqliteTransaction? tx, string sql, object?[] args)
    {
        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$p" + i, ToDb(args[i]));
        return cmd;
    }

    /// <summary>
    /// Executes the whole text, which may hold several semicolon-separated statements; the schema
    /// script and the person cascade rely on this.
    /// </summary>
    private static void Execute(SqliteTransaction tx, string sql, params object?[] args)
    {
        using var cmd = Command(tx.Connection!, tx, sql, args);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every row into the list before the reader is disposed, so the result stays valid after
    /// the connection closes.
    /// </summary>
    private static List<T> Query<T>(SqliteConnection conn, SqliteTransaction? tx, string sql, Func<SqliteDataReader, T> map, params object?[] args)
    {
        using var cmd = Command(conn, tx, sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    /// <summary>
    /// Read helper with a hand-written mapper, used where columns are read by ordinal or a list
    /// column needs parsing.
    /// </summary>
    private Task<IReadOnlyList<T>> ListAsync<T>(string sql, Func<SqliteDataReader, T> map, CancellationToken ct, params object?[] args)
        => ReadAsync<IReadOnlyList<T>>(c => Query(c, null, sql, map, args), ct);

    /// <summary>
    /// Read helper that maps by column name through Map&lt;T&gt;.
    /// </summary>
    private Task<IReadOnlyList<T>> ListAsync<T>(string sql, CancellationToken ct, params object?[] args) => ListAsync(sql, Map<T>, ct, args);

    /// <summary>
    /// Returns the first mapped row or null. All matching rows are still read and mapped before
    /// FirstOrDefault picks one.
    /// </summary>
    private Task<T?> FirstAsync<T>(string sql, Func<SqliteDataReader, T> map, CancellationToken ct, params object?[] args) where T : class
        => ReadAsync(c => Query(c, null, sql, map, args).FirstOrDefault(), ct);

    private Task<T?> FirstAsync<T>(string sql, CancellationToken ct, params object?[] args) where T : class => FirstAsync(sql, Map<T>, ct, args);

    /// <summary>
    /// Converts values to their stored forms. Guid becomes lowercase hyphenated text, dates and
    /// times use the fixed formats above, DateTimeOffset uses round-trip text, bool becomes 1 or 0,
    /// enums become their integer value, and null becomes DBNull. Int, long, double, string and
    /// byte[] pass to the driver unchanged.
    /// </summary>
    private static object ToDb(object? v) => v switch
    {
        null => DBNull.Value,
        Guid g => g.ToString("D"),
        DateOnly d => d.ToString(DateOnlyFormat, Inv),
        TimeOnly t => t.ToString(TimeOnlyFormat, Inv),
        DateTimeOffset o => o.ToString(DateTimeOffsetFormat, Inv),
        bool b => b ? 1L : 0L,
        Enum e => Convert.ToInt64(e, Inv),
        _ => v,
    };

    /// <summary>
    /// Reverses ToDb for a property or column type, mapping Nullable&lt;T&gt; through its
    /// underlying type. Guid, DateOnly, TimeOnly and DateTimeOffset expect text and throw on any
    /// other storage class. Integers become enum members, or bool where any nonzero value is true.
    /// Other types go through Convert.ChangeType, so a stored 5L becomes int 5.
    /// </summary>
    private static object FromDb(object v, Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t == typeof(string)) return Convert.ToString(v, Inv)!;
        if (t == typeof(Guid)) return Guid.Parse((string)v);
        if (t == typeof(DateOnly)) return DateOnly.ParseExact((string)v, DateOnlyFormat, Inv);
        if (t == typeof(TimeOnly)) return TimeOnly.Parse((string)v, Inv);
        if (t == typeof(DateTimeOffset)) return DateTimeOffset.Parse((string)v, Inv, DateTimeStyles.RoundtripKind);
        if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(v, Inv));
        if (t == typeof(bool)) return Convert.ToInt64(v, Inv) != 0;
        if (t == typeof(byte[])) return (byte[])v;
        return Convert.ChangeType(v, t, Inv);
    }

    /// <summary>
    /// Decides which properties map to columns. Collections and nested objects such as role lists,
    /// cadences, slots and plans are left to the hand-written readers and the extra dictionaries.
    /// </summary>
    private static bool IsScalar(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(Guid) || t == typeof(DateOnly)
            || t == typeof(TimeOnly) || t == typeof(DateTimeOffset) || t == typeof(byte[]);
    }

    /// <summary>Reads a column by ordinal; NULL gives the type's default.</summary>
    private static TV Get<TV>(SqliteDataReader r, int i) => r.IsDBNull(i) ? default! : (TV)FromDb(r.GetValue(i), typeof(TV));

    /// <summary>
    /// Looks the column up by name with GetOrdinal, which throws if the result set has no such
    /// column. The readers that use it therefore select *.
    /// </summary>
    private static TV Get<TV>(SqliteDataReader r, string column) => Get<TV>(r, r.GetOrdinal(column));

    /// <summary>
    /// Keeps only properties with both a getter and a setter, so read-only properties never map to
    /// columns.
    /// </summary>
    private static Dictionary<string, PropertyInfo> Props(Type type) => s_props.GetOrAdd(type, t =>
        t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).ToDictionary(p => p.Name));

    /// <summary>
    /// Fills a new entity from the columns whose names match its scalar properties; a NULL column
    /// leaves the property's default.
    /// </summary>
    private static T Map<T>(SqliteDataReader r)
    {
        // Requires a public parameterless constructor on T.
        var entity = Activator.CreateInstance<T>();
        var props = Props(typeof(T));
        // Matches columns by exact, case-sensitive name. A column with no scalar property of that
        // name is skipped, such as the flattened CongregationRoles text against the role list.
        for (var i = 0; i < r.FieldCount; i++)
            if (!r.IsDBNull(i) && props.TryGetValue(r.GetName(i), out var p) && IsScalar(p.PropertyType))
                p.SetValue(entity, FromDb(r.GetValue(i), p.PropertyType));
        return entity;
    }

    /// <summary>
    /// Text form of one key part in a sync entity id. Unlike ToDb, an enum gives its member name
    /// rather than its number, and null gives an empty string. Other numbers use invariant
    /// formatting, so position 3 gives "3".
    /// </summary>
    private static string KeyPart(object? v) => v switch
    {
        Guid g => g.ToString("D"),
        DateOnly d => d.ToString(DateOnlyFormat, Inv),
        TimeOnly t => t.ToString(TimeOnlyFormat, Inv),
        Enum e => e.ToString(),
        IFormattable f => f.ToString(null, Inv),
        _ => v?.ToString() ?? "",
    };

    /// <summary>Flattened list columns: the items' key forms (enum names, Guid "D") joined by commas.</summary>
    private static string JoinList<TI>(IEnumerable<TI>? items) => items is null ? "" : string.Join(',', items.Select(i => KeyPart(i)));

    /// <summary>
    /// Reverses JoinList for enum and Guid items only. Null or blank text gives an empty list.
    /// Entries are trimmed, empty entries are dropped, and enum names match case-insensitively, so
    /// " x, ,y " yields two items, x and y. Any other item type fails the cast through Guid.
    /// </summary>
    private static List<TI> ParseList<TI>(string? text) => string.IsNullOrWhiteSpace(text)
        ? []
        : text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => typeof(TI).IsEnum ? (TI)Enum.Parse(typeof(TI), s, true) : (TI)(object)Guid.Parse(s)).ToList();

    /// <summary>
    /// Null becomes a NULL column rather than the JSON text null.
    /// </summary>
    private static string? ToJson<TV>(TV? value) => value is null ? null : JsonSerializer.Serialize(value, MobileJson);

    /// <summary>
    /// NULL or empty text gives default(TV), which is null for reference types.
    /// </summary>
    private static TV? FromJson<TV>(string? json) => string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<TV>(json, MobileJson);

    /// <summary>The table's columns and its primary-key columns in key order, as the file really has them.</summary>
    private (string[] Columns, string[] Keys) Table(SqliteTransaction tx, string table)
    {
        lock (_tables)
        {
            if (_tables.TryGetValue(table, out var known)) return known;
            // In table_info, column 1 holds the name and column 5 the 1-based position in the
            // primary key, with 0 for non-key columns.
            var rows = Query(tx.Connection!, tx, $"PRAGMA table_info(\"{table}\")", r => (Name: r.GetString(1), Pk: r.GetInt32(5)));
            // Keys are ordered by key position. CleaningAssignment gives WeekStart, DutyTypeId,
            // ServiceGroupId, which is the order DeleteRow expects its key parts in.
            var info = (rows.Select(c => c.Name).ToArray(), rows.Where(c => c.Pk > 0).OrderBy(c => c.Pk).Select(c => c.Name).ToArray());
            _tables[table] = info;
            return info;
        }
    }

    /// <summary>
    /// Inserts or updates one row on its primary key: every column of the table takes the value of
    /// the same-named property (or of <paramref name="extra"/>); columns with neither keep their default.
    /// </summary>
    private void Upsert(SqliteTransaction tx, string table, object entity, Dictionary<string, object?>? extra = null)
    {
        // Uses the file's real layout, so a table column the entity knows nothing about is never
        // written by mistake.
        var (columns, keys) = Table(tx, table);
        var props = Props(entity.GetType());
        var cols = new List<string>();
        var args = new List<object?>();
        foreach (var c in columns)
        {
            // An extra entry wins over a property even when its value is null, which writes NULL.
            // A column with neither is left out of the INSERT list and the update list: a new row
            // takes the column default, and an existing row keeps its value.
            if (extra is not null && extra.TryGetValue(c, out var v)) { }
            else if (props.TryGetValue(c, out var p) && IsScalar(p.PropertyType)) v = p.GetValue(entity);
            else continue;
            cols.Add(c);
            args.Add(v);
        }
        // Key columns are never updated. When every written column is a key column, as in
        // PersonDutyTypeAssignment, the statement becomes DO NOTHING, so saving an existing pair
        // leaves the row as it is.
        var updates = cols.Where(c => !keys.Contains(c)).Select(c => $"\"{c}\" = excluded.\"{c}\"").ToList();
        // Parameter numbers follow the order of cols, which matches args. A ServiceGroup becomes
        // INSERT of Id, Name, CreatedAt, UpdatedAt with $p0 to $p3, ON CONFLICT ("Id") DO UPDATE
        // SET of the three non-key columns from excluded.
        Execute(tx,
            $"INSERT INTO \"{table}\" ({string.Join(", ", cols.Select(c => $"\"{c}\""))}) VALUES ({string.Join(", ", cols.Select((_, i) => "$p" + i))}) "
            + $"ON CONFLICT ({string.Join(", ", keys.Select(k => $"\"{k}\""))}) DO " + (updates.Count == 0 ? "NOTHING" : "UPDATE SET " + string.Join(", ", updates)),
            args.ToArray());
    }

    /// <summary>Deletes one row by its primary key (parts in key order) and stamps the delete.</summary>
    private void DeleteRow(SqliteTransaction tx, string table, params object[] key)
    {
        // Key parts must come in primary-key order and match the number of key columns; they bind
        // to $p0 onward in the WHERE clause.
        var keys = Table(tx, table).Keys;
        Execute(tx, $"DELETE FROM \"{table}\" WHERE " + string.Join(" AND ", keys.Select((k, i) => $"\"{k}\" = $p{i}")), key);
        // The stamp is written even when no row matched, so deleting an absent synced record still
        // records a tombstone and an outbox delete. A MeetingTaskAssignment id joins the date
        // text, the duty type Guid and the position with '|'.
        Stamp(tx, table, string.Join('|', key.Select(KeyPart)), Guid.Empty, null);
    }

    /// <summary>
    /// The upsert and the stamp share one transaction, so a failed stamp also undoes the row write.
    /// The table name comes from the static type T.
    /// </summary>
    private Task SaveAsync<T>(T entity, CancellationToken ct, Dictionary<string, object?>? extra = null) where T : class
        => WriteAsync(tx => { Upsert(tx, typeof(T).Name, entity, extra); StampSave(tx, entity); }, ct);

    /// <summary>
    /// Deletes from T's table; the key parts follow that table's key order.
    /// </summary>
    private Task DeleteAsync<T>(CancellationToken ct, params object[] key) => WriteAsync(tx => DeleteRow(tx, typeof(T).Name, key), ct);

    /// <summary>
    /// Stamps an upsert: the entity id is its key columns' values joined with '|' ("singleton" for a
    /// key column the entity has no property for), the payload the entity as JSON.
    /// </summary>
    private void StampSave(SqliteTransaction tx, object entity)
    {
        // The runtime type decides which table's key columns form the id and what the JSON payload
        // contains.
        var type = entity.GetType();
        // Returns early for suppressed replays and unsynced tables, before any reflection or
        // serialization.
        if (_stampSuppressed.Value > 0 || s_unsyncedTypes.Contains(type.Name)) return;
        var props = Props(type);
        // A MenuPermission id is the person Guid and the menu key joined by '|'. A single-column
        // key gives just that column's value.
        var id = string.Join('|', Table(tx, type.Name).Keys.Select(k => props.TryGetValue(k, out var p) ? KeyPart(p.GetValue(entity)) : "singleton"));
        // An entity without a Guid UpdatedBy property is stamped with Guid.Empty.
        var by = props.TryGetValue("UpdatedBy", out var u) && u.GetValue(entity) is Guid g ? g : Guid.Empty;
        // The payload uses the default serializer options and the runtime type, so it captures
        // every public property, lists included. A ScheduleEvent, for example, carries its Slots.
        Stamp(tx, type.Name, id, by, JsonSerializer.SerializeToUtf8Bytes(entity, type));
    }

    /// <summary>A null payload stamps a delete.</summary>
    private void Stamp(SqliteTransaction tx, string entityType, string entityId, Guid updatedBy, byte[]? payload)
    {
        // The check is repeated here because DeleteRow calls Stamp directly, without passing
        // through StampSave.
        if (_stampSuppressed.Value > 0 || s_unsyncedTypes.Contains(entityType)) return;
        // The state row and the outbox row get this same value, which RemoveOutboxEntriesAsync
        // later matches on.
        var hlc = _syncClock.Current;
        WriteSyncState(tx, entityType, entityId, hlc, updatedBy, payload is null);
        // INSERT OR REPLACE keeps one pending entry per record: an upsert followed by a delete
        // before a push leaves only the delete, with the later HLC. A delete stores an empty byte
        // array, not NULL, as its payload.
        Execute(tx, "INSERT OR REPLACE INTO SyncOutbox (EntityType, EntityId, Operation, HlcTimestamp, UpdatedBy, CreatedAt, Payload) VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6)",
            entityType, entityId, (payload is null ? SyncOperation.Delete : SyncOperation.Upsert).ToString(), hlc, updatedBy, DateTimeOffset.UtcNow, payload ?? []);
    }

    /// <summary>
    /// Keeps each record in at most one of the two tables: a delete drops the SyncState row before
    /// writing the tombstone, and an upsert drops the tombstone before writing state. It ignores
    /// suppression, which lets RecordRemoteStateAsync write peer state without adding an outbox
    /// row.
    /// </summary>
    private static void WriteSyncState(SqliteTransaction tx, string entityType, string entityId, long hlc, Guid by, bool deleted)
    {
        Execute(tx, $"DELETE FROM {(deleted ? "SyncState" : "SyncTombstone")} WHERE EntityType = $p0 AND EntityId = $p1", entityType, entityId);
        Execute(tx, deleted
            ? "INSERT OR REPLACE INTO SyncTombstone (EntityType, EntityId, HlcTimestamp, DeletedBy) VALUES ($p0, $p1, $p2, $p3)"
            : "INSERT OR REPLACE INTO SyncState (EntityType, EntityId, HlcTimestamp, UpdatedBy) VALUES ($p0, $p1, $p2, $p3)",
            entityType, entityId, hlc, by);
    }

    /// <summary>
    /// Upserts the child rows of one parent and removes the parent's rows that are no longer listed.
    /// </summary>
    private void SaveChildren<TC>(SqliteTransaction tx, string parentColumn, object parentKey, IReadOnlyCollection<TC> children, Func<TC, Guid> id) where TC : class
    {
        // Deletes the parent's children whose Id is missing from the JSON array of kept ids.
        // JsonSerializer writes Guids in the same lowercase hyphenated form as ToDb, so the text
        // comparison matches. An empty collection serializes as [] and removes every child of that
        // parent.
        Execute(tx, $"DELETE FROM {typeof(TC).Name} WHERE {parentColumn} = $p0 AND Id NOT IN (SELECT value FROM json_each($p1))",
            parentKey, JsonSerializer.Serialize(children.Select(id)));
        // The parent column is set from parentKey through extra, overriding whatever each child's
        // own property holds.
        foreach (var c in children) Upsert(tx, typeof(TC).Name, c, new() { [parentColumn] = parentKey });
    }

    // ── Concrete-class members used by the sync engine and the apps ────────────

    public Task<IReadOnlyList<SyncOutboxEntry>> GetOutboxAsync(int limit = 500, CancellationToken cancellationToken = default)
        => ListAsync("SELECT EntityType, EntityId, Operation, HlcTimestamp, UpdatedBy, CreatedAt, Payload FROM SyncOutbox ORDER BY HlcTimestamp LIMIT $p0",
            r => new SyncOutboxEntry(r.GetString(0), r.GetString(1), Enum.Parse<SyncOperation>(r.GetString(2)), r.GetInt64(3),
                Get<Guid>(r, 4), Get<DateTimeOffset>(r, 5), Get<byte[]>(r, 6) ?? []), cancellationToken, limit);

    /// <summary>
    /// GetOutboxAsync returns at most limit rows in ascending HLC order and reads a NULL payload as
    /// an empty array. The delete here also matches HlcTimestamp, so an entry replaced by a newer
    /// edit after that read is kept for the next push.
    /// </summary>
    public Task RemoveOutboxEntriesAsync(IReadOnlyList<SyncOutboxEntry> entries, CancellationToken cancellationToken = default)
        => WriteAsync(tx =>
        {
            foreach (var e in entries)
                Execute(tx, "DELETE FROM SyncOutbox WHERE EntityType = $p0 AND EntityId = $p1 AND HlcTimestamp = $p2", e.EntityType, e.EntityId, e.HlcTimestamp);
        }, cancellationToken);

    /// <summary>
    /// Returns null when the record has no live state, either because it was never stamped or
    /// because it is tombstoned.
    /// </summary>
    public Task<SyncStateEntry?> GetSyncStateAsync(string entityType, string entityId, CancellationToken cancellationToken = default)
        => FirstAsync("SELECT EntityType, EntityId, HlcTimestamp, UpdatedBy FROM SyncState WHERE EntityType = $p0 AND EntityId = $p1",
            r => new SyncStateEntry(r.GetString(0), r.GetString(1), r.GetInt64(2), Get<Guid>(r, 3)), cancellationToken, entityType, entityId);

    /// <summary>
    /// Returns null when the record was never deleted, or was upserted after its delete, since an
    /// upsert drops the tombstone.
    /// </summary>
    public Task<SyncTombstoneEntry?> GetSyncTombstoneAsync(string entityType, string entityId, CancellationToken cancellationToken = default)
        => FirstAsync("SELECT EntityType, EntityId, HlcTimestamp, DeletedBy FROM SyncTombstone WHERE EntityType = $p0 AND EntityId = $p1",
            r => new SyncTombstoneEntry(r.GetString(0), r.GetString(1), r.GetInt64(2), Get<Guid>(r, 3)), cancellationToken, entityType, entityId);

    /// <summary>Records a change merged from a peer: its state or tombstone, with no outbox row.</summary>
    public Task RecordRemoteStateAsync(string entityType, string entityId, long hlc, Guid updatedBy, bool deleted, CancellationToken cancellationToken = default)
        => WriteAsync(tx => WriteSyncState(tx, entityType, entityId, hlc, updatedBy, deleted), cancellationToken);

    /// <summary>
    /// A missing key reads as 0, the default of long.
    /// </summary>
    public Task<long> GetSyncCursorAsync(string name, CancellationToken cancellationToken = default)
        => ReadAsync(c => Query(c, null, "SELECT Value FROM SyncCursor WHERE Key = $p0", r => r.GetInt64(0), name).FirstOrDefault(), cancellationToken);

    /// <summary>
    /// Overwrites any earlier value without comparing it to the new one.
    /// </summary>
    public Task SetSyncCursorAsync(string name, long value, CancellationToken cancellationToken = default)
        => WriteAsync(tx => Execute(tx, "INSERT INTO SyncCursor (Key, Value) VALUES ($p0, $p1) ON CONFLICT (Key) DO UPDATE SET Value = excluded.Value", name, value), cancellationToken);

    /// <summary>Removes what the sample seed wrote (<see cref="SampleDataSeeder"/>), its profile included.</summary>
    public async Task PurgeSampleDataAsync(CancellationToken cancellationToken = default)
    {
        // Purges the seeded rows first. The profile is then read and removed only if its id is a
        // sample row id or its name is the sample congregation name; that delete is stamped like
        // any other.
        await SampleDataSeeder.PurgeAsync(this, cancellationToken).ConfigureAwait(false);
        var profile = await GetCongregationProfileAsync(cancellationToken).ConfigureAwait(false);
        if (profile is not null && (SampleDataSeeder.IsSampleRowId(profile.Id) || profile.Name == SampleDataSeeder.CongregationName))
            await WriteAsync(tx => DeleteRow(tx, nameof(CongregationProfile), profile.Id), cancellationToken).ConfigureAwait(false);
    }

    // ── ICongregationRepository ────────────────────────────────────────────────

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The whole script runs as one multi-statement command inside one transaction. Call this
        // before any other method on a new file, since they all assume the tables exist. On an
        // empty file MAX yields NULL, which is read as 0 for the clock.
        await WriteAsync(tx => Execute(tx, SchemaScript), cancellationToken).ConfigureAwait(false);
        // Local stamps continue after the newest HLC already recorded in this file.
        _syncClock.Observe(await ReadAsync(c => Query(c, null,
            "SELECT MAX(HlcTimestamp) FROM (SELECT HlcTimestamp FROM SyncState UNION ALL SELECT HlcTimestamp FROM SyncTombstone)",
            r => r.IsDBNull(0) ? 0L : r.GetInt64(0)).First(), cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Goes through ReadAsync, so it runs with the gate held but outside a transaction. TRUNCATE
    /// copies the WAL into the main file and empties the WAL file.
    /// </summary>
    public Task CheckpointAsync(CancellationToken cancellationToken = default)
        => ReadAsync(c => { using var cmd = Command(c, null, "PRAGMA wal_checkpoint(TRUNCATE)", []); return cmd.ExecuteNonQuery(); }, cancellationToken);

    /// <summary>
    /// Completes at once: connections are opened and disposed per call, so the instance holds no
    /// connection between calls.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    // People, groups, duties

    private static Person ReadPerson(SqliteDataReader r)
    {
        // Map skips the role list because it is not scalar; the comma-separated text column fills
        // it instead.
        var p = Map<Person>(r);
        p.CongregationRoles = ParseList<CongregationRole>(Get<string>(r, "CongregationRoles"));
        return p;
    }

    public Task<Person?> FindPersonAsync(Guid id, CancellationToken cancellationToken = default)
        => FirstAsync("SELECT * FROM Person WHERE Id = $p0", ReadPerson, cancellationToken, id);

    /// <summary>
    /// NOCASE folds only ASCII letters, so names that differ only in the case of other letters sort
    /// as different.
    /// </summary>
    public Task<IReadOnlyList<Person>> GetAllPeopleAsync(CancellationToken cancellationToken = default)
        => ListAsync("SELECT * FROM Person ORDER BY DisplayName COLLATE NOCASE", ReadPerson, cancellationToken);

    /// <summary>
    /// Roles are flattened to their member names joined by commas with no spaces, so two roles
    /// become two names separated by one comma.
    /// </summary>
    public Task SavePersonAsync(Person person, CancellationToken cancellationToken = default)
        => SaveAsync(person, cancellationToken, new() { ["CongregationRoles"] = JoinList(person.CongregationRoles) });

    /// <summary>
    /// The manual cascade: rows that belong to the person go, references to the person are cleared,
    /// so the delete succeeds with foreign keys on. Peers apply the same cascade on their delete.
    /// </summary>
    private const string PersonDeleteCascade = """
DELETE FROM DutyCategoryPermission WHERE PersonId = $p0;
DELETE FROM MenuPermission WHERE PersonId = $p0;
DELETE FROM UserActivity WHERE PersonId = $p0;
DELETE FROM GlobalPermissionGrant WHERE PersonId = $p0;
DELETE FROM UnavailabilityEntry WHERE PersonId = $p0;
DELETE FROM SwapRequest WHERE RequestedByPersonId = $p0;
UPDATE SwapRequest SET ProposedReplacementPersonId = NULL WHERE ProposedReplacementPersonId = $p0;
UPDATE SwapRequest SET ResolvedByPersonId = NULL WHERE ResolvedByPersonId = $p0;
DELETE FROM Device WHERE PersonId = $p0;
DELETE FROM EmergencyContact WHERE PersonId = $p0;
UPDATE EmergencyContact SET LinkedPersonId = NULL WHERE LinkedPersonId = $p0;
DELETE FROM FieldServiceActivity WHERE PersonId = $p0;
DELETE FROM PersonDutyTypeAssignment WHERE PersonId = $p0;
UPDATE AssignmentSlot SET AssignedPersonId = NULL WHERE AssignedPersonId = $p0;
UPDATE PublicTalkMeeting SET ChairmanId = NULL WHERE ChairmanId = $p0;
UPDATE PublicTalkMeeting SET ReaderId = NULL WHERE ReaderId = $p0;
UPDATE PublicTalkMeeting SET ClosingPrayerId = NULL WHERE ClosingPrayerId = $p0;
UPDATE PublicTalkMeeting SET HostId = NULL WHERE HostId = $p0;
UPDATE PublicTalkMeeting SET HostRequestId = NULL WHERE HostRequestId = $p0;
UPDATE LifeAndMinistryMeeting SET ChairmanId = NULL WHERE ChairmanId = $p0;
UPDATE LifeAndMinistryMeeting SET OpeningPrayerId = NULL WHERE OpeningPrayerId = $p0;
UPDATE LifeAndMinistryMeeting SET ClosingPrayerId = NULL WHERE ClosingPrayerId = $p0;
UPDATE LifeAndMinistryPart SET AssigneeId = NULL WHERE AssigneeId = $p0;
UPDATE LifeAndMinistryPart SET AssistantId = NULL WHERE AssistantId = $p0;
DELETE FROM MeetingTaskAssignment WHERE PersonId = $p0;
UPDATE FieldServiceAssignment SET ConductorId = NULL WHERE ConductorId = $p0;
UPDATE FieldServiceAssignment SET HostId = NULL WHERE HostId = $p0;
UPDATE FieldServiceAssignment SET TechnicianId = NULL WHERE TechnicianId = $p0;
DELETE FROM PublicWitnessingSignup WHERE PersonId = $p0;
DELETE FROM TerritoryAssignment WHERE PersonId = $p0;
DELETE FROM MobileAppUser WHERE PersonId = $p0;
DELETE FROM SpeakerAwayEngagement WHERE PersonId = $p0;
UPDATE CongregationRoleAssignment SET PersonId = NULL WHERE PersonId = $p0;
UPDATE CongregationRoleAssignment SET Helper1Id = NULL WHERE Helper1Id = $p0;
UPDATE CongregationRoleAssignment SET Helper2Id = NULL WHERE Helper2Id = $p0;
""";

    /// <summary>
    /// The cascade runs first in the same transaction, so with foreign keys on, the Person delete
    /// finds no referencing rows. Only the Person row is stamped; the rows the cascade deletes or
    /// clears get no stamps of their own.
    /// </summary>
    public Task DeletePersonAsync(Guid id, CancellationToken cancellationToken = default)
        => WriteAsync(tx => { Execute(tx, PersonDeleteCascade, id); DeleteRow(tx, nameof(Person), id); }, cancellationToken);

    /// <summary>
    /// Ordered by OrderIndex; contacts with equal indexes come back in no defined order.
    /// </summary>
    public Task<IReadOnlyList<EmergencyContact>> GetEmergencyContactsForPersonAsync(Guid personId, CancellationToken cancellationToken = default)
        => ListAsync<EmergencyContact>("SELECT * FROM EmergencyContact WHERE PersonId = $p0 ORDER BY OrderIndex", cancellationToken, personId);

    public Task SaveEmergencyContactAsync(EmergencyContact contact, CancellationToken cancellationToken = default) => SaveAsync(contact, cancellationToken);

    public Task DeleteEmergencyContactAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<EmergencyContact>(cancellationToken, id);

    public Task<IReadOnlyList<ServiceGroup>> GetAllServiceGroupsAsync(CancellationToken cancellationToken = default)
        => ListAsync<ServiceGroup>("SELECT * FROM ServiceGroup ORDER BY Name COLLATE NOCASE", cancellationToken);

    public Task SaveServiceGroupAsync(ServiceGroup group, CancellationToken cancellationToken = default) => SaveAsync(group, cancellationToken);

    /// <summary>
    /// There is no manual cascade here. With foreign keys on, the delete fails while a
    /// CleaningAssignment or CongregationEvent still references the group.
    /// </summary>
    public Task DeleteServiceGroupAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<ServiceGroup>(cancellationToken, id);

    private static DutyType ReadDutyType(SqliteDataReader r)
    {
        // EligibilityRule is rebuilt from the two flattened columns. A blank column gives an empty
        // allowed list.
        var d = Map<DutyType>(r);
        d.EligibilityRule = new EligibilityRule
        {
            AllowedRoles = ParseList<CongregationRole>(Get<string>(r, "EligibilityAllowedRoles")),
            AllowedGenders = ParseList<Gender>(Get<string>(r, "EligibilityAllowedGenders")),
        };
        return d;
    }

    public Task<DutyType?> FindDutyTypeAsync(Guid id, CancellationToken cancellationToken = default)
        => FirstAsync("SELECT * FROM DutyType WHERE Id = $p0", ReadDutyType, cancellationToken, id);

    public Task<IReadOnlyList<DutyType>> GetAllDutyTypesAsync(CancellationToken cancellationToken = default)
        => ListAsync("SELECT * FROM DutyType ORDER BY Name COLLATE NOCASE", ReadDutyType, cancellationToken);

    /// <summary>A duty type without a section is stored with the column's default section (5).</summary>
    public Task SaveDutyTypeAsync(DutyType dutyType, CancellationToken cancellationToken = default)
        => SaveAsync(dutyType, cancellationToken, new()
        {
            ["EligibilityAllowedRoles"] = JoinList(dutyType.EligibilityRule?.AllowedRoles),
            ["EligibilityAllowedGenders"] = JoinList(dutyType.EligibilityRule?.AllowedGenders),
            ["Section"] = dutyType.Section is { } section ? section : 5L,
        });

    /// <summary>
    /// With foreign keys on, the delete fails while a slot template, assignment slot, task,
    /// cleaning or person assignment still references the type.
    /// </summary>
    public Task DeleteDutyTypeAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<DutyType>(cancellationToken, id);

    public Task<IReadOnlyList<DutyCategoryPermission>> GetDutyCategoryPermissionsForPersonAsync(Guid personId, CancellationToken cancellationToken = default)
        => ListAsync<DutyCategoryPermission>("SELECT * FROM DutyCategoryPermission WHERE PersonId = $p0 ORDER BY DutyCategory", cancellationToken, personId);

    public Task SaveDutyCategoryPermissionAsync(DutyCategoryPermission permission, CancellationToken cancellationToken = default) => SaveAsync(permission, cancellationToken);

    /// <summary>
    /// Key parts bind in the table's key order, PersonId then DutyCategory. The category binds as
    /// its integer, while the stamped id uses its member name.
    /// </summary>
    public Task DeleteDutyCategoryPermissionAsync(Guid personId, DutyCategory dutyCategory, CancellationToken cancellationToken = default)
        => DeleteAsync<DutyCategoryPermission>(cancellationToken, personId, dutyCategory);

    public Task<IReadOnlyList<MenuPermission>> GetMenuPermissionsForPersonAsync(Guid personId, CancellationToken cancellationToken = default)
        => ListAsync<MenuPermission>("SELECT * FROM MenuPermission WHERE PersonId = $p0 ORDER BY MenuKey", cancellationToken, personId);

    public Task SaveMenuPermissionAsync(MenuPermission permission, CancellationToken cancellationToken = default) => SaveAsync(permission, cancellationToken);

    /// <summary>
    /// The menu key is a string key part and goes into the stamped id unchanged.
    /// </summary>
    public Task DeleteMenuPermissionAsync(Guid personId, string menuKey, CancellationToken cancellationToken = default)
        => DeleteAsync<MenuPermission>(cancellationToken, personId, menuKey);

    public Task<IReadOnlyList<UserActivity>> GetAllUserActivityAsync(CancellationToken cancellationToken = default)
        => ListAsync<UserActivity>("SELECT * FROM UserActivity ORDER BY LastSeenUtc DESC", cancellationToken);

    public Task SaveUserActivityAsync(UserActivity activity, CancellationToken cancellationToken = default) => SaveAsync(activity, cancellationToken);

    public Task DeleteUserActivityAsync(Guid personId, CancellationToken cancellationToken = default) => DeleteAsync<UserActivity>(cancellationToken, personId);

    public Task<IReadOnlyList<MobileAppInstall>> GetAllMobileAppInstallsAsync(CancellationToken cancellationToken = default)
        => ListAsync<MobileAppInstall>("SELECT * FROM MobileAppInstall ORDER BY LastSeenUtc DESC", cancellationToken);

    public Task SaveMobileAppInstallAsync(MobileAppInstall install, CancellationToken cancellationToken = default) => SaveAsync(install, cancellationToken);

    /// <summary>
    /// Keyed by the device id string, so the stamped id is that same text.
    /// </summary>
    public Task DeleteMobileAppInstallAsync(string deviceId, CancellationToken cancellationToken = default) => DeleteAsync<MobileAppInstall>(cancellationToken, deviceId);

    // Notifications (read by ordinal through NotificationColumns)

    private static Notification ReadNotification(SqliteDataReader r) => new()
    {
        Id = Get<Guid>(r, 0),
        RecipientPersonId = Get<Guid>(r, 1),
        Kind = Get<NotificationKind>(r, 2),
        Title = Get<string>(r, 3) ?? "",
        Body = Get<string>(r, 4) ?? "",
        Link = Get<string>(r, 5) ?? "",
        RequiresResponse = Get<bool>(r, 6),
        Response = Get<NotificationResponse>(r, 7),
        CreatedAt = Get<DateTimeOffset>(r, 8),
        CreatedBy = Get<Guid>(r, 9),
        ReadAt = Get<DateTimeOffset?>(r, 10),
        RespondedAt = Get<DateTimeOffset?>(r, 11),
        UpdatedAt = Get<DateTimeOffset>(r, 12),
        UpdatedBy = Get<Guid>(r, 13),
        ResponseOptions = Get<string>(r, 14) ?? "",
        ResponseChoice = Get<string>(r, 15) ?? "",
        ResponseDeadline = Get<DateTimeOffset?>(r, 16),
        BatchId = Get<Guid>(r, 17),
    };

    /// <summary>
    /// Every notification query selects NotificationColumns because ReadNotification uses fixed
    /// ordinals. In the assignment lookup that follows, backslashes are doubled before % and _ are
    /// escaped. So a prefix a_b% becomes a\_b\% and matches only links that begin with those
    /// literal characters. SQLite LIKE still ignores ASCII case.
    /// </summary>
    public Task<IReadOnlyList<Notification>> GetAllNotificationsAsync(CancellationToken cancellationToken = default)
        => ListAsync($"SELECT {NotificationColumns} FROM Notification ORDER BY CreatedAt", ReadNotification, cancellationToken);

    /// <summary>Assignment requests whose Link starts with the prefix (taken literally, LIKE wildcards escaped).</summary>
    public Task<IReadOnlyList<Notification>> GetAssignmentNotificationsAsync(string? linkPrefix = null, CancellationToken cancellationToken = default)
        => ListAsync($"SELECT {NotificationColumns} FROM Notification WHERE Kind = $p0 AND ($p1 IS NULL OR Link LIKE $p1 || '%' ESCAPE '\\') ORDER BY CreatedAt",
            ReadNotification, cancellationToken, NotificationKind.Assignment, linkPrefix?.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_"));

    public Task<IReadOnlyList<Notification>> GetNotificationsForPersonAsync(Guid personId, CancellationToken cancellationToken = default)
        => ListAsync($"SELECT {NotificationColumns} FROM Notification WHERE RecipientPersonId = $p0 ORDER BY CreatedAt", ReadNotification, cancellationToken, personId);

    public Task SaveNotificationAsync(Notification notification, CancellationToken cancellationToken = default) => SaveAsync(notification, cancellationToken);

    public Task DeleteNotificationAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<Notification>(cancellationToken, id);

    public Task<GlobalPermissionGrant?> FindGlobalPermissionGrantAsync(Guid personId, CancellationToken cancellationToken = default)
        => FirstAsync<GlobalPermissionGrant>("SELECT * FROM GlobalPermissionGrant WHERE PersonId = $p0", cancellationToken, personId);

    public Task SaveGlobalPermissionGrantAsync(GlobalPermissionGrant grant, CancellationToken cancellationToken = default) => SaveAsync(grant, cancellationToken);

    public Task DeleteGlobalPermissionGrantAsync(Guid personId, CancellationToken cancellationToken = default) => DeleteAsync<GlobalPermissionGrant>(cancellationToken, personId);

    // Schedule

    public Task<CongregationMeetingSchedule?> FindCongregationMeetingScheduleAsync(EventType eventType, CancellationToken cancellationToken = default)
        => FirstAsync<CongregationMeetingSchedule>("SELECT * FROM CongregationMeetingSchedule WHERE EventType = $p0", cancellationToken, eventType);

    public Task<IReadOnlyList<CongregationMeetingSchedule>> GetAllCongregationMeetingSchedulesAsync(CancellationToken cancellationToken = default)
        => ListAsync<CongregationMeetingSchedule>("SELECT * FROM CongregationMeetingSchedule ORDER BY EventType", cancellationToken);

    public Task SaveCongregationMeetingScheduleAsync(CongregationMeetingSchedule schedule, CancellationToken cancellationToken = default) => SaveAsync(schedule, cancellationToken);

    /// <summary>
    /// The event type binds as its integer value, while the stamped id uses its member name.
    /// </summary>
    public Task DeleteCongregationMeetingScheduleAsync(EventType eventType, CancellationToken cancellationToken = default)
        => DeleteAsync<CongregationMeetingSchedule>(cancellationToken, eventType);

    private static SlotTemplate ReadSlotTemplate(SqliteDataReader r)
    {
        // Cadence is split across two columns. Map fills the other template fields, and this line
        // rebuilds the pair, reading a NULL week of month as null.
        var t = Map<SlotTemplate>(r);
        t.Cadence = new Cadence { Kind = Get<CadenceKind>(r, "CadenceKind"), WeekOfMonth = Get<int?>(r, "CadenceWeekOfMonth") };
        return t;
    }

    public Task<SlotTemplate?> FindSlotTemplateAsync(Guid id, CancellationToken cancellationToken = default)
        => FirstAsync("SELECT * FROM SlotTemplate WHERE Id = $p0", ReadSlotTemplate, cancellationToken, id);

    public Task<IReadOnlyList<SlotTemplate>> GetSlotTemplatesForEventTypeAsync(EventType eventType, CancellationToken cancellationToken = default)
        => ListAsync("SELECT * FROM SlotTemplate WHERE EventType = $p0 ORDER BY OrderIndex", ReadSlotTemplate, cancellationToken, eventType);

    /// <summary>
    /// Both cadence columns come from extra, with Kind stored as its integer value; Cadence itself
    /// must not be null.
    /// </summary>
    public Task SaveSlotTemplateAsync(SlotTemplate template, CancellationToken cancellationToken = default)
        => SaveAsync(template, cancellationToken, new() { ["CadenceKind"] = template.Cadence.Kind, ["CadenceWeekOfMonth"] = template.Cadence.WeekOfMonth });

    public Task DeleteSlotTemplateAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<SlotTemplate>(cancellationToken, id);

    /// <summary>
    /// Runs one extra query per event on the caller's connection and transaction, so a lookup
    /// inside a write sees rows written earlier in that write.
    /// </summary>
    private static List<ScheduleEvent> WithSlots(SqliteConnection c, SqliteTransaction? tx, List<ScheduleEvent> events)
    {
        foreach (var e in events)
            e.Slots = Query(c, tx, "SELECT * FROM AssignmentSlot WHERE ScheduleEventId = $p0", Map<AssignmentSlot>, e.Id);
        return events;
    }

    /// <summary>
    /// The slot query runs only for an event that matched; an unknown id returns null without
    /// querying slots.
    /// </summary>
    public Task<ScheduleEvent?> FindScheduleEventAsync(Guid id, CancellationToken cancellationToken = default)
        => ReadAsync(c => WithSlots(c, null, Query(c, null, "SELECT * FROM ScheduleEvent WHERE Id = $p0", Map<ScheduleEvent>, id)).FirstOrDefault(), cancellationToken);

    /// <summary>
    /// Both bounds are inclusive. Slots within each event come back in no set order, since their
    /// query has no ORDER BY.
    /// </summary>
    public Task<IReadOnlyList<ScheduleEvent>> GetScheduleEventsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default)
        => ReadAsync<IReadOnlyList<ScheduleEvent>>(c => WithSlots(c, null,
            Query(c, null, "SELECT * FROM ScheduleEvent WHERE Date BETWEEN $p0 AND $p1 ORDER BY Date, EventType", Map<ScheduleEvent>, start, end)), cancellationToken);

    public Task SaveScheduleEventAsync(ScheduleEvent scheduleEvent, CancellationToken cancellationToken = default)
        => WriteAsync(tx =>
        {
            // The event row goes first so the slots' ScheduleEventId reference holds with foreign
            // keys on. Stamping comes last and serializes the in-memory event with its slots,
            // since slots have no stamps of their own.
            Upsert(tx, nameof(ScheduleEvent), scheduleEvent);
            // Slots missing from scheduleEvent.Slots are deleted, so an empty list removes all of
            // the event's slots.
            SaveChildren(tx, nameof(AssignmentSlot.ScheduleEventId), scheduleEvent.Id, scheduleEvent.Slots, s => s.Id);
            StampSave(tx, scheduleEvent);
        }, cancellationToken);

    public Task DeleteScheduleEventAsync(Guid id, CancellationToken cancellationToken = default)
        => WriteAsync(tx =>
        {
            // Swap requests point at slots and slots point at the event, so deletion runs from
            // child to parent. These raw deletes write no stamps; the event's tombstone covers
            // them.
            Execute(tx, "DELETE FROM SwapRequest WHERE AssignmentSlotId IN (SELECT Id FROM AssignmentSlot WHERE ScheduleEventId = $p0); DELETE FROM AssignmentSlot WHERE ScheduleEventId = $p0", id);
            DeleteRow(tx, nameof(ScheduleEvent), id);
        }, cancellationToken);

    /// <summary>Slots sync inside their ScheduleEvent, so a slot change stamps the event with its slots.</summary>
    private void StampScheduleEvent(SqliteTransaction tx, Guid eventId)
    {
        // Reloads the event and its slots inside the transaction, so the payload includes the slot
        // just written. If no event has that id, nothing is stamped.
        foreach (var e in WithSlots(tx.Connection!, tx, Query(tx.Connection!, tx, "SELECT * FROM ScheduleEvent WHERE Id = $p0", Map<ScheduleEvent>, eventId)))
            StampSave(tx, e);
    }

    /// <summary>
    /// The slot's own stamp is skipped because its type is unsynced; the parent event is stamped
    /// instead.
    /// </summary>
    public Task SaveAssignmentSlotAsync(AssignmentSlot slot, CancellationToken cancellationToken = default)
        => WriteAsync(tx => { Upsert(tx, nameof(AssignmentSlot), slot); StampScheduleEvent(tx, slot.ScheduleEventId); }, cancellationToken);

    public Task DeleteAssignmentSlotAsync(Guid id, CancellationToken cancellationToken = default)
        => WriteAsync(tx =>
        {
            // The parent id is read before the delete, because the slot row is gone afterwards. An
            // unknown slot id yields no parent and therefore no stamp.
            var events = Query(tx.Connection!, tx, "SELECT ScheduleEventId FROM AssignmentSlot WHERE Id = $p0", r => Get<Guid>(r, 0), id);
            DeleteRow(tx, nameof(AssignmentSlot), id);
            foreach (var e in events) StampScheduleEvent(tx, e);
        }, cancellationToken);

    public Task<IReadOnlyList<UnavailabilityEntry>> GetUnavailabilityForPersonAsync(Guid personId, CancellationToken cancellationToken = default)
        => ListAsync<UnavailabilityEntry>("SELECT * FROM UnavailabilityEntry WHERE PersonId = $p0 ORDER BY DateRangeStart", cancellationToken, personId);

    public Task<IReadOnlyList<UnavailabilityEntry>> GetAllUnavailabilityAsync(CancellationToken cancellationToken = default)
        => ListAsync<UnavailabilityEntry>("SELECT * FROM UnavailabilityEntry ORDER BY DateRangeStart", cancellationToken);

    public Task SaveUnavailabilityEntryAsync(UnavailabilityEntry entry, CancellationToken cancellationToken = default) => SaveAsync(entry, cancellationToken);

    public Task DeleteUnavailabilityEntryAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<UnavailabilityEntry>(cancellationToken, id);

    public Task<IReadOnlyList<SwapRequest>> GetSwapRequestsForSlotAsync(Guid assignmentSlotId, CancellationToken cancellationToken = default)
        => ListAsync<SwapRequest>("SELECT * FROM SwapRequest WHERE AssignmentSlotId = $p0", cancellationToken, assignmentSlotId);

    public Task SaveSwapRequestAsync(SwapRequest request, CancellationToken cancellationToken = default) => SaveAsync(request, cancellationToken);

    public Task<IReadOnlyList<PersonDutyTypeAssignment>> GetDutyTypeAssignmentsForPersonAsync(Guid personId, CancellationToken cancellationToken = default)
        => ListAsync<PersonDutyTypeAssignment>("SELECT * FROM PersonDutyTypeAssignment WHERE PersonId = $p0", cancellationToken, personId);

    public Task<IReadOnlyList<PersonDutyTypeAssignment>> GetAllPersonDutyTypeAssignmentsAsync(CancellationToken cancellationToken = default)
        => ListAsync<PersonDutyTypeAssignment>("SELECT * FROM PersonDutyTypeAssignment", cancellationToken);

    /// <summary>
    /// Both columns are key columns, so saving an existing pair changes nothing in SQL but still
    /// stamps a fresh upsert.
    /// </summary>
    public Task SavePersonDutyTypeAssignmentAsync(PersonDutyTypeAssignment assignment, CancellationToken cancellationToken = default) => SaveAsync(assignment, cancellationToken);

    public Task DeletePersonDutyTypeAssignmentAsync(Guid personId, Guid dutyTypeId, CancellationToken cancellationToken = default)
        => DeleteAsync<PersonDutyTypeAssignment>(cancellationToken, personId, dutyTypeId);

    public Task<IReadOnlyList<Device>> GetDevicesForPersonAsync(Guid personId, CancellationToken cancellationToken = default)
        => ListAsync<Device>("SELECT * FROM Device WHERE PersonId = $p0", cancellationToken, personId);

    /// <summary>
    /// Device is unsynced, so this writes the row without any sync stamp.
    /// </summary>
    public Task SaveDeviceAsync(Device device, CancellationToken cancellationToken = default) => SaveAsync(device, cancellationToken);

    // Singletons and settings

    public Task<CongregationSharingConfig?> GetSharingConfigAsync(CancellationToken cancellationToken = default)
        => FirstAsync<CongregationSharingConfig>("SELECT * FROM CongregationSharingConfig LIMIT 1", cancellationToken);

    /// <summary>One configuration per database: a config of another congregation replaces the stored one.</summary>
    public Task SaveSharingConfigAsync(CongregationSharingConfig config, CancellationToken cancellationToken = default)
        => WriteAsync(tx =>
        {
            // Rows of any other congregation are removed first, leaving at most this config's row.
            // The table is unsynced, so nothing is stamped.
            Execute(tx, "DELETE FROM CongregationSharingConfig WHERE CongregationId <> $p0", config.CongregationId);
            Upsert(tx, nameof(CongregationSharingConfig), config);
        }, cancellationToken);

    /// <summary>
    /// UpdatedAt is round-trip text, so DESC picks the lexically greatest value as the newest
    /// profile.
    /// </summary>
    public Task<CongregationProfile?> GetCongregationProfileAsync(CancellationToken cancellationToken = default)
        => FirstAsync<CongregationProfile>("SELECT * FROM CongregationProfile ORDER BY UpdatedAt DESC LIMIT 1", cancellationToken);

    public Task SaveCongregationProfileAsync(CongregationProfile profile, CancellationToken cancellationToken = default) => SaveAsync(profile, cancellationToken);

    /// <summary>
    /// Returns null when no row holds the singleton id; otherwise the Json column is deserialized
    /// with Web defaults.
    /// </summary>
    public async Task<MobileAppSettings?> GetMobileAppSettingsAsync(CancellationToken cancellationToken = default)
        => FromJson<MobileAppSettings>(await ReadAsync(c => Query(c, null, "SELECT Json FROM MobileAppSettings WHERE Id = $p0", r => r.GetString(0), MobileAppSettings.SingletonId).FirstOrDefault(), cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Id and Json come from extra, so the whole object is stored as one JSON text. The stamped
    /// payload is serialized separately by StampSave with default options.
    /// </summary>
    public Task SaveMobileAppSettingsAsync(MobileAppSettings settings, CancellationToken cancellationToken = default)
        => SaveAsync(settings, cancellationToken, new() { ["Id"] = MobileAppSettings.SingletonId, ["Json"] = ToJson(settings) });

    public async Task<EmailTemplates?> GetEmailTemplatesAsync(CancellationToken cancellationToken = default)
        => FromJson<EmailTemplates>(await ReadAsync(c => Query(c, null, "SELECT Json FROM EmailTemplates WHERE Id = $p0", r => r.GetString(0), EmailTemplates.SingletonId).FirstOrDefault(), cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Uses the same single-row JSON layout as the mobile app settings, keyed by the templates'
    /// singleton id.
    /// </summary>
    public Task SaveEmailTemplatesAsync(EmailTemplates templates, CancellationToken cancellationToken = default)
        => SaveAsync(templates, cancellationToken, new() { ["Id"] = EmailTemplates.SingletonId, ["Json"] = ToJson(templates) });

    // Notice board

    public Task<IReadOnlyList<NoticeBoardItem>> GetNoticeBoardItemsAsync(CancellationToken cancellationToken = default)
        => ListAsync<NoticeBoardItem>("SELECT * FROM NoticeBoardItem ORDER BY Ordinal, DisplayDate", cancellationToken);

    public Task SaveNoticeBoardItemAsync(NoticeBoardItem item, CancellationToken cancellationToken = default) => SaveAsync(item, cancellationToken);

    /// <summary>
    /// Attachments are removed first in the same transaction. They are unsynced, so only the item's
    /// delete is stamped.
    /// </summary>
    public Task DeleteNoticeBoardItemAsync(Guid id, CancellationToken cancellationToken = default)
        => WriteAsync(tx => { Execute(tx, "DELETE FROM NoticeBoardAttachment WHERE NoticeItemId = $p0", id); DeleteRow(tx, nameof(NoticeBoardItem), id); }, cancellationToken);

    /// <summary>Lists attachment records without their bytes; Size is the stored length of Data.</summary>
    public Task<IReadOnlyList<NoticeBoardAttachment>> GetNoticeBoardAttachmentsAsync(Guid noticeItemId, CancellationToken cancellationToken = default)
        => ListAsync<NoticeBoardAttachment>("SELECT Id, NoticeItemId, FileName, ContentType, length(Data) AS Size, DriveFileId, DriveLink, UpdatedAt, UpdatedBy FROM NoticeBoardAttachment WHERE NoticeItemId = $p0 ORDER BY FileName", cancellationToken, noticeItemId);

    /// <summary>
    /// Returns null when no attachment has that id.
    /// </summary>
    public Task<byte[]?> GetNoticeBoardAttachmentDataAsync(Guid attachmentId, CancellationToken cancellationToken = default)
        => ReadAsync(c => Query(c, null, "SELECT Data FROM NoticeBoardAttachment WHERE Id = $p0", r => Get<byte[]>(r, 0), attachmentId).FirstOrDefault(), cancellationToken);

    /// <summary>
    /// Attachments are unsynced, so their bytes stay in this file and create no outbox entry.
    /// </summary>
    public Task SaveNoticeBoardAttachmentAsync(NoticeBoardAttachment attachment, CancellationToken cancellationToken = default) => SaveAsync(attachment, cancellationToken);

    public Task DeleteNoticeBoardAttachmentAsync(Guid attachmentId, CancellationToken cancellationToken = default) => DeleteAsync<NoticeBoardAttachment>(cancellationToken, attachmentId);

    /// <summary>
    /// Changes only the two drive columns and UpdatedAt, leaving Data and the other fields as they
    /// are; no stamp is written.
    /// </summary>
    public Task UpdateNoticeBoardAttachmentDriveAsync(Guid attachmentId, string? driveFileId, string? driveLink, DateTimeOffset updatedAt, CancellationToken cancellationToken = default)
        => WriteAsync(tx => Execute(tx, "UPDATE NoticeBoardAttachment SET DriveFileId = $p1, DriveLink = $p2, UpdatedAt = $p3 WHERE Id = $p0",
            attachmentId, driveFileId, driveLink, updatedAt), cancellationToken);

    // Public talks

    public Task<IReadOnlyList<PublicTalkOutline>> GetAllPublicTalkOutlinesAsync(CancellationToken cancellationToken = default)
        => ListAsync<PublicTalkOutline>("SELECT * FROM PublicTalkOutline ORDER BY Number", cancellationToken);

    public Task SavePublicTalkOutlineAsync(PublicTalkOutline outline, CancellationToken cancellationToken = default) => SaveAsync(outline, cancellationToken);

    /// <summary>
    /// With foreign keys on, the delete fails while a PublicTalkMeeting still references the
    /// outline.
    /// </summary>
    public Task DeletePublicTalkOutlineAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<PublicTalkOutline>(cancellationToken, id);

    public Task<IReadOnlyList<ExternalCongregation>> GetAllExternalCongregationsAsync(CancellationToken cancellationToken = default)
        => ListAsync<ExternalCongregation>("SELECT * FROM ExternalCongregation ORDER BY Name COLLATE NOCASE", cancellationToken);

    public Task SaveExternalCongregationAsync(ExternalCongregation congregation, CancellationToken cancellationToken = default) => SaveAsync(congregation, cancellationToken);

    /// <summary>
    /// With foreign keys on, the delete fails while a Speaker still references the congregation.
    /// </summary>
    public Task DeleteExternalCongregationAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<ExternalCongregation>(cancellationToken, id);

    public Task<IReadOnlyList<SpeakerAwayEngagement>> GetAllSpeakerAwayEngagementsAsync(CancellationToken cancellationToken = default)
        => ListAsync<SpeakerAwayEngagement>("SELECT * FROM SpeakerAwayEngagement ORDER BY WeekendDate", cancellationToken);

    public Task SaveSpeakerAwayEngagementAsync(SpeakerAwayEngagement engagement, CancellationToken cancellationToken = default) => SaveAsync(engagement, cancellationToken);

    public Task DeleteSpeakerAwayEngagementAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<SpeakerAwayEngagement>(cancellationToken, id);

    public Task<IReadOnlyList<Speaker>> GetAllSpeakersAsync(CancellationToken cancellationToken = default)
        => ListAsync<Speaker>("SELECT * FROM Speaker ORDER BY Name COLLATE NOCASE", cancellationToken);

    public Task SaveSpeakerAsync(Speaker speaker, CancellationToken cancellationToken = default) => SaveAsync(speaker, cancellationToken);

    /// <summary>
    /// With foreign keys on, the delete fails while a PublicTalkMeeting still references the
    /// speaker.
    /// </summary>
    public Task DeleteSpeakerAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<Speaker>(cancellationToken, id);

    /// <summary>
    /// Ordinals follow PublicTalkMeetingSelect, not the table: 13 and 14 are the two override
    /// columns, and 15 to 17 are the host request fields. NULL ids read as null, and a NULL status
    /// reads as its enum's zero value.
    /// </summary>
    private static PublicTalkMeeting ReadPublicTalkMeeting(SqliteDataReader r) => new()
    {
        Date = Get<DateOnly>(r, 0),
        SpeakerId = Get<Guid?>(r, 1),
        OutlineId = Get<Guid?>(r, 2),
        SongNumber = Get<int?>(r, 3),
        ChairmanId = Get<Guid?>(r, 4),
        ReaderId = Get<Guid?>(r, 5),
        ClosingPrayerId = Get<Guid?>(r, 6),
        HostId = Get<Guid?>(r, 7),
        ReminderSent = Get<bool>(r, 8),
        Notes = Get<string?>(r, 9),
        SpecialLabel = Get<string?>(r, 10),
        UpdatedAt = Get<DateTimeOffset>(r, 11),
        UpdatedBy = Get<Guid>(r, 12),
        SpeakerNameOverride = Get<string?>(r, 13),
        OutlineTitleOverride = Get<string?>(r, 14),
        HostRequestId = Get<Guid?>(r, 15),
        HostRequestStatus = Get<MealHostRequestStatus>(r, 16),
        HostResponseNote = Get<string?>(r, 17),
    };

    /// <summary>
    /// The date binds as year-month-day text, which matches the stored primary key.
    /// </summary>
    public Task<PublicTalkMeeting?> FindPublicTalkMeetingAsync(DateOnly date, CancellationToken cancellationToken = default)
        => FirstAsync(PublicTalkMeetingSelect + " WHERE Date = $p0", ReadPublicTalkMeeting, cancellationToken, date);

    public Task<IReadOnlyList<PublicTalkMeeting>> GetPublicTalkMeetingsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default)
        => ListAsync(PublicTalkMeetingSelect + " WHERE Date BETWEEN $p0 AND $p1 ORDER BY Date", ReadPublicTalkMeeting, cancellationToken, start, end);

    public Task<IReadOnlyList<PublicTalkMeeting>> GetAllPublicTalkMeetingsAsync(CancellationToken cancellationToken = default)
        => ListAsync(PublicTalkMeetingSelect + " ORDER BY Date", ReadPublicTalkMeeting, cancellationToken);

    /// <summary>
    /// Keyed by date, so saving a second meeting for the same date updates the existing row.
    /// </summary>
    public Task SavePublicTalkMeetingAsync(PublicTalkMeeting meeting, CancellationToken cancellationToken = default) => SaveAsync(meeting, cancellationToken);

    /// <summary>
    /// The stamped id is the date in year-month-day text.
    /// </summary>
    public Task DeletePublicTalkMeetingAsync(DateOnly date, CancellationToken cancellationToken = default) => DeleteAsync<PublicTalkMeeting>(cancellationToken, date);

    // Life and ministry meetings (parts are child rows)

    private static List<LifeAndMinistryMeeting> WithParts(SqliteConnection c, List<LifeAndMinistryMeeting> meetings)
    {
        // Parts are ordered by Ordinal and read on the connection that ReadAsync holds, with no
        // transaction.
        foreach (var m in meetings)
            m.Parts = Query(c, null, "SELECT * FROM LifeAndMinistryPart WHERE WeekStart = $p0 ORDER BY Ordinal", Map<LifeAndMinistryPart>, m.WeekStart);
        return meetings;
    }

    public Task<LifeAndMinistryMeeting?> FindLifeAndMinistryMeetingAsync(DateOnly weekStart, CancellationToken cancellationToken = default)
        => ReadAsync(c => WithParts(c, Query(c, null, "SELECT * FROM LifeAndMinistryMeeting WHERE WeekStart = $p0", Map<LifeAndMinistryMeeting>, weekStart)).FirstOrDefault(), cancellationToken);

    public Task<IReadOnlyList<LifeAndMinistryMeeting>> GetLifeAndMinistryMeetingsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default)
        => ReadAsync<IReadOnlyList<LifeAndMinistryMeeting>>(c => WithParts(c,
            Query(c, null, "SELECT * FROM LifeAndMinistryMeeting WHERE WeekStart BETWEEN $p0 AND $p1 ORDER BY WeekStart", Map<LifeAndMinistryMeeting>, start, end)), cancellationToken);

    public Task SaveLifeAndMinistryMeetingAsync(LifeAndMinistryMeeting meeting, CancellationToken cancellationToken = default)
        => WriteAsync(tx =>
        {
            // The meeting row goes first so the parts' WeekStart reference exists. SaveChildren
            // then sets each part's WeekStart from the meeting, whatever the part holds.
            Upsert(tx, nameof(LifeAndMinistryMeeting), meeting);
            SaveChildren(tx, nameof(LifeAndMinistryPart.WeekStart), meeting.WeekStart, meeting.Parts, p => p.Id);
            // Parts are unsynced, so the meeting's payload carries them.
            StampSave(tx, meeting);
        }, cancellationToken);

    /// <summary>
    /// Parts are deleted first. The schema's ON DELETE CASCADE acts only with foreign keys on,
    /// while this explicit delete runs either way.
    /// </summary>
    public Task DeleteLifeAndMinistryMeetingAsync(DateOnly weekStart, CancellationToken cancellationToken = default)
        => WriteAsync(tx => { Execute(tx, "DELETE FROM LifeAndMinistryPart WHERE WeekStart = $p0", weekStart); DeleteRow(tx, nameof(LifeAndMinistryMeeting), weekStart); }, cancellationToken);

    public Task<IReadOnlyList<LocalNeedsTopic>> GetAllLocalNeedsTopicsAsync(CancellationToken cancellationToken = default)
        => ListAsync<LocalNeedsTopic>("SELECT * FROM LocalNeedsTopic ORDER BY Title COLLATE NOCASE", cancellationToken);

    public Task SaveLocalNeedsTopicAsync(LocalNeedsTopic topic, CancellationToken cancellationToken = default) => SaveAsync(topic, cancellationToken);

    public Task DeleteLocalNeedsTopicAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<LocalNeedsTopic>(cancellationToken, id);

    // Events (the circuit overseer's plans are JSON columns)

    private static CongregationEvent ReadCongregationEvent(SqliteDataReader r)
    {
        // Each plan column holds JSON in Web-default form; NULL or empty text leaves that plan
        // null.
        var e = Map<CongregationEvent>(r);
        e.FieldServicePlan = FromJson<List<CoFieldServiceSlot>>(Get<string>(r, "FieldServicePlan"));
        e.LunchPlan = FromJson<List<CoLunchSlot>>(Get<string>(r, "LunchPlan"));
        e.OutreachPlan = FromJson<List<CoOutreachSlot>>(Get<string>(r, "OutreachPlan"));
        e.PioneerMeeting = FromJson<CoPioneerMeetingSlot>(Get<string>(r, "PioneerMeeting"));
        e.EldersMeeting = FromJson<CoEldersMeetingSlot>(Get<string>(r, "EldersMeeting"));
        return e;
    }

    public Task<IReadOnlyList<CongregationEvent>> GetAllCongregationEventsAsync(CancellationToken cancellationToken = default)
        => ListAsync("SELECT * FROM CongregationEvent ORDER BY StartDate", ReadCongregationEvent, cancellationToken);

    /// <summary>
    /// Null plans become NULL columns through ToJson.
    /// </summary>
    public Task SaveCongregationEventAsync(CongregationEvent ev, CancellationToken cancellationToken = default)
        => SaveAsync(ev, cancellationToken, new()
        {
            ["FieldServicePlan"] = ToJson(ev.FieldServicePlan),
            ["LunchPlan"] = ToJson(ev.LunchPlan),
            ["OutreachPlan"] = ToJson(ev.OutreachPlan),
            ["PioneerMeeting"] = ToJson(ev.PioneerMeeting),
            ["EldersMeeting"] = ToJson(ev.EldersMeeting),
        });

    public Task DeleteCongregationEventAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<CongregationEvent>(cancellationToken, id);

    public Task<IReadOnlyList<MeetingAttendance>> GetMeetingAttendanceInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default)
        => ListAsync<MeetingAttendance>("SELECT * FROM MeetingAttendance WHERE Date BETWEEN $p0 AND $p1 ORDER BY Date", cancellationToken, start, end);

    /// <summary>
    /// Keyed by Date, so a second entry for the same date updates the first.
    /// </summary>
    public Task SaveMeetingAttendanceAsync(MeetingAttendance entry, CancellationToken cancellationToken = default) => SaveAsync(entry, cancellationToken);

    public Task<IReadOnlyList<CongregationRoleAssignment>> GetAllCongregationRoleAssignmentsAsync(CancellationToken cancellationToken = default)
        => ListAsync<CongregationRoleAssignment>("SELECT * FROM CongregationRoleAssignment ORDER BY RoleKey", cancellationToken);

    /// <summary>
    /// Keyed by RoleKey: each role has one row, which a save replaces.
    /// </summary>
    public Task SaveCongregationRoleAssignmentAsync(CongregationRoleAssignment assignment, CancellationToken cancellationToken = default) => SaveAsync(assignment, cancellationToken);

    public Task<IReadOnlyList<MobileAppUser>> GetAllMobileAppUsersAsync(CancellationToken cancellationToken = default)
        => ListAsync<MobileAppUser>("SELECT * FROM MobileAppUser", cancellationToken);

    public Task SaveMobileAppUserAsync(MobileAppUser user, CancellationToken cancellationToken = default) => SaveAsync(user, cancellationToken);

    public Task<IReadOnlyList<MessageTemplate>> GetAllMessageTemplatesAsync(CancellationToken cancellationToken = default)
        => ListAsync<MessageTemplate>("SELECT * FROM MessageTemplate ORDER BY SortOrder, Name", cancellationToken);

    public Task SaveMessageTemplateAsync(MessageTemplate template, CancellationToken cancellationToken = default) => SaveAsync(template, cancellationToken);

    public Task DeleteMessageTemplateAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<MessageTemplate>(cancellationToken, id);

    public Task<IReadOnlyList<WeekPublishState>> GetAllWeekPublishStatesAsync(CancellationToken cancellationToken = default)
        => ListAsync<WeekPublishState>("SELECT * FROM WeekPublishState ORDER BY WeekStart, Module", cancellationToken);

    public Task SaveWeekPublishStateAsync(WeekPublishState state, CancellationToken cancellationToken = default) => SaveAsync(state, cancellationToken);

    // Meeting tasks and cleaning

    public Task<IReadOnlyList<MeetingTaskAssignment>> GetMeetingTaskAssignmentsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default)
        => ListAsync<MeetingTaskAssignment>("SELECT * FROM MeetingTaskAssignment WHERE Date BETWEEN $p0 AND $p1 ORDER BY Date, Position", cancellationToken, start, end);

    /// <summary>
    /// The key is date, duty type and position, so a save at an occupied position replaces that
    /// position's person.
    /// </summary>
    public Task SaveMeetingTaskAssignmentAsync(MeetingTaskAssignment assignment, CancellationToken cancellationToken = default) => SaveAsync(assignment, cancellationToken);

    /// <summary>
    /// Key parts bind in that order; the stamped id ends with the position as invariant text.
    /// </summary>
    public Task DeleteMeetingTaskAssignmentAsync(DateOnly date, Guid dutyTypeId, int position, CancellationToken cancellationToken = default)
        => DeleteAsync<MeetingTaskAssignment>(cancellationToken, date, dutyTypeId, position);

    public Task<IReadOnlyList<CleaningAssignment>> GetCleaningAssignmentsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default)
        => ListAsync<CleaningAssignment>("SELECT * FROM CleaningAssignment WHERE WeekStart BETWEEN $p0 AND $p1 ORDER BY WeekStart", cancellationToken, start, end);

    public Task SetCleaningGroupsAsync(DateOnly weekStart, Guid dutyTypeId, IReadOnlyList<Guid> serviceGroupIds, DateTimeOffset updatedAt, Guid updatedBy, CancellationToken cancellationToken = default)
        => WriteAsync(tx =>
        {
            // Reads the groups stored for this week and duty type, to find which ones the new list
            // drops.
            var stored = Query(tx.Connection!, tx, "SELECT ServiceGroupId FROM CleaningAssignment WHERE WeekStart = $p0 AND DutyTypeId = $p1", r => Get<Guid>(r, 0), weekStart, dutyTypeId);
            // Suppose A and B are stored and the new list is B, C. A gets a stamped delete, then B
            // and C are upserted and stamped. Distinct collapses duplicates in the new list, so
            // each group is written once.
            foreach (var gone in stored.Except(serviceGroupIds)) DeleteRow(tx, nameof(CleaningAssignment), weekStart, dutyTypeId, gone);
            foreach (var groupId in serviceGroupIds.Distinct())
            {
                var a = new CleaningAssignment { WeekStart = weekStart, DutyTypeId = dutyTypeId, ServiceGroupId = groupId, UpdatedAt = updatedAt, UpdatedBy = updatedBy };
                Upsert(tx, nameof(CleaningAssignment), a);
                StampSave(tx, a);
            }
        }, cancellationToken);

    public Task UpsertCleaningAssignmentAsync(CleaningAssignment assignment, CancellationToken cancellationToken = default) => SaveAsync(assignment, cancellationToken);

    public Task DeleteCleaningAssignmentAsync(DateOnly weekStart, Guid dutyTypeId, Guid serviceGroupId, CancellationToken cancellationToken = default)
        => DeleteAsync<CleaningAssignment>(cancellationToken, weekStart, dutyTypeId, serviceGroupId);

    // Field service

    private static FieldServiceMeetingTime ReadFieldServiceMeetingTime(SqliteDataReader r)
    {
        // GroupIds is a comma-separated list of Guid text; a NULL or blank column gives an empty
        // list.
        var t = Map<FieldServiceMeetingTime>(r);
        t.GroupIds = ParseList<Guid>(Get<string>(r, "GroupIds"));
        return t;
    }

    public Task<IReadOnlyList<FieldServiceMeetingTime>> GetAllFieldServiceMeetingTimesAsync(CancellationToken cancellationToken = default)
        => ListAsync("SELECT * FROM FieldServiceMeetingTime ORDER BY DayOfWeek, StartTime", ReadFieldServiceMeetingTime, cancellationToken);

    /// <summary>
    /// A null GroupIds list is written as empty text, which reads back as an empty list.
    /// </summary>
    public Task SaveFieldServiceMeetingTimeAsync(FieldServiceMeetingTime time, CancellationToken cancellationToken = default)
        => SaveAsync(time, cancellationToken, new() { ["GroupIds"] = JoinList(time.GroupIds) });

    public Task DeleteFieldServiceMeetingTimeAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<FieldServiceMeetingTime>(cancellationToken, id);

    public Task<IReadOnlyList<FieldServiceAssignment>> GetFieldServiceAssignmentsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default)
        => ListAsync<FieldServiceAssignment>("SELECT * FROM FieldServiceAssignment WHERE Date BETWEEN $p0 AND $p1 ORDER BY Date, StartTime", cancellationToken, start, end);

    public Task SaveFieldServiceAssignmentAsync(FieldServiceAssignment assignment, CancellationToken cancellationToken = default) => SaveAsync(assignment, cancellationToken);

    /// <summary>
    /// Date comes before start time, matching the key order; the stamped id renders the time as
    /// HH:mm:ss.
    /// </summary>
    public Task DeleteFieldServiceAssignmentAsync(DateOnly date, TimeOnly startTime, CancellationToken cancellationToken = default)
        => DeleteAsync<FieldServiceAssignment>(cancellationToken, date, startTime);

    /// <summary>
    /// Ordinals follow FieldServiceReportSelect. NULL hours, credit hours or studies stay null,
    /// while the flag columns read as bool.
    /// </summary>
    private static FieldServiceReport ReadFieldServiceReport(SqliteDataReader r) => new()
    {
        Id = Get<Guid>(r, 0),
        PersonId = Get<Guid>(r, 1),
        Year = Get<int>(r, 2),
        Month = Get<int>(r, 3),
        Participated = Get<bool>(r, 4),
        BibleStudies = Get<int?>(r, 5),
        AuxiliaryPioneer = Get<bool>(r, 6),
        Hours = Get<int?>(r, 7),
        CreditHours = Get<int?>(r, 8),
        ReportedLate = Get<bool>(r, 9),
        Note = Get<string?>(r, 10),
        UpdatedAt = Get<DateTimeOffset>(r, 11),
        UpdatedBy = Get<Guid>(r, 12),
    };

    public Task<IReadOnlyList<FieldServiceReport>> GetAllFieldServiceReportsAsync(CancellationToken cancellationToken = default)
        => ListAsync(FieldServiceReportSelect + " ORDER BY Year, Month", ReadFieldServiceReport, cancellationToken);

    /// <summary>
    /// No ORDER BY, so reports within the month come back in no defined order.
    /// </summary>
    public Task<IReadOnlyList<FieldServiceReport>> GetFieldServiceReportsForMonthAsync(int year, int month, CancellationToken cancellationToken = default)
        => ListAsync(FieldServiceReportSelect + " WHERE Year = $p0 AND Month = $p1", ReadFieldServiceReport, cancellationToken, year, month);

    public Task SaveFieldServiceReportAsync(FieldServiceReport report, CancellationToken cancellationToken = default) => SaveAsync(report, cancellationToken);

    public Task DeleteFieldServiceReportAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<FieldServiceReport>(cancellationToken, id);

    /// <summary>
    /// Ordinals follow FieldServiceActivitySelect.
    /// </summary>
    private static FieldServiceActivity ReadFieldServiceActivity(SqliteDataReader r) => new()
    {
        Id = Get<Guid>(r, 0),
        PersonId = Get<Guid>(r, 1),
        Date = Get<DateOnly>(r, 2),
        Minutes = Get<int>(r, 3),
        BibleStudies = Get<int>(r, 4),
        CreditMinutes = Get<int>(r, 5),
        Note = Get<string?>(r, 6),
        UpdatedAt = Get<DateTimeOffset>(r, 7),
        UpdatedBy = Get<Guid>(r, 8),
    };

    public Task<IReadOnlyList<FieldServiceActivity>> GetFieldServiceActivitiesForPersonAsync(Guid personId, CancellationToken cancellationToken = default)
        => ListAsync(FieldServiceActivitySelect + " WHERE PersonId = $p0 ORDER BY Date", ReadFieldServiceActivity, cancellationToken, personId);

    public Task SaveFieldServiceActivityAsync(FieldServiceActivity activity, CancellationToken cancellationToken = default) => SaveAsync(activity, cancellationToken);

    public Task DeleteFieldServiceActivityAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<FieldServiceActivity>(cancellationToken, id);

    // Public witnessing

    public Task<IReadOnlyList<PublicWitnessingLocation>> GetAllPublicWitnessingLocationsAsync(CancellationToken cancellationToken = default)
        => ListAsync<PublicWitnessingLocation>("SELECT * FROM PublicWitnessingLocation ORDER BY Name COLLATE NOCASE", cancellationToken);

    public Task SavePublicWitnessingLocationAsync(PublicWitnessingLocation location, CancellationToken cancellationToken = default) => SaveAsync(location, cancellationToken);

    /// <summary>
    /// With foreign keys on, the delete fails while a shift still uses the location.
    /// </summary>
    public Task DeletePublicWitnessingLocationAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<PublicWitnessingLocation>(cancellationToken, id);

    public Task<IReadOnlyList<PublicWitnessingShift>> GetPublicWitnessingShiftsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default)
        => ListAsync<PublicWitnessingShift>("SELECT * FROM PublicWitnessingShift WHERE Date BETWEEN $p0 AND $p1 ORDER BY Date, StartTime", cancellationToken, start, end);

    public Task SavePublicWitnessingShiftAsync(PublicWitnessingShift shift, CancellationToken cancellationToken = default) => SaveAsync(shift, cancellationToken);

    /// <summary>
    /// With foreign keys on, the delete fails while a signup still references the shift.
    /// </summary>
    public Task DeletePublicWitnessingShiftAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<PublicWitnessingShift>(cancellationToken, id);

    public Task<IReadOnlyList<PublicWitnessingSignup>> GetAllPublicWitnessingSignupsAsync(CancellationToken cancellationToken = default)
        => ListAsync<PublicWitnessingSignup>("SELECT * FROM PublicWitnessingSignup", cancellationToken);

    public Task SavePublicWitnessingSignupAsync(PublicWitnessingSignup signup, CancellationToken cancellationToken = default) => SaveAsync(signup, cancellationToken);

    /// <summary>
    /// Shift id comes before person id, the table's key order.
    /// </summary>
    public Task DeletePublicWitnessingSignupAsync(Guid shiftId, Guid personId, CancellationToken cancellationToken = default)
        => DeleteAsync<PublicWitnessingSignup>(cancellationToken, shiftId, personId);

    // Territories

    public Task<IReadOnlyList<TerritoryBoundary>> GetAllTerritoryBoundariesAsync(CancellationToken cancellationToken = default)
        => ListAsync<TerritoryBoundary>("SELECT * FROM TerritoryBoundary", cancellationToken);

    public Task SaveTerritoryBoundaryAsync(TerritoryBoundary boundary, CancellationToken cancellationToken = default) => SaveAsync(boundary, cancellationToken);

    public Task DeleteTerritoryBoundaryAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<TerritoryBoundary>(cancellationToken, id);

    /// <summary>
    /// Number is text, so ordering is by string: "10" sorts before "9".
    /// </summary>
    public Task<IReadOnlyList<Territory>> GetAllTerritoriesAsync(CancellationToken cancellationToken = default)
        => ListAsync<Territory>("SELECT * FROM Territory ORDER BY Number", cancellationToken);

    public Task SaveTerritoryAsync(Territory territory, CancellationToken cancellationToken = default) => SaveAsync(territory, cancellationToken);

    /// <summary>
    /// With foreign keys on, the delete fails while an assignment, address or image still
    /// references the territory.
    /// </summary>
    public Task DeleteTerritoryAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<Territory>(cancellationToken, id);

    public Task<IReadOnlyList<TerritoryAssignment>> GetAllTerritoryAssignmentsAsync(CancellationToken cancellationToken = default)
        => ListAsync<TerritoryAssignment>("SELECT * FROM TerritoryAssignment ORDER BY DateOut", cancellationToken);

    public Task SaveTerritoryAssignmentAsync(TerritoryAssignment assignment, CancellationToken cancellationToken = default) => SaveAsync(assignment, cancellationToken);

    public Task DeleteTerritoryAssignmentAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<TerritoryAssignment>(cancellationToken, id);

    /// <summary>
    /// Ordered by territory id text, then by OrderIndex within each territory.
    /// </summary>
    public Task<IReadOnlyList<TerritoryAddress>> GetAllTerritoryAddressesAsync(CancellationToken cancellationToken = default)
        => ListAsync<TerritoryAddress>("SELECT * FROM TerritoryAddress ORDER BY TerritoryId, OrderIndex", cancellationToken);

    public Task SaveTerritoryAddressAsync(TerritoryAddress address, CancellationToken cancellationToken = default) => SaveAsync(address, cancellationToken);

    public Task DeleteTerritoryAddressAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<TerritoryAddress>(cancellationToken, id);

    /// <summary>
    /// Returns the whole image, bytes included, or null when the territory has none.
    /// </summary>
    public Task<TerritoryImage?> GetTerritoryImageAsync(Guid territoryId, CancellationToken cancellationToken = default)
        => FirstAsync<TerritoryImage>("SELECT * FROM TerritoryImage WHERE TerritoryId = $p0", cancellationToken, territoryId);

    /// <summary>
    /// Keyed by territory, so saving again replaces the stored image.
    /// </summary>
    public Task SaveTerritoryImageAsync(TerritoryImage image, CancellationToken cancellationToken = default) => SaveAsync(image, cancellationToken);

    public Task DeleteTerritoryImageAsync(Guid territoryId, CancellationToken cancellationToken = default) => DeleteAsync<TerritoryImage>(cancellationToken, territoryId);

    public Task<IReadOnlyList<TerritoryCategory>> GetAllTerritoryCategoriesAsync(CancellationToken cancellationToken = default)
        => ListAsync<TerritoryCategory>("SELECT * FROM TerritoryCategory ORDER BY Name COLLATE NOCASE", cancellationToken);

    public Task SaveTerritoryCategoryAsync(TerritoryCategory category, CancellationToken cancellationToken = default) => SaveAsync(category, cancellationToken);

    public Task DeleteTerritoryCategoryAsync(Guid id, CancellationToken cancellationToken = default) => DeleteAsync<TerritoryCategory>(cancellationToken, id);
}
