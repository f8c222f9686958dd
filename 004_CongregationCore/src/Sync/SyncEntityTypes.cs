/*
 * Holds the sync entity-type keys as text constants. Because they are const, their values are
 * copied into calling code when it is built, so a changed value reaches other assemblies only
 * after they are rebuilt.
 */
namespace Congregation.Core.Sync;

/// <summary>
/// The entity-type keys of the sync adapters; each value is the entity's class name, as the
/// literal adapters use.
/// </summary>
public static class SyncEntityTypes
{
    /// <summary>
    /// Each value equals its constant's name, so nameof of the constant gives the same text.
    /// EmailTemplates is the only plural key.
    /// </summary>
    public const string CongregationEvent = "CongregationEvent";
    public const string CongregationRoleAssignment = "CongregationRoleAssignment";
    public const string EmailTemplates = "EmailTemplates";
    public const string EmergencyContact = "EmergencyContact";
    public const string FieldServiceActivity = "FieldServiceActivity";
    public const string FieldServiceAssignment = "FieldServiceAssignment";
    public const string FieldServiceMeetingTime = "FieldServiceMeetingTime";
    public const string LifeAndMinistryMeeting = "LifeAndMinistryMeeting";
    public const string LocalNeedsTopic = "LocalNeedsTopic";
    public const string MeetingAttendance = "MeetingAttendance";
    public const string MeetingTaskAssignment = "MeetingTaskAssignment";
    public const string MessageTemplate = "MessageTemplate";
    public const string MobileAppSettings = "MobileAppSettings";
    public const string MobileAppUser = "MobileAppUser";
    public const string PublicWitnessingLocation = "PublicWitnessingLocation";
    public const string PublicWitnessingShift = "PublicWitnessingShift";
    public const string PublicWitnessingSignup = "PublicWitnessingSignup";
    public const string Territory = "Territory";
    public const string TerritoryAddress = "TerritoryAddress";
    public const string TerritoryAssignment = "TerritoryAssignment";
    public const string TerritoryBoundary = "TerritoryBoundary";
    public const string TerritoryCategory = "TerritoryCategory";
    public const string TerritoryImage = "TerritoryImage";
    public const string WeekPublishState = "WeekPublishState";
}
