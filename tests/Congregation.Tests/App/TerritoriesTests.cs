/*
 * Tests the territories area: the dashboard figures, main and per-territory boundaries, and the
 * list's sorting, search and filters. It also covers check-out and return, addresses, images, and
 * the four imports and exports. Start seeds territories into an onboarded app's repository and
 * hands the app back for the test to dispose; T and Out build entities with fresh ids. Screen
 * values are read with regular expressions over the rendered text, and rows and buttons are found
 * by their printed "#n" handles.
 */
using System.Text.RegularExpressions;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using SkiaSharp;

namespace Congregation.Tests.App;

public class TerritoriesTests
{
    /// <summary>
    /// A territory with a fresh Id; the optional fields stay null unless given.
    /// </summary>
    static Territory T(string number, string? city = null, string? category = null, string? points = null) => new()
    {
        Id = Guid.NewGuid(), Number = number, CityArea = city, Category = category, PointsText = points,
        UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
    };

    /// <summary>
    /// An assignment of territory t to person p, still out while back is null.
    /// </summary>
    static TerritoryAssignment Out(Territory t, Person p, DateOnly dateOut, DateOnly? back = null) => new()
    {
        Id = Guid.NewGuid(), TerritoryId = t.Id, PersonId = p.Id, DateOut = dateOut, DateReturned = back,
        UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
    };

    /// <summary>
    /// The caller owns the returned app and must dispose it.
    /// </summary>
    static async Task<(CongregationApp app, ICongregationRepository repo)> Start(params Territory[] territories)
    {
        var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        foreach (var t in territories) await repo.SaveTerritoryAsync(t);
        return (app, repo);
    }

    /// <summary>The value label printed after the figure's caption.</summary>
    static string Figure(string screen, string caption) =>
        Regex.Match(screen, Regex.Escape(caption) + @"\n#\d+ (.*)\n").Groups[1].Value;

    /// <summary>Dashboard → list, then the territory's row selected.</summary>
    static void OpenList(CongregationApp app, string? select = null)
    {
        app.Send("go Territories");
        app.Send("tap Területek listája és térképe");
        // The territory is selected by tapping the handle of its "row: NUMBER" line.
        if (select != null) app.Send($"tap {app.Ref($"row: {select}")}");
    }

    [Fact]
    public async Task A23_DashboardCountsStoredTerritoriesAndAssignments()
    {
        var (a, b, c, d) = (T("1"), T("2"), T("3"), T("4"));
        var (app, repo) = await Start(a, b, c, d);
        using var _ = app;
        var anna = (await repo.GetAllPeopleAsync())[0];
        var today = DateOnly.FromDateTime(DateTime.Today);
        await repo.SaveTerritoryAssignmentAsync(Out(a, anna, today.AddDays(-200)));              // out, expired
        await repo.SaveTerritoryAssignmentAsync(Out(b, anna, today.AddDays(-40), today.AddDays(-10))); // done in 30 days
        // Returned about two years ago, so it counts only in the 24-month period.
        await repo.SaveTerritoryAssignmentAsync(Out(c, anna, today.AddYears(-2), today.AddYears(-2).AddDays(50)));

        app.Send("go Territories");
        // Total is 4 and out is 1 (a). Territory a has been out for more than 120 days, so it is
        // also expired. Only b was returned within the default six months, giving 1 of 4 = 25%,
        // and c and d count as not worked.
        Assert.Equal("4", Figure(app.Screen, "Összes terület:"));
        Assert.Equal("1", Figure(app.Screen, "Kiadva:"));
        Assert.Equal("1", Figure(app.Screen, "Lejárt (120 napnál régebben kint):"));
        Assert.Equal("1 (25%)", Figure(app.Screen, "Kész:"));
        Assert.Equal("2", Figure(app.Screen, "Nem munkált:"));
        Assert.Equal("40 nap", Figure(app.Screen, "Átlagos idő:"));

        // The 24-month period counts the older return too.
        app.Send("tap ⏱  6 hónap");
        app.Send("tap 24 hónap");
        // With 24 months, c's return counts too, giving 2 of 4 = 50%.
        Assert.Equal("2 (50%)", Figure(app.Screen, "Kész:"));
    }

