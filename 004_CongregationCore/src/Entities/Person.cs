namespace Congregation.Core.Entities;

/// <summary>A member of the congregation — publisher, elder or servant.</summary>
public sealed class Person
{
    /// <summary>Stable identifier used by backup merge and foreign keys from volunteer tables.</summary>
    public required Guid Id { get; init; }

    /// <summary>
    /// Free-text label shown in schedules; when LastName is set it is kept as "{LastName}
    /// {FirstName}", otherwise it may still hold an older "First Last" form.
    /// </summary>
    public required string DisplayName { get; set; }
    /// <summary>
    /// Required alongside DisplayName, so both names must be supplied when a Person is created.
    /// </summary>
    public required string FullName { get; set; }

    /// <summary>Required and stored on every person — drives male/female duty pairing rules.</summary>
    public required Gender Gender { get; set; }

    /// <summary>
    /// Roles in the congregation — a single person can hold multiple roles simultaneously
    /// (e.g. Elder + Midweek Schedule Coordinator, or Servant + Park/Outdoor Coordinator).
    /// </summary>
    public List<CongregationRole> CongregationRoles { get; set; } = [];

    // ---------------------------------------------------------------
    // Contact / location (migration V003)
    // ---------------------------------------------------------------

    /// <summary>
    /// When set, <c>DisplayName</c> is kept in sync as <c>"{LastName} {FirstName}"</c> and
    /// the three name parts are saved as three distinct columns. Legacy / imported records may
    /// have this null while the free-text <c>DisplayName</c> still holds the old <c>"First Last"</c>.
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>See <c>LastName</c>.</summary>
    public string? FirstName { get; set; }

    /// <summary>
    /// Null when unknown; DateOnly carries no time zone, so no offset is involved.
    /// </summary>
    public DateOnly? DateOfBirth { get; set; }
    public string? PhoneNumber { get; set; }
    public string? MobilePhone { get; set; }
    public string? Address { get; set; }
    /// <summary>
    /// Latitude and Longitude are independently nullable, so a caller needs both set before
    /// treating the pair as a location.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string? Notes { get; set; }

    // ---------------------------------------------------------------
    // Personal circumstances (migration V004). Affects shepherding priority, not task
    // assignment — an elderly or deaf publisher can still carry a letter.
    // ---------------------------------------------------------------
    public bool IsElderly { get; set; }
    /// <summary>
    /// These circumstance flags are independent of each other and of Status, so any combination can
    /// be set.
    /// </summary>
    public bool IsChild { get; set; }
    public bool IsDeaf { get; set; }
    public bool IsBlind { get; set; }
    /// <summary>
    /// Like the other circumstance flags, this one does not exclude the person from task
    /// assignment.
    /// </summary>
    public bool IsImprisoned { get; set; }

    /// <summary>
    /// Display-only label for an unbaptized publisher ("not baptized yet" / "מטבילים עדיין"
    /// in the schedule printouts). Not a distinct <see cref="PersonStatus"/> — a person's
    /// baptized status is independent of whether they're active, away, or retired.
    /// </summary>
    public bool IsUnbaptized { get; set; }

    /// <summary>
    /// Congregation servant privilege (Chairman / Auxiliary Counselor). Independent of
    /// <see cref="CongregationRoles"/> — this is the publisher's assigned talk-and-conduct duty,
    /// not an office. Migration V010.
    /// </summary>
    public CongregationPrivilege Privilege { get; set; }

    /// <summary>
    /// Standing pioneer status. <see cref="PioneerStatus.RegularPioneer"/> is full-time;
    /// <see cref="PioneerStatus.AuxiliaryPioneer"/> is a limited-time effort for a placement.
    /// Migration V010.
    /// </summary>
    public PioneerStatus PioneerStatus { get; set; }

    /// <summary>Date of baptism. Migration V010.</summary>
    public DateOnly? BaptismDate { get; set; }

    /// <summary>True if this is a "Regular" publisher (upper block of the plan template).</summary>
    public bool IsRegularPublisher { get; set; }

    /// <summary>CLM student — participates in student-aid tasks (sound, base).</summary>
    public bool IsClmStudent { get; set; }

    /// <summary>Soft-removed from the roster — excluded from some exports and task rotations.</summary>
    public bool IsRemoved { get; set; }
    /// <summary>
    /// Pairs with IsRemoved; nothing here requires it to be set when IsRemoved is true or cleared
    /// when it is false.
    /// </summary>
    public DateOnly? RemovedDate { get; set; }

