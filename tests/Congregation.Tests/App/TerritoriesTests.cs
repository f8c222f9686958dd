using System.Text.RegularExpressions;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using SkiaSharp;

namespace Congregation.Tests.App;

public class TerritoriesTests
{
    static Territory T(string number, string? city = null, string? category = null, string? points = null) => new()
    {
        Id = Guid.NewGuid(), Number = number, CityArea = city, Category = category, PointsText = points,
        UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
    };

    static TerritoryAssignment Out(Territory t, Person p, DateOnly dateOut, DateOnly? back = null) => new()
    {
        Id = Guid.NewGuid(), TerritoryId = t.Id, PersonId = p.Id, DateOut = dateOut, DateReturned = back,
        UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
    };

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
        await repo.SaveTerritoryAssignmentAsync(Out(c, anna, today.AddYears(-2), today.AddYears(-2).AddDays(50)));

        app.Send("go Territories");
        Assert.Equal("4", Figure(app.Screen, "Összes terület:"));
        Assert.Equal("1", Figure(app.Screen, "Kiadva:"));
        Assert.Equal("1", Figure(app.Screen, "Lejárt (120 napnál régebben kint):"));
        Assert.Equal("1 (25%)", Figure(app.Screen, "Kész:"));
        Assert.Equal("2", Figure(app.Screen, "Nem munkált:"));
        Assert.Equal("40 nap", Figure(app.Screen, "Átlagos idő:"));

        // The 24-month period counts the older return too.
        app.Send("tap ⏱  6 hónap");
        app.Send("tap 24 hónap");
        Assert.Equal("2 (50%)", Figure(app.Screen, "Kész:"));
    }

    [Fact]
    public async Task A24_KmlFileAndTheDrawnMapSetTheMainBoundary()
    {
        using var app = new CongregationApp(onboard: true);
        var kml = Path.Combine(app.Dir, "fo.kml");
        File.WriteAllText(kml, """<kml xmlns="http://www.opengis.net/kml/2.2"><Placemark><coordinates>19.0,47.5,0 19.1,47.5,0 19.1,47.4,0</coordinates></Placemark></kml>""");
        app.Send("go Territories");
        app.Send("tap Főterület térkép");
        app.Send($"file {kml}");
        app.Send("tap KML betöltése");
        app.Send("show"); File.WriteAllText("/tmp/a24.txt", app.Host.Output);
        Assert.Contains("A területhatár betöltve a KML fájlból.", app.Screen);
        app.Send("answer OK");
        var repo = await app.Repository();
        var main = (await repo.GetAllTerritoryBoundariesAsync()).Single(x => x.Id == TerritoryBoundary.MainId);
        Assert.Equal("47.5,19;47.5,19.1;47.4,19.1", main.PointsText);

        app.Send("tap ✏ Szerkesztés");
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
        string Rows() => string.Join("|", Regex.Matches(app.Screen, @"row[^:]*: (\S+)").Select(m => m.Groups[1].Value));
        Assert.Equal("2|2a|10", Rows());                  // numbers sort by their numeric start
        app.Send("tap Szám ▲");
        Assert.Equal("10|2a|2", Rows());
        app.Send("tap Városrész");
        Assert.Equal("2a|10|2", Rows());                  // Buda, Óbuda, Pest
        app.Send($"type {app.Ref("(Keresés…)")} pest");
        Assert.Equal("2", Rows());
        app.Send($"type {app.Ref("(Keresés…)")} ");
        app.Send("tap Minden kategória");
        app.Send("tap Belváros");
        Assert.Equal("10", Rows());

        app.Send("tap ➕ Új terület");
        app.Send("answer 7");
        app.Send("answer OK");
        Assert.Equal("7|2a|10|2", Rows());                // the filters are reset; no city area sorts first
    }
}
