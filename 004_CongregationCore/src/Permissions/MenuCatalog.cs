using Congregation.Core.Entities;

namespace Congregation.Core.Permissions;

/// <summary>
/// One catalog row; Key is the shared storage key for a screen's Menu, view and edit settings, and
/// Section should be one of the names in Sections.
/// </summary>
public sealed record MenuCatalogEntry(string Key, string Title, string Section);

/// <summary>Authoritative list of controlled screens (mirrors the sidebar's Menu level).
/// A screen's Menu control, view role and edit role are all stored under its key here.</summary>
public static class MenuCatalog
{
    /// <summary>
    /// Empty as shown, so Preset and Apply walk no screens from here and only the three duty keys
    /// Apply sets by name end up in a profile.
    /// </summary>
    public static readonly IReadOnlyList<MenuCatalogEntry> Controlled =
        Array.Empty<MenuCatalogEntry>();

    /// <summary>Screens that are Administrator-only (on the sidebar, so not View-controllable).</summary>
    public static readonly IReadOnlySet<string> AdminOnly = new HashSet<string>();

    /// <summary>Section order for the permissions matrix, matching the sidebar groups.</summary>
    public static readonly IReadOnlyList<string> Sections = new[]
    {
        "Main", "Roll and Duty Management", "Privilege Management", "Congregation Business",
        "Data Management", "Reports",
    };

    /// <summary>No column shows by default — every menu is opt-in via a role preset or a
    /// manual Menu-control toggle, so a partial setup can't leave a screen unintentionally
    /// visible.</summary>
    public static readonly MenuAccessLevel DefaultLevel = MenuAccessLevel.None;

    public static bool IsControlled(string route) => Controlled.Any(e => e.Key == route);
}
