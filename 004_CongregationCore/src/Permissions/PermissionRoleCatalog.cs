using Congregation.Core.Entities;

namespace Congregation.Core.Permissions;

public sealed record PermissionRole(string Key, string Name);

/// <summary>Role groups: columns are radio choices, cells toggles. Non-Admin roles start
/// from a one-click preset; 'Administrator' is a role like any other, with extras for its
/// children — a bare account (no meeting attendant) is never restricted by its role.
/// Administrator and the Custom catch-all are reserved elsewhere, so the three can't
/// collide as real roles.</summary>
public static class PermissionRoleCatalog
{
    public const string Custom = "";
    public const string Administrator = "Administrator";

    public static readonly IReadOnlyList<PermissionRole> Roles = new PermissionRole[]
    {
        new(Administrator, "Administrator"),
        new("Elder", "Elder"),
        new("MinisterialServant", "Ministerial Servant"),
    };

    // Ministerial Servant: a broad read-only sweep so a plain-but-light account sees the
    // congregation. Everything below is Menu = View (low-risk); Elder/Administrator keep the
    // Edit column.
    private static readonly HashSet<string> BaselineView = new(new[]
    {
        "sidebar", "main.dashboard", "sidebar.meetings", "meeting.workbook", "workbook.design",
        "meeting.build", "week.builder", "meeting.restore", "sidebar.rollDuty", "dutyCategory.fieldMinistry",
        "dutyCategory.meetingParts", "dutyCategory.cleaning", "dutyCategory.maintenance", "dutyCategory.lifeAndLiving",
        "dutyCategory.musicAVFlowAndAttendance", "dutyCategory.attendanceCount", "dutyCategory.serviceMeeting",
        "dutyCategory.officialDuty", "dutyCategory.defaultDuty", "dutyCategory.pendingDuty",
        "dutyCategory.suspendDuty", "dutyCategory.teamsDuty", "sidebar.privilegeManagement", "pm.waitingPrivilege",
        "pm.assignCategories", "sidebar.congregationBusiness", "bm.announcements", "bm.congregationUpdates",
        "bm.fieldMinistryReportSettings", "bm.reminders", "bm.voiceReminders", "bm.personalReports",
        "bm.serviceFormRegistry", "bm.serviceGroupCoverage", "sidebar.dataManagement", "dm.importTgrow",
        "dm.outerMeetingRecords", "dm.importJwlMediaTransferPack", "dm.dataTransfer", "sidebar.reports",
        "meeting.planner", "reports.summary", "reports.backup", "sidebar.groupHub",
    }, StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> ElderRoles = new(new[] { Administrator, "Elder" });

    // Base Menu/View/Edit cells; when unset the role plays the built-in default role.
    public static PermissionProfile Preset(string? roleKey)
    {
        var viewRoles = new Dictionary<string, MenuAccessLevel>(StringComparer.OrdinalIgnoreCase);
        var editRoles = new Dictionary<string, MenuAccessLevel>(StringComparer.OrdinalIgnoreCase);
        // Keys compare case-sensitively here, unlike the case-insensitive dictionaries, so "elder"
        // falls to None.
        var defaultRole = roleKey switch
        {
            Administrator => MenuAccessLevel.Edit, "Elder" => MenuAccessLevel.Edit,
            "MinisterialServant" => MenuAccessLevel.View, _ => MenuAccessLevel.None,
        };
        // Every controlled key gets both a view and an edit entry, so a stored profile has no gaps
        // for callers to fall back on.
        foreach (var entry in MenuCatalog.Controlled)
        {
            var noAdmin = MenuCatalog.AdminOnly.Contains(entry.Key);
            switch (roleKey)
            {
                case Administrator:
                    viewRoles[entry.Key] = MenuAccessLevel.Edit;
                    editRoles[entry.Key] = MenuAccessLevel.Edit;
                    break;
                case "Elder":
                    viewRoles[entry.Key] = noAdmin ? MenuAccessLevel.None : MenuAccessLevel.Edit;
                    editRoles[entry.Key] = MenuAccessLevel.Edit;
                    break;
                case "MinisterialServant":
                    // Ministerial Servant sees only baseline screens that are not admin-only, and
                    // never edits.
                    viewRoles[entry.Key] = !noAdmin && BaselineView.Contains(entry.Key)
                        ? MenuAccessLevel.View : MenuAccessLevel.None;
                    editRoles[entry.Key] = MenuAccessLevel.None;
                    break;
                // Custom and unknown keys lock every screen; the default level above is also None.
                default:
                    viewRoles[entry.Key] = MenuAccessLevel.None;
                    editRoles[entry.Key] = MenuAccessLevel.None;
                    break;
            }
        }
        return new PermissionProfile(viewRoles, editRoles, defaultRole);
    }

    /// <summary>One-click role -> controls: every menu goes to the new role's level, and the
    /// two service menus follow the role's duty-category grants to match reality.</summary>
    public static PermissionProfile? Apply(string roleKey, PermissionProfile current, PermissionRow?[]? rows)
    {
        // Only the three preset roles produce a profile; null tells the caller to keep a custom
        // setup.
        if (!ElderRoles.Contains(roleKey) && roleKey != "MinisterialServant") return null; // Custom
        var preset = Preset(roleKey);
        var onceView = new Dictionary<string, MenuAccessLevel>(preset.ViewRoles, StringComparer.OrdinalIgnoreCase);
        var onceEdit = new Dictionary<string, MenuAccessLevel>(preset.EditRoles, StringComparer.OrdinalIgnoreCase);
        var elder = roleKey == "Elder" || roleKey == Administrator;
        // With null rows the two service menus keep the preset's values instead of following duty
        // grants.
        if (rows is not null)
        {
            // A category counts only when General is set; FieldMinistry grants viewing, CanEdit
            // grants editing. Null rows are skipped.
            var view = new HashSet<string>(rows.Where(r => r is not null && r!.General && r.FieldMinistry).Select(r => r!.Key), StringComparer.OrdinalIgnoreCase);
            var edit = new HashSet<string>(rows.Where(r => r is not null && r!.General && r.CanEdit).Select(r => r!.Key), StringComparer.OrdinalIgnoreCase);
            onceView[ScreenKeys.DutyWorkEviServiceReports] = view.Count > 0 ? MenuAccessLevel.View : MenuAccessLevel.None;
            onceEdit[ScreenKeys.DutyWorkEviServiceReports] = edit.Count > 0 ? MenuAccessLevel.Edit : MenuAccessLevel.None;
            // Overlaps against the rows' own keys is true whenever the grant set is non-empty, so
            // this matches the reports line.
            onceView[ScreenKeys.DutyWorkEviServiceActivities] = view.Overlaps(rows.Select(r => r?.Key).Where(k => k is not null)) ? MenuAccessLevel.View : MenuAccessLevel.None;
            onceEdit[ScreenKeys.DutyWorkEviServiceActivities] = edit.Overlaps(rows.Select(r => r?.Key).Where(k => k is not null)) ? MenuAccessLevel.Edit : MenuAccessLevel.None;
        }
        // Pending elder cases are visible only to Elder and Administrator, and the edit cell is
        // always cleared whatever the preset gave.
        onceView[ScreenKeys.DutyWorkElderCasePending] = elder ? MenuAccessLevel.View : MenuAccessLevel.None;
        onceEdit[ScreenKeys.DutyWorkElderCasePending] = MenuAccessLevel.None;
        // The caller's default level is kept; only the per-screen cells are replaced.
        return new PermissionProfile(onceView, onceEdit, current.DefaultLevel);
    }
}
