/*
 * Stores one mutable record of mobile app options: a PIN string, two free-text fields, many
 * independent on/off flags, a string-to-integer access map, and who last changed it and when.
 * Every member is a plain field behind a get/set pair, so reads and writes have no side effects,
 * no ordering rules and no cross-checks between flags. A new instance starts with every flag
 * false, every string empty, an empty map, a default timestamp and an empty Guid.
 */
namespace Congregation.Core.Entities;

public sealed class MobileAppSettings
{
    /// <summary>
    /// A compile-time constant shared by every instance; the class has no Id member, so this string
    /// is the only identifier it exposes.
    /// </summary>
    public const string SingletonId = "mobile-app-settings";

    /// <summary>
    /// String fields start as empty strings rather than null, but their setters store whatever they
    /// are given, including null.
    /// </summary>
    private string m_CongregationPin = "";
    private bool m_AllowReportSending;
    private bool m_ShowDataProcessingMessage;
    private string m_DataProcessingMessage = "";
    private bool m_AllowAttendanceSending;
    private bool m_AppointedBrothers;
    private bool m_ShowClmTimes;
    private bool m_AllowHospitalityRequests;
    private bool m_AutoAssignHospitality;
    /// <summary>
    /// Held as one raw string; this class does not split, parse or check the addresses it contains,
    /// and the same holds for the other notification email string.
    /// </summary>
    private string m_ProgramNotificationEmails = "";
    private bool m_ShowFieldServiceSchedule;
    private bool m_ShowPublicWitnessing;
    private bool m_AllowPublicWitnessingSignups;
    private bool m_ShowFieldServiceMeetings;
    private bool m_ShowContactsOnClmSheets;
    private bool m_ShowTerritories;
    private bool m_ShowPublisherData;
    private bool m_ShowMyReportHistory;
    private bool m_ShowMyContacts;
    private bool m_ShowMyEmergencyContacts;
    private bool m_AllowSetUnavailability;
    private bool m_AllowLiteratureRequests;
    private string m_MyNotificationEmails = "";
    /// <summary>
    /// Starts as an empty dictionary. The getter hands out this same instance, so callers that add
    /// or remove keys change this settings object directly, while the setter swaps in a whole new
    /// reference.
    /// </summary>
    private Dictionary<string, int> m_Access = [];
    /// <summary>
    /// Stays at default(DateTimeOffset), and the editor id at Guid.Empty, until a caller sets them;
    /// nothing in this class refreshes them when another property changes.
    /// </summary>
    private DateTimeOffset m_UpdatedAt;
    private Guid m_UpdatedBy;

    public string CongregationPin { get => m_CongregationPin; set => m_CongregationPin = value; }
    public bool AllowReportSending { get => m_AllowReportSending; set => m_AllowReportSending = value; }
    public bool ShowDataProcessingMessage { get => m_ShowDataProcessingMessage; set => m_ShowDataProcessingMessage = value; }
    public string DataProcessingMessage { get => m_DataProcessingMessage; set => m_DataProcessingMessage = value; }
    public bool AllowAttendanceSending { get => m_AllowAttendanceSending; set => m_AllowAttendanceSending = value; }
    public bool AppointedBrothers { get => m_AppointedBrothers; set => m_AppointedBrothers = value; }
    public bool ShowClmTimes { get => m_ShowClmTimes; set => m_ShowClmTimes = value; }
    public bool AllowHospitalityRequests { get => m_AllowHospitalityRequests; set => m_AllowHospitalityRequests = value; }
    public bool AutoAssignHospitality { get => m_AutoAssignHospitality; set => m_AutoAssignHospitality = value; }
    public string ProgramNotificationEmails { get => m_ProgramNotificationEmails; set => m_ProgramNotificationEmails = value; }
    public bool ShowFieldServiceSchedule { get => m_ShowFieldServiceSchedule; set => m_ShowFieldServiceSchedule = value; }
    public bool ShowPublicWitnessing { get => m_ShowPublicWitnessing; set => m_ShowPublicWitnessing = value; }
    public bool AllowPublicWitnessingSignups { get => m_AllowPublicWitnessingSignups; set => m_AllowPublicWitnessingSignups = value; }
    public bool ShowFieldServiceMeetings { get => m_ShowFieldServiceMeetings; set => m_ShowFieldServiceMeetings = value; }
    public bool ShowContactsOnClmSheets { get => m_ShowContactsOnClmSheets; set => m_ShowContactsOnClmSheets = value; }
    public bool ShowTerritories { get => m_ShowTerritories; set => m_ShowTerritories = value; }
    public bool ShowPublisherData { get => m_ShowPublisherData; set => m_ShowPublisherData = value; }
    public bool ShowMyReportHistory { get => m_ShowMyReportHistory; set => m_ShowMyReportHistory = value; }
    public bool ShowMyContacts { get => m_ShowMyContacts; set => m_ShowMyContacts = value; }
    public bool ShowMyEmergencyContacts { get => m_ShowMyEmergencyContacts; set => m_ShowMyEmergencyContacts = value; }
    public bool AllowSetUnavailability { get => m_AllowSetUnavailability; set => m_AllowSetUnavailability = value; }
    public bool AllowLiteratureRequests { get => m_AllowLiteratureRequests; set => m_AllowLiteratureRequests = value; }
    public string MyNotificationEmails { get => m_MyNotificationEmails; set => m_MyNotificationEmails = value; }
    public Dictionary<string, int> Access { get => m_Access; set => m_Access = value; }
    public DateTimeOffset UpdatedAt { get => m_UpdatedAt; set => m_UpdatedAt = value; }
    public Guid UpdatedBy { get => m_UpdatedBy; set => m_UpdatedBy = value; }
}