    [Fact]
    public async Task A24_KmlFileAndTheDrawnMapSetTheMainBoundary()
    {
        using var app = new CongregationApp(onboard: true);
        var kml = Path.Combine(app.Dir, "fo.kml");
        // A three-point placemark whose coordinates are lon,lat,alt.
        File.WriteAllText(kml, """<kml xmlns="http://www.opengis.net/kml/2.2"><Placemark><coordinates>19.0,47.5,0 19.1,47.5,0 19.1,47.4,0</coordinates></Placemark></kml>""");
        app.Send("go Territories");
        app.Send("tap Főterület térkép");
        app.Send($"file {kml}");
        app.Send("tap KML betöltése");
        Assert.Contains("A területhatár betöltve a KML fájlból.", app.Screen);
        app.Send("answer OK");
        var repo = await app.Repository();
        var main = (await repo.GetAllTerritoryBoundariesAsync()).Single(x => x.Id == TerritoryBoundary.MainId);
        // Stored as lat,lon pairs joined by ';', so 19.0,47.5 becomes "47.5,19".
        Assert.Equal("47.5,19;47.5,19.1;47.4,19.1", main.PointsText);

        app.Send("tap ✏ Szerkesztés");
        // The edit answer replaces the points as typed.
        app.Send("answer 47.1,19.1;47.2,19.2;47.3,19.3");
        app.Send("tap 💾 Mentés");
        app.Send("answer OK");
        main = (await repo.GetAllTerritoryBoundariesAsync()).Single(x => x.Id == TerritoryBoundary.MainId);
        Assert.Equal("47.1,19.1;47.2,19.2;47.3,19.3", main.PointsText);
    }

