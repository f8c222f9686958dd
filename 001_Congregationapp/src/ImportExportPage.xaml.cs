/*
 * Backs a page that imports and exports congregation data as CSV files. Each button handler hands
 * a delegate to one of two runners. RunImportAsync picks a file, reads it as UTF-8 text, gets the
 * repository, runs the delegate and shows the report string it returns. RunExportAsync gets the
 * repository, builds the CSV text, writes it to the Downloads folder or a fallback folder and
 * shows the path. Both runners turn any exception into an error alert. Static helpers parse
 * free-text English and Hungarian values with fallbacks, build lowercase name indexes, and map
 * meeting part types to sections and part ids.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Interchange;
using Congregation.Core.LifeAndMinistry;
using Congregation.Core.MeetingWorkbook;
using Congregation.Core.Storage;
using System.Text;
using System.Text.RegularExpressions;

namespace Congregation.App;

public partial class ImportExportPage : ContentPage
{
    /// <summary>
    /// Shared by every handler; the repository itself is requested again for each import or export.
    /// </summary>
    private readonly CongregationRepositoryProvider _repositoryProvider;

    public ImportExportPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
    }

    private async void OnOpenTerritory(object? s, EventArgs e)
    {
        await Navigation.PushAsync(new TerritoryImportExportPage(_repositoryProvider));
    }

    // ------------------------------------------------------------------
    // Egyedi ImportExport formátum (szemelyek.csv / gyulekezetek.csv)
    // ------------------------------------------------------------------

    private async void OnImportPeople(object? s, EventArgs e)
    {
        // The handler is async void, so RunImportAsync's own try/catch is what keeps a failed
        // import from escaping as an unhandled exception.
        await RunImportAsync(ImportPeopleCsvAsync);
    }

    private async void OnExportPeople(object? s, EventArgs e)
    {
        await RunExportAsync("szemelyek.csv", ExportPeopleCsvAsync);
    }

    private async void OnImportContacts(object? s, EventArgs e)
    {
        // This import only updates people who already exist; a row's name must equal a person's
        // DisplayName or FullName, ignoring case, and unmatched names are only reported.
        await RunImportAsync(async (repo, text) =>
        {
            var people = (await repo.GetAllPeopleAsync()).ToList();
            int updated = 0, total = 0;
            var unmatched = new List<string>();
            foreach (var row in CsvUtil.Read(text))
            {
                // Each field is read under several accepted header spellings, so files with
                // Hungarian, unaccented or English headers all import.
                var name = CsvUtil.Get(row, "NÉV", "Név", "Nev", "Name", "DisplayName", "Megjelenített név", "FullName", "Teljes név");
                // Rows with a blank name are skipped and do not count toward the total in the
                // report.
                if (string.IsNullOrWhiteSpace(name)) continue;
                total++;
                var addr = CsvUtil.Get(row, "CÍM", "Cím", "Cim", "Address", "Lakcím", "Lakcim");
                var phone = CsvUtil.Get(row, "TELEFONSZÁM", "Telefonszám", "Telefonszam", "Telefon", "Phone", "Mobil", "Mobile");
                var email = CsvUtil.Get(row, "Email", "E-mail", "Email cím", "E-mail cím", "EmailAddress");
                // This is a linear search per row, and the first matching person wins when names
                // are duplicated.
                var person = people.FirstOrDefault(x =>
                    string.Equals(x.DisplayName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.FullName, name, StringComparison.OrdinalIgnoreCase));
                if (person is null) { unmatched.Add(name); continue; }
                // Blank cells never clear stored data; only non-blank values overwrite, and the
                // imported phone always lands in MobilePhone.
                if (!string.IsNullOrWhiteSpace(addr)) person.Address = addr;
                if (!string.IsNullOrWhiteSpace(phone)) person.MobilePhone = phone;
                if (!string.IsNullOrWhiteSpace(email)) person.Email = email;
                // The timestamp and the save happen for every matched row, even when all its
                // fields were blank.
                person.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SavePersonAsync(person);
                updated++;
            }
            var report = $"Elérhetőségek: {updated} frissített (összesen {total} sor).";
            if (unmatched.Count > 0)
            {
                // At most 30 names are listed; with 45 unmatched, 30 are shown followed by a line
                // saying 15 more.
                report += $"\n\n{unmatched.Count} név nem található (nem jött létre új személy):\n• "
                        + string.Join("\n• ", unmatched.Take(30));
                if (unmatched.Count > 30) report += $"\n… és még {unmatched.Count - 30}.";
            }
            return report;
        });
    }

    private async void OnExportContacts(object? s, EventArgs e)
    {
        await RunExportAsync("elerhetosegek.csv", async repo =>
        {
            var sb = new StringBuilder();
            // These header names are among those the contacts import accepts, so an exported file
            // can be imported back.
            sb.AppendLine("NÉV,CÍM,TELEFONSZÁM,Email");
            foreach (var p in (await repo.GetAllPeopleAsync())
                     .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                // The ternary binds first: a non-blank MobilePhone wins, otherwise PhoneNumber,
                // otherwise an empty string.
                var phone = !string.IsNullOrWhiteSpace(p.MobilePhone) ? p.MobilePhone : p.PhoneNumber ?? "";
                sb.AppendLine(string.Join(',',
                    CsvUtil.Field(p.DisplayName), CsvUtil.Field(p.Address),
                    CsvUtil.Field(phone), CsvUtil.Field(p.Email)));
            }
            return sb.ToString();
        });
    }

    private async void OnImportCongregations(object? s, EventArgs e)
    {
        await RunImportAsync(ImportCongregationsCsvAsync);
    }

    private async void OnExportCongregations(object? s, EventArgs e)
    {
        await RunExportAsync("gyulekezetek.csv", async repo =>
        {
            // Congregations are sorted by name with a culture-aware, case-insensitive comparer
            // before being written.
            var congs = await repo.GetAllExternalCongregationsAsync();
            return PeopleInterchange.WriteCongregationsCsv(
                congs.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                     .Select(c => new CsvCongregation(c.Name)));
        });
    }

    private async void OnImportSpeakers(object? s, EventArgs e)
    {
        await RunImportAsync(ImportSpeakersCsvAsync);
    }

    private async void OnExportSpeakers(object? s, EventArgs e)
    {
        await RunExportAsync("eloadok.csv", async repo =>
        {
            var congs = await repo.GetAllExternalCongregationsAsync();
            // ToDictionary throws on a duplicate Id; RunExportAsync would then show the error
            // instead of writing a file.
            var congName = congs.ToDictionary(c => c.Id, c => c.Name);
            return PeopleInterchange.WriteSpeakersCsv(
                (await repo.GetAllSpeakersAsync())
                .OrderBy(sp => sp.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(sp => new CsvSpeaker(
                    Name: sp.Name,
                    CongregationName: sp.CongregationId is { } cid ? congName.GetValueOrDefault(cid) : null,
                    Phone: sp.Phone,
                    Mobile: sp.Mobile,
                    Email: sp.Email,
                    Privilege: sp.Privilege == CongregationPrivilege.None ? null : sp.Privilege.ToString(),
                    TalkNumbers: sp.TalkNumbers,
                    Notes: null)));
        });
    }

    private async void OnImportPublicTalks(object? s, EventArgs e)
    {
        await RunImportAsync(ImportPublicTalksAsync);
    }

    /// <summary>
    /// The text must match one of these spellings exactly after trimming and lowercasing; "no"
    /// counts as female here, and anything unknown returns the fallback.
    /// </summary>
    private static Gender ParseGender(string text, Gender fallback) => text.Trim().ToLowerInvariant() switch
    {
        "female" or "nő" or "no" or "woman" or "nő." or "f" or "w" => Gender.Female,
        "férfi" or "ferfi" or "man" or "male" or "m" => Gender.Male,
        _ => fallback,
    };

    /// <summary>
    /// The rules run in order and the first matching substring wins, e.g. "kisegítő szolga" reaches
    /// the second rule and gives MinisterialServant.
    /// </summary>
    private static CongregationPrivilege ParsePrivilege(string text, CongregationPrivilege fallback)
    {
        var t = text.Trim().ToLowerInvariant();
        if (t == "e" || t == "elder" || t.Contains("vén") || t.Contains("ven")) return CongregationPrivilege.Elder;
        if (t == "ms" || t.Contains("ministerial") || t.Contains("kisegítő") || t.Contains("kisegito") || t.Contains("szolga")) return CongregationPrivilege.MinisterialServant;
        // Only a negated baptism wording ("meg nem keresztelkedett", "kereszteletlen") is
        // unbaptized; "megkeresztelt hírnök" goes on to the publisher rule.
        if (t == "ubp" || t.Contains("unbaptized") || (t.Contains("keresztel") && (t.Contains("nem ") || t.Contains("etlen")))) return CongregationPrivilege.UnbaptizedPublisher;
        if (t == "pub" || t.Contains("publisher") || t.Contains("hírnök") || t.Contains("hirnok")) return CongregationPrivilege.Publisher;
        // A blank cell yields None instead of the fallback, so an empty column clears the
        // privilege.
        if (t == "no" || t == "none" || t == "") return CongregationPrivilege.None;
        return fallback;
    }

    /// <summary>
    /// Auxiliary is tested before regular, so "regular auxiliary" yields RegularAuxiliary; special
    /// is tested first of all.
    /// </summary>
    private static PioneerStatus ParsePioneer(string text, PioneerStatus fallback)
    {
        var t = text.Trim().ToLowerInvariant();
        if (t.Contains("special") || t.Contains("speciális") || t.Contains("specialis")) return PioneerStatus.Special;
        if (t.Contains("auxiliary") || t.Contains("kisegítő") || t.Contains("kisegito") || t.Contains("alkalmi")) return PioneerStatus.RegularAuxiliary;
        if (t.Contains("regular") || t.Contains("rendszeres") || t.Contains("reguláris") || t.Contains("regularis")) return PioneerStatus.Regular;
        if (t == "no" || t == "none" || t == "") return PioneerStatus.None;
        return fallback;
    }

    /// <summary>
    /// Overseer wordings are tested before assistant wordings; blank or "none" gives None, other
    /// text the fallback.
    /// </summary>
    private static GroupRole ParseGroupRole(string text, GroupRole fallback)
    {
        var t = text.Trim().ToLowerInvariant();
        if (t.Contains("overseer") || t.Contains("felvigyázó") || t.Contains("felvigyazo") || t.Contains("vezető")) return GroupRole.Overseer;
        if (t.Contains("assistant") || t.Contains("segéd") || t.Contains("seged") || t.Contains("helyettes")) return GroupRole.Assistant;
        if (t is "none" or "no" or "") return GroupRole.None;
        return fallback;
    }

    /// <summary>
    /// Trims each comma-separated item and drops empty ones, e.g. " 12, ,5 " becomes "12,5"; if
    /// nothing remains the result is null.
    /// </summary>
    private static string? NormalizeNumbers(string text)
    {
        var parts = text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? null : string.Join(',', parts);
    }

    /// <summary>
    /// Null becomes an empty string, which the index builders treat as no name.
    /// </summary>
    private static string Norm(string? name) => (name ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Keys are normalized names; empty names are skipped and the first item with a given name
    /// keeps it.
    /// </summary>
    private static Dictionary<string, Guid> NameIndex<T>(IEnumerable<T> items, Func<T, string?> name, Func<T, Guid> id)
    {
        var d = new Dictionary<string, Guid>();
        foreach (var item in items)
        {
            var key = Norm(name(item));
            if (key.Length > 0 && !d.ContainsKey(key)) d[key] = id(item);
        }
        return d;
    }

    /// <summary>
    /// DisplayName and FullName share one dictionary, so a name already taken by an earlier person,
    /// under either field, is not reassigned.
    /// </summary>
    private static Dictionary<string, Guid> PersonIndex(IEnumerable<Person> people)
    {
        var d = new Dictionary<string, Guid>();
        foreach (var p in people)
        {
            foreach (var n in new[] { p.DisplayName, p.FullName })
            {
                var key = Norm(n);
                if (key.Length > 0 && !d.ContainsKey(key)) d[key] = p.Id;
            }
        }
        return d;
    }

    /// <summary>
    /// Blank names never match; other names are normalized the same way as the index keys.
    /// </summary>
    private static Guid? LookupPerson(Dictionary<string, Guid> index, string? name)
        => !string.IsNullOrWhiteSpace(name) && index.TryGetValue(Norm(name), out var id) ? id : null;

    /// <summary>Hétfő arra, amelyik héthez a dátum tartozik.</summary>
    private static DateOnly MondayOf(DateOnly d)
        => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    /// <summary>
    /// Matching is case-sensitive after trimming; any other part type is not a meeting role and
    /// yields null.
    /// </summary>
    private static LamSlotKind? LamMeetingRole(string partType) => partType.Trim() switch
    {
        "Chairman" => LamSlotKind.Chairman,
        "OpeningPrayer" => LamSlotKind.OpeningPrayer,
        "ClosingPrayer" => LamSlotKind.ClosingPrayer,
        _ => null,
    };

    // ------------------------------------------------------------------
    // NWS minta-CSV (figyelőterem-részletek)
    // ------------------------------------------------------------------

    /// <summary>
    /// Megmutatja a kiválasztott fájl első két sorát.
    /// </summary>
    private async void OnInspectSample(object? s, EventArgs e)
    {
        // Only the header and first data line are read; either may be null for a short file and
        // then shows as empty text.
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "NWS minta (CSV) – megnézem az oszlopokat" });
            if (file is null) return;
            await using var stream = File.OpenRead(file.FullPath);
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var header = await reader.ReadLineAsync();
            var sample = await reader.ReadLineAsync();
            await DisplayAlert("A fájl oszlopai", $"Fejléc:\n{header}\n\nElső sor:\n{sample}\n\nKüldd el ezeket, és bekötöm az importot ehhez a formátumhoz.", "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async void OnImportLam(object? s, EventArgs e)
    {
        await RunImportAsync(ImportLamAsync);
    }

    /// <summary>
    /// Central import runner: the delegate gets the repository and the whole file text and returns
    /// the message to display.
    /// </summary>
    private async Task RunImportAsync(Func<ICongregationRepository, string, Task<string>> apply)
    {
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Importálandó CSV fájl" });
            if (file is null) return;
            await using var stream = File.OpenRead(file.FullPath);
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            // The whole file is read into memory before parsing; BOM detection lets UTF-16 files
            // with a byte order mark be read too.
            var text = await reader.ReadToEndAsync();

            // The repository is requested only after a file was chosen, so cancelling the picker
            // does no storage work.
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var report = await apply(repo, text);
            await DisplayAlert("Import kész", report, "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    /// <summary>
    /// Central export runner: the delegate only builds the text, and this method decides where it
    /// is written.
    /// </summary>
    private async Task RunExportAsync(string fileName, Func<ICongregationRepository, Task<string>> build)
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var content = await build(repo);
            var dir = DownloadsFolder();
            var path = Path.Combine(dir, fileName);
            // The UTF-8 encoding with a byte order mark writes a BOM, and any existing file with
            // the same name is overwritten.
            await File.WriteAllTextAsync(path, content, new UTF8Encoding(true));
            await DisplayAlert("Exportálva", $"A fájl elmentve:\n{path}", "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    /// <summary>
    /// Falls back from the Downloads folder to the user profile, and from there to the app data
    /// directory when neither exists.
    /// </summary>
    private static string DownloadsFolder()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var downloads = Path.Combine(home, "Downloads");
        if (Directory.Exists(downloads)) return downloads;
        return Directory.Exists(home) ? home : FileSystem.AppDataDirectory;
    }

    /// <summary>
    /// Exact formats are tried in order with the invariant culture, then a general invariant parse;
    /// blank text returns false with a default date.
    /// </summary>
    private static bool TryDate(string text, out DateOnly date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        foreach (var f in DateFormats)
            if (DateOnly.TryParseExact(t, f, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date)) return true;
        return DateOnly.TryParse(t, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
    }

    /// <summary>
    /// A trailing "Assistant" is stripped to find the base part and marks it as help-capable, e.g.
    /// "Apply2Assistant" gives (Ministry, 21, true, "Apply2"). "CBSReader" maps to kind "CBS" with
    /// part 34. The suffix test ignores case but the switch does not, so "apply2assistant" yields
    /// null.
    /// </summary>
    private static (MeetingSection section, int partId, bool helpCapable, string kind)? LamPartInfo(string partTypeRaw)
    {
        var t = partTypeRaw.Trim();
        var helpCapable = t.Equals("CBSReader", StringComparison.OrdinalIgnoreCase) || t.EndsWith("Assistant", StringComparison.OrdinalIgnoreCase);
        var kind = t.Equals("CBSReader", StringComparison.OrdinalIgnoreCase) ? "CBS" : t.EndsWith("Assistant", StringComparison.OrdinalIgnoreCase) ? t[..^"Assistant".Length] : t;
        return kind switch
        {
            "TreasuresTalk" => (MeetingSection.Treasures, 10, helpCapable, kind),
            "SpiritualGems" => (MeetingSection.Treasures, 11, helpCapable, kind),
            "BibleReading" => (MeetingSection.Treasures, 12, helpCapable, kind),
            "Apply1" => (MeetingSection.Ministry, 20, helpCapable, kind),
            "Apply2" => (MeetingSection.Ministry, 21, helpCapable, kind),
            "Apply3" => (MeetingSection.Ministry, 22, helpCapable, kind),
            "Apply4" => (MeetingSection.Ministry, 23, helpCapable, kind),
            "Living1" => (MeetingSection.ChristianLiving, 30, helpCapable, kind),
            "Living2" => (MeetingSection.ChristianLiving, 31, helpCapable, kind),
            "Living3" => (MeetingSection.ChristianLiving, 32, helpCapable, kind),
            "CBS" => (MeetingSection.ChristianLiving, 34, helpCapable, kind),
            _ => null,
        };
    }

    /// <summary>
    /// Returns the digits at the start, e.g. "12. Title" gives 12; if there are no digits, or too
    /// many to fit an int, it returns null.
    /// </summary>
    private static int? LeadingNumber(string s)
    {
        var m = Regex.Match(s.Trim(), @"^(\d+)");
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
    }

    /// <summary>
    /// Removes a number only when a period follows it: "12. Title" becomes "Title", while "12
    /// Title" is left unchanged.
    /// </summary>
    private static string StripLeadingNumber(string s) => Regex.Replace(s.Trim(), @"^\d+\.\s*", "");

    /// <summary>Gyülekezeti szerepek a kiváltság és a pionír státusz alapján.</summary>
    private static void ApplyDerivedRoles(Person p)
    {
        // The list replaces any existing roles, and Publisher is added only when nothing else
        // applies; an Elder who is a regular pioneer gets Elder and RegularPioneer, while
        // auxiliary pioneering adds no role.
        var roles = new List<CongregationRole>();
        if (p.Privilege is CongregationPrivilege.Elder) roles.Add(CongregationRole.Elder);
        if (p.Privilege is CongregationPrivilege.MinisterialServant) roles.Add(CongregationRole.MinisterialServant);
        if (p.PioneerStatus is PioneerStatus.Regular or PioneerStatus.Special) roles.Add(CongregationRole.RegularPioneer);
        if (roles.Count == 0) roles.Add(CongregationRole.Publisher);
        p.CongregationRoles = roles;
    }
}
