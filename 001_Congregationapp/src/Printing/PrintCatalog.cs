/*
 * Static catalog of printable reports, grouped into categories. Each category has a key, a display
 * title, the screen routes it belongs to, and its list of reports. Each PrintReport entry holds a
 * key, a title, a null argument, a boolean, the PrintOptionKind that selects which options to ask
 * for, and a second boolean; PrintReport defines what those values mean. IndexForRoute maps a
 * screen route back to the position of the category that lists it. The catalog is built once when
 * the class is first used and is not changed afterwards by the shown code.
 */
namespace Congregation.App.Printing;

/// <summary>
/// Kategorizáljuk a nyomtatásokat. Ezt nem a nyomtatvány kulcsának sztring-
/// előtagjából fejtjük vissza ("weekly-2026-07-06"): ez a katalógus kimondja, melyik opciókat
/// kérdezzük vissza és melyikre nem vonatkozik -- a kulcs-előtag ezt csak sejteti.
///
/// Minden kategóriának vannak SourceRoute-jai, visszafelé mutatnak a képernyőkre, így új
/// nyomtathatót kizárólag ITT kell felvenni.
/// </summary>
public static class PrintCatalog
{
    /// <summary>
    /// Order matters because IndexForRoute returns positions in this list, so reordering categories
    /// changes the numbers callers receive. The first category has two entries with the same title
    /// that differ in key and option kind: FieldGroups for one, People for the other.
    /// </summary>
    public static readonly IReadOnlyList<PrintCategory> Categories =
    [
        new PrintCategory("Gyulekezet", "Gyülekezet",
        [
            "CongregationOverview",
            "MeetingAttendance",
            "CongregationRoles",
            "ServiceGroups",
            "Users"
        ], new[]
        {
            new PrintReport("weekly-overview", "Heti program áttekintő", null, true, PrintOptionKind.WeeklyOverview, false),
            new PrintReport("field-groups", "Szántóföldi csoportok", null, true, PrintOptionKind.FieldGroups, true),
            // A régi kulcs marad a visszafelé-kompatibilitásért.
            new PrintReport("groups", "Szántóföldi csoportok", null, true, PrintOptionKind.People, true),
            new PrintReport("attendance", "Összejöveteli létszámadatlapok", null, true, PrintOptionKind.Attendance, false),
            new PrintReport("cong-roles", "Gyülekezeti feladatok", null, true, PrintOptionKind.None, false),
            new PrintReport("permissions", "Felhasználó jogosultságai", null, true, PrintOptionKind.None, true),
            new PrintReport("cong-events", "Gyülekezeti események", null, true, PrintOptionKind.MonthRange, false)
        }),

        new PrintCategory("Szemelyek", "Személyek", new[] { "MainPage" }, new[]
        {
            new PrintReport("people-list", "Személyek listája", null, true, PrintOptionKind.People, false),
            new PrintReport("people-contacts", "Személy elérhetőségek", null, false, PrintOptionKind.None, false),
            new PrintReport("people-details", "Részletes személyes adatok", null, false, PrintOptionKind.None, false),
            new PrintReport("people-missing", "Személyek hiányzó adatai", null, false, PrintOptionKind.None, false),
            new PrintReport("people-emergency", "Vészhelyzeti kapcsolattartó lista", null, false, PrintOptionKind.None, false),
            new PrintReport("people-privileges", "Kiváltságok összesítése személyenként", null, false, PrintOptionKind.None, false),
            new PrintReport("people-assignments", "Minden megbízás és feladat személyenként", null, false, PrintOptionKind.None, false)
        }),

        new PrintCategory("Programterv", "Életünk és szolgálatunk", new[]
        {
            "LifeAndMinistrySchedule",
            "HetiProgramterv",
            "Feladatok",
            "Takaritas"
        }, new[]
        {
            new PrintReport("weekly", "Heti programterv", null, true, PrintOptionKind.Weekly, false),
            new PrintReport("lam-schedule", "Életünk és szolgálatunk programterv", null, false, PrintOptionKind.None, false),
            new PrintReport("lam-chairman", "Elnöklő munkalapja", null, false, PrintOptionKind.None, false),
            new PrintReport("lam-worksheets", "Feladatlapok", null, false, PrintOptionKind.None, false),
            new PrintReport("tasks-schedule", "Feladatok beosztása", null, false, PrintOptionKind.None, false),
            new PrintReport("cleaning-schedule", "Takarítás beosztása", null, false, PrintOptionKind.None, false),
            new PrintReport("local-needs", "Helyi szükségletek", null, false, PrintOptionKind.None, false)
        }),

        new PrintCategory("Nyilvanos", "Nyilvános előadások", new[]
        {
            "PublicTalkSchedule",
            "SpeakerAway",
            "PublicTalkOutlines",
            "CongregationsAndSpeakers"
        }, new[]
        {
            new PrintReport("pt-schedule", "Nyilvános előadások beosztása", null, true, PrintOptionKind.None, true),
            new PrintReport("pt-speakers", "Nyilvános előadók listája", null, false, PrintOptionKind.None, false),
            new PrintReport("pt-away", "Máshol tartott előadások listája", null, false, PrintOptionKind.None, false),
            new PrintReport("pt-outlines", "Nyilvános előadásvázlat elérhetősége", null, false, PrintOptionKind.None, false),
            new PrintReport("pt-invitations", "Vendégelőadók meghívói", null, false, PrintOptionKind.None, false)
        }),

        new PrintCategory("Terulet", "Terület", new[] { "Territories" }, new[]
        {
            new PrintReport("terr-record", "Területkiutalási nyilvántartó lap (S-13)", null, true, PrintOptionKind.None, false),
            new PrintReport("terr-assigned", "Hozzárendelt területek", null, false, PrintOptionKind.None, false),
            new PrintReport("terr-available", "Elérhető területek", null, false, PrintOptionKind.None, false),
            new PrintReport("terr-report", "Terület beszámoló", null, false, PrintOptionKind.None, false),
            new PrintReport("terr-cards", "Területkártyák", null, false, PrintOptionKind.None, false)
        }),

        new PrintCategory("Szantofoldi", "Szántóföldi szolgálat", new[]
        {
            "SzantofoldiOsszesito",
            "SzantofoldiStatisztika",
            "SzantofoldiJelentes",
            "Szantofoldi"
        }, new[]
        {
            new PrintReport("s1", "Gyülekezeti összesítő (S-1)", null, true, PrintOptionKind.Monthly, false),
            new PrintReport("s10", "Gyülekezeti elemző jelentés (S-10)", null, true, PrintOptionKind.AnalysisYear, false),
            new PrintReport("field-stats", "Gyülekezeti kimutatás", null, false, PrintOptionKind.None, false),
            new PrintReport("field-plan", "Szántóföldi programterv", null, true, PrintOptionKind.FieldSchedule, false),
            new PrintReport("field-people", "Szántóföldi szolgálatra beosztott személyek listája", null, false, PrintOptionKind.None, false)
        })
    ];

    /// <summary>A visszamutató route-hoz tartozó kategória sorszáma, vagy -1.</summary>
    public static int IndexForRoute(string? route)
    {
        // A null or empty route returns -1 straight away, without scanning.
        if (string.IsNullOrEmpty(route))
        {
            return -1;
        }

        // This is a linear scan in which the first category listing the route wins. No route is
        // listed twice here, so each known route maps to exactly one index.
        for (var i = 0; i < Categories.Count; i++)
        {
            // Example: "Territories" matches the fifth category and returns 4, and
            // "SzantofoldiJelentes" returns 5.
            if (Categories[i].SourceRoutes.Contains(route))
            {
                return i;
            }
        }

        // An unknown route gives -1, the same as null, so callers must check the result before
        // using it as an index into Categories.
        return -1;
    }
}