    [Fact]
    public async Task A25_ListFiltersSortsSearchesAddsEditsAndDeletes()
    {
        var (app, repo) = await Start(T("10", "Óbuda", "Belváros"), T("2", "Pest"), T("2a", "Buda"));
        using var _ = app;
        await repo.SaveTerritoryCategoryAsync(new TerritoryCategory { Id = Guid.NewGuid(), Name = "Belváros", UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        OpenList(app);
        // Takes the first token after "row…:" on each row and joins them in screen order.
        string Rows() => string.Join("|", Regex.Matches(app.Screen, @"row[^:]*: (\S+)").Select(m => m.Groups[1].Value));
        Assert.Equal("2|2a|10", Rows());                  // numbers sort by their numeric start
        app.Send("tap Szám ▲");
        // Descending order reverses the numeric order.
        Assert.Equal("10|2a|2", Rows());
        app.Send("tap Városrész");
        Assert.Equal("2a|10|2", Rows());                  // Buda, Óbuda, Pest
        // The search matches city areas regardless of case, so "pest" keeps only territory 2.
        app.Send($"type {app.Ref("(Keresés…)")} pest");
        Assert.Equal("2", Rows());
        app.Send($"type {app.Ref("(Keresés…)")} ");
        app.Send("tap Minden kategória");
        app.Send("tap Belváros");
        // Only territory 10 carries the saved category.
        Assert.Equal("10", Rows());

        app.Send("tap ➕ Új terület");
        app.Send("answer 7");
        app.Send("answer OK");
        Assert.Equal("7|2a|10|2", Rows());                // the filters are reset; no city area sorts first

        // The new one is selected: its info is edited and saved, then it is deleted.
        app.Send($"type {app.Ref("(Név)")} Kertváros");
        app.Send("tap 💾 Adatok mentése");
        app.Send("answer OK");
        // The name typed into the selected territory's form is stored on territory 7.
        Assert.Equal("Kertváros", (await repo.GetAllTerritoriesAsync()).Single(t => t.Number == "7").Name);
        app.Send("tap 🗑 Terület törlése");
        app.Send("answer Törlés");
        Assert.DoesNotContain(await repo.GetAllTerritoriesAsync(), t => t.Number == "7");
    }

    [Fact]
    public async Task A26_CheckOutAndInMakeHistoryRowsThatCanBeDeleted()
    {
        var (app, repo) = await Start(T("4"));
        using var _ = app;
        OpenList(app, "4");
        app.Send("tap Kiadás");
        // The picker is found by its placeholder and set to the onboarded person.
        app.Send($"pick {app.Ref("Picker Testvér")} Anna");
        app.Send("tap ✔ Kiadás");
        // Checking out stores one open assignment, and the selected row shows the holder.
        var open = Assert.Single(await repo.GetAllTerritoryAssignmentsAsync());
        Assert.Null(open.DateReturned);
        Assert.Contains("row (selected): 4 Anna", app.Screen);

        app.Send("tap ✔ Visszahozás");
        // Returning stamps today's date on the same assignment.
        var back = Assert.Single(await repo.GetAllTerritoryAssignmentsAsync());
        Assert.Equal(DateOnly.FromDateTime(DateTime.Today), back.DateReturned);
        Assert.Contains("Elérhető", app.Screen);

        app.Send("tap −");                                // the history row's delete button
        app.Send("answer Törlés");
        Assert.Empty(await repo.GetAllTerritoryAssignmentsAsync());
        Assert.Contains("Nincs korábbi kiadás.", app.Screen);
    }

    [Fact]
    public async Task A27_AnAddressIsAddedAndItsStatusSaved()
    {
        var (app, repo) = await Start(T("4"));
        using var _ = app;
        OpenList(app, "4");
        app.Send("tap Címek");
        app.Send("tap ➕ Új cím");
        app.Send("answer Fő utca 1.");
        app.Send($"tap {app.Ref("Fő utca 1. Elérhető [tap]")}");
        app.Send("answer Állapot: Ne keresd");
        // The status answer stores DoNotCall, and the row shows the new status.
        Assert.Equal(TerritoryAddressStatus.DoNotCall, Assert.Single(await repo.GetAllTerritoryAddressesAsync()).Status);
        Assert.Contains("Fő utca 1. Ne keresd", app.Screen);
    }

    [Fact]
    public async Task A28_AnImageFromAFileIsStoredSmaller()
    {
        var (app, repo) = await Start(T("4"));
        using var _ = app;
        var png = Path.Combine(app.Dir, "kartya.png");
        using (var bmp = new SKBitmap(2400, 1800))
        {
            // A fixed seed keeps the image identical across runs, and random colours on every
            // fourth pixel make the PNG hard to compress.
            var rnd = new Random(1);
            for (var y = 0; y < bmp.Height; y += 4)
                for (var x = 0; x < bmp.Width; x += 4)
                    bmp.SetPixel(x, y, new SKColor((byte)rnd.Next(256), (byte)rnd.Next(256), (byte)rnd.Next(256)));
            using var data = SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(png, data.ToArray());
        }
        OpenList(app, "4");
        app.Send("tap Kép");
        app.Send($"file {png}");
        app.Send("tap 📂 Kép fájlból");
        var t = (await repo.GetAllTerritoriesAsync())[0];
        var stored = (await repo.GetTerritoryImageAsync(t.Id))!.Data;
        // The stored copy must be smaller than the file, and decoding it shows the 2400-pixel
        // width scaled down.
        Assert.True(stored.Length < new FileInfo(png).Length);
        using var back = SKBitmap.Decode(stored);
        Assert.Equal(1600, back.Width);                     // re-encoded at most 1600 px wide
        Assert.Contains("[🗑 Kép törlése]", app.Screen);
    }

    [Fact]
    public async Task A29_ABoundaryAnsweredFromTheMapIsSavedAsTheTerritorysPoints()
    {
        var (app, repo) = await Start(T("4"));
        using var _ = app;
        OpenList(app, "4");
        app.Send("tap ✏ Határ");
        // The boundary is given as lat,lon pairs and saved unchanged as PointsText.
        app.Send("answer 47.1,19.1;47.2,19.2;47.3,19.3");
        app.Send("tap 💾 Határ mentése");
        Assert.Equal("47.1,19.1;47.2,19.2;47.3,19.3", (await repo.GetAllTerritoriesAsync())[0].PointsText);
        Assert.Contains("[✏ Határ]", app.Screen);          // the edit ended

        app.Send("tap ← Vissza");
        app.Send("tap Határok megjelenése");
        app.Send("tap Pontozott");                          // the main boundary's dash
        app.Send("tap Mentés");
        // The appearance choice is saved under the "terr-main-dash" preference key.
        Assert.Contains("\"terr-main-dash\"", File.ReadAllText(Path.Combine(app.Dir, "preferences.json")));
    }

    [Fact]
    public async Task A30_EachImportReadsItsFileAndEachExportWritesItBack()
    {
        var (app, repo) = await Start();
        using var _ = app;
        // Writes a fixture into the app folder and returns its path.
        string Write(string name, string text) { var p = Path.Combine(app.Dir, name); File.WriteAllText(p, text); return p; }
        // Each entry holds an import button label, a file and the expected summary. The KML's
        // second placemark has only two points, so one territory is created. The territory CSV
        // updates 1 (from the KML), adds 5 and ignores the row without a number. The address CSV
        // creates the missing territory 7. The assignment CSV reads both date forms and skips the
        // unknown person.
        var files = new[]
        {
            ("Területhatárok (KML)", Write("t.kml", """<kml xmlns="http://www.opengis.net/kml/2.2"><Document><Placemark><name>1</name><Polygon><outerBoundaryIs><LinearRing><coordinates>19.01,47.49,0 19.02,47.49,0 19.02,47.48,0 19.01,47.49,0</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark><Placemark><name>2</name><Polygon><outerBoundaryIs><LinearRing><coordinates>19.03,47.49 19.04,47.49</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark></Document></kml>"""),
                "KML: 1 új, 0 frissített terület (összesen 1)."),
            ("Területek (CSV)", Write("t.csv", "Number,CityArea,Category,Name,AssignmentType,Notes,Points,Link1,Link2\n1,Belváros,,Fő utca,Letter,,,,\n5,Óbuda,,,phone,\"délután, hétvégén\",,,\n,Nincs szám,,,,,,,\n"),
                "CSV területek: 1 új, 1 frissített (összesen 2)."),
            ("Terület címei (CSV)", Write("c.csv", "TerritoryNumber,Address,Status,Notes\n1,Fő utca 1.,Done,\n7,Kert utca 2.,ne keresd,kutya\n"),
                "CSV címek: 2 cím hozzáadva (1 hiányzó terület létrehozva)."),
            ("Területkiutalások (CSV)", Write("k.csv", "TerritoryNumber,Person,DateOut,DateReturned\n1,Anna,2026. 09. 01.,2026. 10. 15.\n5,Anna,2026-11-02,\n1,Ismeretlen Béla,2026-01-01,\n"),
                "CSV kiutalások: 2 hozzáadva, 1 kihagyva (ismeretlen hírnök/dátum)."),
        };
        app.Send("go Territories");
        app.Send("tap Import / Export");
        // The imports run in order, so later files see the territories that earlier ones created.
        foreach (var (button, file, message) in files)
        {
            app.Send($"file {file}");
            app.Send($"tap {app.Ref(button)}");            // the first of the two: import
            Assert.Contains(message, app.Screen);
            app.Send("answer OK");
        }
        // Territories 1, 5 and 7 remain.
        Assert.Equal(3, (await repo.GetAllTerritoriesAsync()).Count);

        string Export(string button)
        {
            // The export button is on the last screen line that carries the label.
            app.Send($"tap {app.Screen.Split('\n').Last(l => l.Contains(button)).Trim().Split(' ')[0]}");
            // The saved path is read from the line after "A fájl elmentve:", and the file is
            // deleted once read.
            var path = Regex.Match(app.Screen, @"A fájl elmentve:\n(.*)\n").Groups[1].Value.Trim();
            app.Send("answer OK");
            var text = File.ReadAllText(path);
            File.Delete(path);
            return text;
        }
        Assert.Contains("<coordinates>19.01,47.49,0 19.02,47.49,0 19.02,47.48,0 19.01,47.49,0</coordinates>", Export("Területhatárok (KML)"));
        // The lower-case "phone" comes back as Phone, and the quoted note keeps its comma.
        Assert.Contains("5,Óbuda,,,Phone,\"délután, hétvégén\",,,", Export("Területek (CSV)"));
        // The "ne keresd" status is exported as DoNotCall.
        Assert.Contains("7,Kert utca 2.,DoNotCall,kutya", Export("Terület címei (CSV)"));
        // Every date is exported in the "yyyy. MM. dd." form, whichever form it was imported in,
        // and the skipped row is absent.
        Assert.Equal("TerritoryNumber,Person,DateOut,DateReturned\n1,Anna,2026. 09. 01.,2026. 10. 15.\n5,Anna,2026. 11. 02.,\n",
            Export("Területkiutalások (CSV)").ReplaceLineEndings("\n"));
    }
}