    /// <summary>Family status on the congregation roster. Migration V011.</summary>
    public FamilyStatus FamilyStatus { get; set; }

    /// <summary>Recorded date of the last shepherding visit for this person. Migration V011.</summary>
    public DateOnly? ShepherdingVisitDate { get; set; }

    /// <summary>Free-text congregation notes — shepherding history, assignments. Migration V011.</summary>
    public string? CongregationNotes { get; set; }

    // ---------------------------------------------------------------
    // Service groups & public talk eligibility (migration V011)
    // ---------------------------------------------------------------

    /// <summary>Which service group this person belongs to (<see cref="ServiceGroup.Id"/>); null if unassigned.</summary>
    public Guid? ServiceGroupId { get; set; }

    /// <summary>Whether this person is their group's overseer or an assistant (<see cref="GroupRole"/>).</summary>
    public GroupRole GroupRole { get; set; }

    /// <summary>Outline numbers this person can give with little/no notice (comma separated).</summary>
    public string? PublicTalkOutlineNumbers { get; set; }

    /// <summary>Interval in weeks between this person's public talks. Null = unset.</summary>
    public int? PublicTalkIntervalWeeks { get; set; }

    /// <summary>Willing to serve at other congregations' meetings ("road" coverage).</summary>
    public bool CanSpeakElsewhere { get; set; }

    /// <summary>
    /// How far this person is willing to be assigned for non-talk meeting tasks
    /// (<see cref="MeetingScope"/>).
    /// </summary>
    public MeetingScope TaskMeetingScope { get; set; }

    // ---------------------------------------------------------------
    // Emergency disaster response preferences
    // ---------------------------------------------------------------

    /// <summary>Free-text notes on special skills/limitations for emergency response.</summary>
    public string? EmergencyNotes { get; set; }

    /// <summary>Willing to host helpers/victims (e.g. lodging, lunch).</summary>
    public bool CanHostDisasterVictims { get; set; }

    /// <summary>Willing to host Circuit Overseer / Special Pioneers during a field-service emergency.</summary>
    public bool CanHostFieldService { get; set; }

    /// <summary>Consent to share pre-defined emergency contact details (name/phone) on request.</summary>
    public bool EmergencyContactConsent { get; set; }

    // ---------------------------------------------------------------
    // Status lifecycle (migration V012_StatusLifecycle). Distinct from the long-standing
    // IsRemoved boolean: Status is the full lifecycle an elder sets deliberately, while
    // IsRemoved is the earlier soft-remove flag.
    // Callers that need "is this person known to be gone" must consult BOTH fields.
    // ---------------------------------------------------------------
    public PersonStatus Status { get; set; }

    // ---------------------------------------------------------------
    // Auditing (migration V012_StatusLifecycle)
    // ---------------------------------------------------------------
    public required DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// Settable, unlike CreatedAt, so every edit is expected to refresh it together with UpdatedBy.
    /// </summary>
    public required DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// A Guid rather than a name, so the editor is identified by id.
    /// </summary>
    public required Guid UpdatedBy { get; set; }

    // ---------------------------------------------------------------
    // General-user portal access (migration V012_StatusLifecycle). A General User
    // (not a Database Admin) signs in by proving this address.
    // ---------------------------------------------------------------
    public string? Email { get; set; }

    /// <summary>When <see cref="Email"/> was verified; null if not verified.</summary>
    public DateTimeOffset? EmailVerifiedAt { get; set; }

    /// <summary>
    /// Informational display flag for a person shared with other congregations; see
    /// <see cref="CanUseMobileApp"/> and <see cref="SharingStatus"/>.
    /// </summary>
    public bool IsSharedPerson { get; set; }

    /// <summary>
    /// Whether this person may use the field-service mobile app — an explicit go/no-go,
    /// separate from <see cref="IsSharedPerson"/> and from portal access
    /// (see <see cref="EmailVerifiedAt"/>).
    /// </summary>
    public bool CanUseMobileApp { get; set; }

    /// <summary>
    /// The collaboration-designation state. Defaults to <see cref="SharingStatus.None"/>
    /// for records that don't set it explicitly.
    /// </summary>
    public SharingStatus SharingStatus { get; set; } = SharingStatus.None;
}
