/*
 * Drives the running app through its import, export and print screens and checks the results
 * against the repository and the files the app writes. Each test starts a fresh CongregationApp,
 * and the helpers send the text commands a user's actions map to (type, tap, answer, file, pick,
 * go). Import sets up a file and an OK answer before tapping a button. Export reads the saved path
 * from the screen. Print follows the launcher's open-file line to the HTML it produced. Data saved
 * through the repository shows up in printed reports without a restart.
 */
using System.Net;
using Congregation.Core.Entities;

namespace Congregation.Tests.App;

public class ImportExportPrintTests
{
    /// <summary>Welcome, then "CSV fájlból" instead of "Új gyülekezet".</summary>
    static CongregationApp OnboardFromCsv()
    {
        // These are the same Welcome steps as CongregationApp.Onboard with a different last tap,
        // so the app lands on Import / Export instead of the shell.
        var app = new CongregationApp();
        app.Send($"type {app.Ref("Entry: \"\" (pl. Zoltán)")} Anna");
        app.Send($"type {app.Ref("(pl. nev@gmail.com)")} anna@example.org");
        app.Send("answer Igen");
        app.Send("tap Kezdjük");
        app.Send("tap CSV fájlból");
        return app;
    }

    /// <summary>Picks FILE (written with TEXT) for the button #N and returns the alert.</summary>
    static string Import(CongregationApp app, string button, string name, string text)
    {
        var path = Path.Combine(app.Dir, name);
        File.WriteAllText(path, text);
        // The file and the OK answer are sent before the tap, so both are already set up when the
        // tap opens the picker and then the result alert; the screen returned by the tap is the
        // one holding the alert.
        app.Send($"file {path}");
        app.Send("answer OK");
        return app.Send($"tap {button}");
    }

    /// <summary>Taps the export button #N, returns the file it wrote and deletes it.</summary>
    static string Export(CongregationApp app, string button)
    {
        app.Send("answer OK");
        var shown = app.Send($"tap {button}");
        // The saved path is the line after "A fájl elmentve:". First throws if that line is never
        // shown, which fails the test. The file is deleted once read.
        var path = shown.Split('\n').SkipWhile(l => !l.Contains("A fájl elmentve:")).Skip(1).First().Trim();
        var text = File.ReadAllText(path);
        File.Delete(path);
        return text;
    }

    [Fact]
    public async Task A8_A44_CsvOnboardingLandsOnImportExportAndEachImportIsStoredAndExported()
    {
        using var app = OnboardFromCsv();
        Assert.Contains("== Import / Export ==", app.Screen);
        var repo = await app.Repository();

        Assert.Contains("Személyek: 2 új", Import(app, "#5", "people.csv",
            "NÉV,TELJES NÉV,NEM,TELEFONSZÁM,KERESZTELKEDŐ FOKA?\nKovács Péter,Kovács Péter János,férfi,+36 30 111 2222,vén\nNagy Éva,,nő,,megkeresztelt hírnök\n"));
        var peter = (await repo.GetAllPeopleAsync()).Single(p => p.DisplayName == "Kovács Péter");
        Assert.Equal(("Kovács Péter János", "+36 30 111 2222", CongregationPrivilege.Elder), (peter.FullName, peter.MobilePhone, peter.Privilege));

        // Contacts only attach to people who already exist. The unknown name is listed in the
        // alert and no person is made for it, so the count stays at 3: the onboarded user plus the
        // two imported.
        var contacts = Import(app, "#9", "contacts.csv", "NÉV,CÍM,TELEFONSZÁM,Email\nNagy Éva,Szeged,,eva@example.org\nIsmeretlen Ödön,Pécs,,\n");
        Assert.Contains("1 név nem található (nem jött létre új személy):\n• Ismeretlen Ödön", contacts);
        var people = await repo.GetAllPeopleAsync();
        Assert.Equal(3, people.Count);
        var eva = people.Single(p => p.DisplayName == "Nagy Éva");
        Assert.Equal(("Szeged", CongregationPrivilege.Publisher), (eva.Address, eva.Privilege));

        Import(app, "#13", "congregations.csv", "Név\nDebrecen-Dél\n");
        // The two rows for the same speaker and congregation merge into one speaker whose talk
        // numbers join as "12,45", so three rows give 2 new speakers. "Nem" in the last column
        // gives privilege None.
        Assert.Contains("Előadók: 2 új", Import(app, "#17", "speakers.csv",
            "Név,Gyülekezet,Program száma,Előadásra jogosult\nSzabó Gábor,Szeged-Észak,12,Vén\nSzabó Gábor,Szeged-Észak,45,Vén\nTóth Ádám,Győr,7,Nem\n"));
        var speakers = await repo.GetAllSpeakersAsync();
        Assert.Equal("12,45", speakers.Single(s => s.Name == "Szabó Gábor").TalkNumbers);
        Assert.Equal(CongregationPrivilege.None, speakers.Single(s => s.Name == "Tóth Ádám").Privilege);
        // The count is 3 because the speakers file names two congregations besides the one
        // imported directly.
        Assert.Equal(3, (await repo.GetAllExternalCongregationsAsync()).Count);

        Import(app, "#24", "talks.csv", "Dátum,Előadó,Vázlat címe,Ének,Elnök\n2026-12-20,Szabó Gábor,Isten királysága,55,Kovács Péter\n");
        var talk = Assert.Single(await repo.GetPublicTalkMeetingsInRangeAsync(new(2026, 12, 20), new(2026, 12, 20)));
        Assert.Equal((speakers.Single(s => s.Name == "Szabó Gábor").Id, peter.Id, 55), (talk.SpeakerId!.Value, talk.ChairmanId!.Value, talk.SongNumber!.Value));

        Import(app, "#27", "lam.csv", "Dátum,PartType,Személy,Feladat\n2026-12-16,Chairman,Kovács Péter,\n2026-12-16,BibleReading,Nagy Éva,3. Bibliaolvasás\n");
        // The rows are dated Wednesday 2026-12-16, and the meeting is found under 2026-12-14, the
        // Monday of that week. "3. Bibliaolvasás" splits into part number 3 and title
        // "Bibliaolvasás".
        var lam = (await repo.FindLifeAndMinistryMeetingAsync(new(2026, 12, 14)))!;
        Assert.Equal(peter.Id, lam.ChairmanId);
        Assert.Equal((3, "Bibliaolvasás"), (Assert.Single(lam.Parts).Number!.Value, lam.Parts[0].Title));

        // Each export is checked by one line: empty columns stay as empty fields, congregations
        // come out sorted and CRLF-separated, and talk numbers are quoted because they contain a
        // comma.
        Assert.Contains("Kovács Péter,Kovács Péter János,,,Male,,+36 30 111 2222,,,Elder", Export(app, "#6"));
        Assert.Contains("Nagy Éva,Szeged,,eva@example.org", Export(app, "#10"));
        Assert.Contains("Debrecen-Dél\r\nGyőr\r\nSzeged-Észak", Export(app, "#14"));
        Assert.Contains("Szabó Gábor,Szeged-Észak,,,,Elder,\"12,45\",", Export(app, "#18"));
    }

    static Person Person(string name, bool shared = false, PersonStatus status = PersonStatus.Active) => new()
    {
        Id = Guid.NewGuid(), DisplayName = name, FullName = name, Gender = Gender.Male, IsSharedPerson = shared, Status = status,
        CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
    };

    /// <summary>Picks the category, taps the report and "Nyomtatás / PDF"; returns the HTML the printer opened.</summary>
    static string Print(CongregationApp app, string category, string report, params string[] options)
    {
        app.Send("go Print");
        app.Send($"pick #3 {category}");
        app.Send($"tap {app.Ref(report)}");
        foreach (var o in options) app.Send($"tap {app.Ref(o)}");
        var shown = app.Send("tap Nyomtatás / PDF");
        Assert.DoesNotContain("Hiba", shown);
        // The print step hands its HTML file to the launcher, and Single requires exactly one
        // "open file" line naming it. HtmlDecode turns entities back into characters, so accented
        // names compare as typed.
        var opened = shown.Split('\n').Single(l => l.StartsWith("[launcher] open file ")).Replace("[launcher] open file ", "").Trim();
        return WebUtility.HtmlDecode(File.ReadAllText(opened));
    }

    [Fact]
    public async Task A46_EveryAvailableReportPrintsTheStoredDataAndItsOptions()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        // A shared person with a global grant and View on the Territories menu, plus an inactive
        // person, give the people and permissions reports something to show.
        var bela = Person("Kiss Béla", shared: true);
        await repo.SavePersonAsync(bela);
        await repo.SavePersonAsync(Person("Tétlen Tamás", status: PersonStatus.Inactive));
        await repo.SaveGlobalPermissionGrantAsync(new GlobalPermissionGrant { PersonId = bela.Id, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        await repo.SaveMenuPermissionAsync(new MenuPermission { PersonId = bela.Id, MenuKey = "Territories", Level = MenuAccessLevel.View, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });

        foreach (var category in Congregation.App.Printing.PrintCatalog.Categories)
            foreach (var report in category.Reports.Where(r => r.Available))
                Assert.Contains("<html", Print(app, category.Title, report.Title), StringComparison.OrdinalIgnoreCase);

        Assert.DoesNotContain("Tétlen Tamás", Print(app, "Személyek", "Személyek listája"));
        Assert.Contains("Tétlen Tamás", Print(app, "Személyek", "Személyek listája", "Tétlenekkel együtt"));

        // Anna is an admin: Edit everywhere; Béla sees Területek only.
        var rows = Print(app, "Gyülekezet", "Felhasználó jogosultságai").Split("<tr>");
        // Splitting on "<tr>" leaves the text before the first row in rows[0], so rows[1] is the
        // header with one column per person.
        Assert.Contains("<th>Anna</th><th>Kiss Béla</th>", rows[1]);
        Assert.Contains("Szerkesztés</td><td class=\"v view\">Megtekintés</td></tr>", rows.Single(r => r.StartsWith("<td class=\"m\">Területek<")));
        Assert.Contains("Szerkesztés</td><td class=\"v none\">Nincs</td>", rows.Single(r => r.StartsWith("<td class=\"m\">Személyek<")));
    }

    [Fact]
    public void A15_ThePrintShortcutOpensPrintWithTheSourcePagesCategory()
    {
        using var app = new CongregationApp(onboard: true);
        app.Send("go Print");
        app.Send("pick #3 Terület");
        app.Send("go CongregationInfo");
        // A page no category lists keeps the category chosen last.
        Assert.Contains("Picker Válassz kategóriát: Gyülekezet | Személyek | Életünk és szolgálatunk | Nyilvános előadások | *Terület*",
            app.Send("tap 🖨 Nyomtatás"));
        // The asterisks mark the selected category. IndexForRoute counts from zero over the same
        // list, so MainPage gives 1, the second category, Személyek.
        Assert.Equal(1, Congregation.App.Printing.PrintCatalog.IndexForRoute("MainPage"));
    }
}
