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
    /// The shell's controlled pages: the key is the page's shell route, the section its rail
    /// section (in Sections' order).
    /// </summary>
    public static readonly IReadOnlyList<MenuCatalogEntry> Controlled = new MenuCatalogEntry[]
    {
        new("CongregationOverview", "Gyülekezet áttekintése", "Gyülekezet"),
        new("CongregationInfo", "Gyülekezeti információk", "Gyülekezet"),
        new("MainPage", "Személyek", "Gyülekezet"),
        new("ServiceGroups", "Szántóföldi csoportok", "Gyülekezet"),
        new("CongregationRoles", "Gyülekezeti feladatok", "Gyülekezet"),
        new("MeetingAttendance", "Összejöveteli létszám", "Gyülekezet"),
        new("GyulekezetiEsemenyek", "Gyülekezeti események", "Gyülekezet"),
        new("Faliujsag", "Faliújság", "Gyülekezet"),
        new("PeopleMap", "Testvérek a térképen", "Gyülekezet"),
        new("HetiProgramterv", "Heti programterv", "Programterv"),
        new("LifeAndMinistrySchedule", "Életünk és szolgálatunk", "Programterv"),
        new("HelyiSzuksegletek", "Helyi szükségletek", "Programterv"),
        new("KofSzolgalatiHet", "KÖF szolgálati hét", "Programterv"),
        new("PublicTalkSchedule", "Nyilvános előadások", "Programterv"),
        new("SpeakerAway", "Nyilvános előadások – Máshol", "Programterv"),
        new("PublicTalkOutlines", "Előadások", "Programterv"),
        new("CongregationsAndSpeakers", "Gyülekezetek és előadók", "Programterv"),
        new("Feladatok", "Feladatok", "Programterv"),
        new("Takaritas", "Takarítás", "Programterv"),
        new("Szantofoldi", "Szántóföldi szolgálat", "Szántóföldi szolgálat"),
        new("KozteruletiTanuskodas", "Közterületi tanúskodás", "Szántóföldi szolgálat"),
        new("SzantofoldiJelentes", "Szántóföldi jelentés", "Szántóföldi szolgálat"),
        new("SzantofoldiOsszesito", "Gyülekezeti összesítő (S-1)", "Szántóföldi szolgálat"),
        new("SzantofoldiStatisztika", "Gyülekezeti kimutatás", "Szántóföldi szolgálat"),
        new("Territories", "Területek", "Területek"),
        new("Print", "Nyomtatás", "Nyomtatás"),
    };

    /// <summary>Screens that are Administrator-only (on the sidebar, so not View-controllable).</summary>
    public static readonly IReadOnlySet<string> AdminOnly = new HashSet<string>
    {
        "Users", "DataMigration", "ImportExport",
    };

    /// <summary>Section order for the permissions matrix, matching the sidebar groups.</summary>
    public static readonly IReadOnlyList<string> Sections = new[]
    {
        "Gyülekezet", "Programterv", "Szántóföldi szolgálat", "Területek", "Nyomtatás",
    };

    /// <summary>No column shows by default — every menu is opt-in via a role preset or a
    /// manual Menu-control toggle, so a partial setup can't leave a screen unintentionally
    /// visible.</summary>
    public static readonly MenuAccessLevel DefaultLevel = MenuAccessLevel.None;

    public static bool IsControlled(string route) => Controlled.Any(e => e.Key == route);
}
