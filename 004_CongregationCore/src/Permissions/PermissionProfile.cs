using Congregation.Core.Entities;

namespace Congregation.Core.Permissions;

/// <summary>Per-screen view and edit levels of a role, with the level of screens not listed.</summary>
public sealed record PermissionProfile(
    IReadOnlyDictionary<string, MenuAccessLevel> ViewRoles,
    IReadOnlyDictionary<string, MenuAccessLevel> EditRoles,
    MenuAccessLevel DefaultLevel);

/// <summary>One duty-category row of the permissions matrix.</summary>
public sealed record PermissionRow(string Key, bool General, bool FieldMinistry, bool CanEdit);

/// <summary>Screen keys that role presets set by name.</summary>
public static class ScreenKeys
{
    public const string DutyWorkEviServiceReports = "dutyWork.eviServiceReports";
    public const string DutyWorkEviServiceActivities = "dutyWork.eviServiceActivities";
    public const string DutyWorkElderCasePending = "dutyWork.elderCasePending";
}
