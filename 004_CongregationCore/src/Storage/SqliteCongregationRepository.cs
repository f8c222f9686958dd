using System;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

using Congregation.Core.Models;
using Congregation.Core.Storage.Entities;

namespace Congregation.Core.Storage;

public sealed partial class SqliteCongregationRepository : ICongregationRepository, IAsyncDisposable
{
    /// <summary>
    /// A 32-byte key is 256 bits. A key of any other length is outside what this constant
    /// describes.
    /// </summary>
    public const int DatabaseKeySizeBytes = 32;
    /// <summary>
    /// This is static, so it is one flag per process shared by every repository instance. The
    /// provider setup it guards therefore happens once, not once per instance.
    /// </summary>
    private static int s_providerInitialized;

    /// <summary>
    /// Every statement is CREATE ... IF NOT EXISTS, so the script can run on every open against a
    /// new or an existing file. It never alters a table that already exists, so a column added here
    /// reaches only new databases, and existing files need a separate step to gain it.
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
    Longitude REAL NULL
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
    ServiceTalkTitle TEXT NULL,
    ConcludingTalkTitle TEXT NULL,
    FieldServicePlan TEXT NULL,
    LunchPlan TEXT NULL,
    OutreachPlan TEXT NULL,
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
    /// The "O" round-trip format keeps the full fractional seconds and the offset, so parsing the
    /// value back yields the same instant and offset. Text ordering matches time ordering only when
    /// the stored offsets are the same.
    /// </summary>
    private const string DateTimeOffsetFormat = "O";
    /// <summary>
    /// The year, month and day are zero-padded in descending significance, so text comparison and
    /// ORDER BY on these columns follow calendar order.
    /// </summary>
    private const string DateOnlyFormat = "yyyy-MM-dd";
    /// <summary>
    /// The 24-hour, zero-padded format makes text comparison follow clock order. Because StartTime
    /// is part of the FieldServiceAssignment key, the seconds must always be written, even when
    /// they are zero.
    /// </summary>
    private const string TimeOnlyFormat = "HH:mm:ss";

    private readonly string _connectionString;
    /// <summary>
    /// This clock supplies the HlcTimestamp values stamped into SyncState, SyncTombstone and
    /// SyncOutbox.
    /// </summary>
    private readonly Sync.HlcClock _syncClock;
    /// <summary>
    /// This is read-only after construction, so the foreign-key choice is fixed for the lifetime of
    /// the repository.
    /// </summary>
    private readonly bool _disableForeignKeys;

    // Set while replaying a pulled or promoted record so the write is not stamped into
    // SyncState/SyncTombstone/SyncOutbox again.
    private bool _suppressSyncStamping;

    /// <summary>
    /// The column order is the order the row mapper reads by ordinal. Reordering or inserting a
    /// column here without changing the mapper shifts every later field.
    /// </summary>
    private const string FieldServiceActivitySelect = """
SELECT Id, PersonId, Date, Minutes, BibleStudies, CreditMinutes, Note, UpdatedAt, UpdatedBy
FROM FieldServiceActivity
""";

    /// <summary>
    /// This is read by ordinal like the other SELECT constants. BibleStudies, Hours and CreditHours
    /// are nullable, so the mapper has to check for NULL at those positions.
    /// </summary>
    private const string FieldServiceReportSelect = """
SELECT Id, PersonId, Year, Month, Participated, BibleStudies, AuxiliaryPioneer, Hours, CreditHours, ReportedLate, Note, UpdatedAt, UpdatedBy
FROM FieldServiceReport
""";

    /// <summary>
    /// The Web defaults use camelCase property names and case-insensitive reading. JSON already
    /// stored under these options (for example, MobileAppSettings.Json) must be read back with the
    /// same options, or properties come back empty.
    /// </summary>
    private static readonly JsonSerializerOptions MobileJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// This is one shared column list so that every Notification query returns the same ordinals.
    /// Changing it changes the shape of every reader that uses it.
    /// </summary>
    private const string NotificationColumns = "Id, RecipientPersonId, Kind, Title, Body, Link, RequiresResponse, Response, CreatedAt, CreatedBy, ReadAt, RespondedAt, UpdatedAt, UpdatedBy, ResponseOptions, ResponseChoice, ResponseDeadline, BatchId";

    /// <summary>
    /// The column order differs from the table definition: SpeakerNameOverride,
    /// OutlineTitleOverride and the HostRequest columns come last. The ordinal mapper follows this
    /// list, not the CREATE TABLE order, so new columns belong at the end.
    /// </summary>
    private const string PublicTalkMeetingSelect = "SELECT Date, SpeakerId, OutlineId, SongNumber, ChairmanId, ReaderId, ClosingPrayerId, HostId, ReminderSent, Notes, SpecialLabel, UpdatedAt, UpdatedBy, SpeakerNameOverride, OutlineTitleOverride, HostRequestId, HostRequestStatus, HostResponseNote FROM PublicTalkMeeting";

    /// <summary>
    /// Serializes SQLite access across the async write methods.
    /// </summary>
    private static readonly SemaphoreSlim s_ioGate = new(1, 1);
}
