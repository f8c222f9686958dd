/*
 * Imports territory data from a user-picked KML or CSV file into the congregation repository, and
 * exports the same data back out as files. Each import handler passes a lambda to RunImportAsync,
 * which picks and reads the file, gets the repository, runs the lambda and shows its summary or
 * the exception message. Each export handler passes a builder to RunExportAsync, which writes the
 * returned text with a UTF-8 byte order mark into a downloads folder. Territories are matched by
 * Number, compared case-insensitively under the current culture. The address and assignment
 * imports create territories that are missing through EnsureTerritoryAsync.
 */
using System.Globalization;
using System.Text;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Territories;

namespace Congregation.App;

public partial class TerritoryImportExportPage : ContentPage
{
    /// <summary>
    /// The repository is requested again through this provider on every import and export instead
    /// of being kept in a field.
    /// </summary>
    private readonly CongregationRepositoryProvider _repositoryProvider;

    public TerritoryImportExportPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
    }

    private async void OnBack(object? s, EventArgs e) => await Navigation.PopAsync();

    // ===================================================== Import

    private async void OnImportKml(object? s, EventArgs e) =>
        await RunImportAsync(async (repo, text) =>
        {
            // New territories are appended to this in-memory list, so a later KML entry with the
            // same number updates the territory just created instead of adding a second one.
            IReadOnlyList<KmlTerritory> parsed = TerritoryInterchange.ParseKml(text);
            IReadOnlyList<Territory> exStored = await repo.GetAllTerritoriesAsync();
            var existing = exStored.ToList();
            var created = 0;
            var updated = 0;
            foreach (KmlTerritory k in parsed)
            {
                // If the repository already holds several territories with this number, only the
                // first one is matched and updated.
                Territory? ex = existing.FirstOrDefault(x => string.Equals(x.Number, k.Number, StringComparison.CurrentCultureIgnoreCase));
                if (ex is null)
                {
                    // A blank number is stored as "?", but the next blank entry still compares its
                    // own blank number against "?" and misses it. So two unnamed placemarks create
                    // two separate territories, both numbered "?".
                    ex = new Territory { Id = Guid.NewGuid(), Number = string.IsNullOrWhiteSpace(k.Number) ? "?" : k.Number, PointsText = k.PointsText, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty };
                    existing.Add(ex);
                    created++;
                }
                else
                {
                    // An existing territory only gets its outline and timestamp replaced; its
                    // other fields are left as they are.
                    ex.PointsText = k.PointsText;
                    ex.UpdatedAt = DateTimeOffset.UtcNow;
                    updated++;
                }
                // Each territory is saved inside the loop, so if a later entry throws, the earlier
                // ones stay saved and RunImportAsync shows the error.
                await repo.SaveTerritoryAsync(ex);
            }
            return $"KML: {created} új, {updated} frissített terület (összesen {parsed.Count}).";
        });

    private async void OnImportTerritoriesCsv(object? s, EventArgs e) =>
        await RunImportAsync(async (repo, text) =>
        {
            IReadOnlyList<CsvTerritory> rows = TerritoryInterchange.ParseTerritoriesCsv(text);
            IReadOnlyList<Territory> exStored = await repo.GetAllTerritoriesAsync();
            var existing = exStored.ToList();
            var created = 0;
            var updated = 0;
            foreach (CsvTerritory r in rows)
            {
                Territory? t = existing.FirstOrDefault(x => string.Equals(x.Number, r.Number, StringComparison.CurrentCultureIgnoreCase));
                var isNew = t is null;
                // A new territory starts with only an id, a number and timestamps; the column
                // values below fill in the rest.
                t ??= new Territory { Id = Guid.NewGuid(), Number = r.Number, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty };
                // Only a null column keeps the stored value; any non-null string, even an empty
                // one, overwrites it.
                t.CityArea = r.CityArea ?? t.CityArea;
                t.Category = r.Category ?? t.Category;
                t.Name = r.Name ?? t.Name;
                // The current type is the fallback, so an empty or unknown type text leaves the
                // territory's type unchanged.
                t.AssignmentType = ParseAssignmentType(r.AssignmentType, t.AssignmentType);
                t.Notes = r.Notes ?? t.Notes;
                t.Link1 = r.Link1 ?? t.Link1;
                t.Link2 = r.Link2 ?? t.Link2;
                // Unlike the other columns, the outline is replaced only when the text is not
                // blank.
                if (!string.IsNullOrWhiteSpace(r.PointsText))
                {
                    t.PointsText = r.PointsText;
                }
                t.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SaveTerritoryAsync(t);
                // The territory is added to the list only after it is saved, so a repeated number
                // later in the file counts as an update.
                if (isNew) { existing.Add(t); created++; } else { updated++; }
            }
            return $"CSV területek: {created} új, {updated} frissített (összesen {rows.Count}).";
        });

    private async void OnImportAddressesCsv(object? s, EventArgs e) =>
        await RunImportAsync(async (repo, text) =>
        {
            IReadOnlyList<CsvAddress> rows = TerritoryInterchange.ParseAddressesCsv(text);
            IReadOnlyList<Territory> exStored = await repo.GetAllTerritoriesAsync();
            // GroupBy keeps the first territory for each number, because ToDictionary alone would
            // throw on duplicate numbers already in the repository.
            var byNumber = exStored.GroupBy(t => t.Number, StringComparer.CurrentCultureIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.CurrentCultureIgnoreCase);
            var added = 0;
            var createdTerritories = 0;
            foreach (CsvAddress r in rows)
            {
                Territory t = await EnsureTerritoryAsync(repo, byNumber, r.TerritoryNumber, () => createdTerritories++);
                // Every row always saves a new address with a fresh id, so importing the same file
                // twice stores each address twice.
                await repo.SaveTerritoryAddressAsync(new TerritoryAddress
                {
                    Id = Guid.NewGuid(),
                    TerritoryId = t.Id,
                    Address = r.Address,
                    Status = ParseAddressStatus(r.Status),
                    Notes = r.Notes,
                    UpdatedAt = DateTimeOffset.UtcNow,
                    UpdatedBy = Guid.Empty,
                });
                added++;
            }
            return $"CSV címek: {added} cím hozzáadva{(createdTerritories > 0 ? $" ({createdTerritories} hiányzó terület létrehozva)" : "")}.";
        });

    private async void OnImportAssignmentsCsv(object? s, EventArgs e) =>
        await RunImportAsync(async (repo, text) =>
        {
            IReadOnlyList<CsvAssignment> rows = TerritoryInterchange.ParseAssignmentsCsv(text);
            IReadOnlyList<Territory> exStored = await repo.GetAllTerritoriesAsync();
            var byNumber = exStored.GroupBy(t => t.Number, StringComparer.CurrentCultureIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.CurrentCultureIgnoreCase);
            IReadOnlyList<Person> storedPeople = await repo.GetAllPeopleAsync();
            var people = storedPeople.ToList();
            var added = 0;
            var noPerson = 0;
            var createdTerritories = 0;
            foreach (CsvAssignment r in rows)
            {
                // A person matches when either the display name or the full name equals the CSV
                // name; the first match wins.
                Person? p = people.FirstOrDefault(x =>
                    string.Equals(x.DisplayName, r.PersonName, StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(x.FullName, r.PersonName, StringComparison.CurrentCultureIgnoreCase));
                // Unknown people and dates that cannot be read are counted together. Because this
                // check runs before EnsureTerritoryAsync, a skipped row never creates a territory.
                if (p is null || !TryDate(r.DateOut, out DateOnly dateOut)) { noPerson++; continue; }
                Territory t = await EnsureTerritoryAsync(repo, byNumber, r.TerritoryNumber, () => createdTerritories++);
                await repo.SaveTerritoryAssignmentAsync(new TerritoryAssignment
                {
                    Id = Guid.NewGuid(),
                    TerritoryId = t.Id,
                    PersonId = p.Id,
                    DateOut = dateOut,
                    DateReturned = TryDate(r.DateReturned, out DateOnly ret) ? ret : null,
                    UpdatedAt = DateTimeOffset.UtcNow,
                    UpdatedBy = Guid.Empty,
                });
                added++;
            }
            return $"CSV kiutalások: {added} hozzáadva{(noPerson > 0 ? $", {noPerson} kihagyva (ismeretlen hírnök/dátum)" : "")}{(createdTerritories > 0 ? $" ({createdTerritories} hiányzó terület létrehozva)" : "")}.";
        });

    /// <summary>
    /// The number is looked up with the comparer the caller gave the dictionary, so "12a" finds
    /// "12A". A new territory is saved, then cached so later rows reuse it, and only then is
    /// onCreated called to bump the caller's counter.
    /// </summary>
    private static async Task<Territory> EnsureTerritoryAsync(Congregation.Core.Storage.ICongregationRepository repo, Dictionary<string, Territory> byNumber, string number, Action onCreated)
    {
        if (byNumber.TryGetValue(number, out Territory? t)) return t;
        t = new Territory { Id = Guid.NewGuid(), Number = number, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty };
        await repo.SaveTerritoryAsync(t); byNumber[number] = t; onCreated();
        return t;
    }

    private async Task RunImportAsync(Func<Congregation.Core.Storage.ICongregationRepository, string, Task<string>> apply)
    {
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Importálandó fájl" });
            // A null result means the user cancelled, which ends the import with no alert.
            if (file is null) return;
            await using Stream stream = File.OpenRead(file.FullPath);
            // A byte order mark in the file overrides the UTF-8 default.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            string text = await reader.ReadToEndAsync();
            // The repository is fetched only after the file has been read, so a cancelled pick
            // never touches storage.
            Congregation.Core.Storage.ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync();
            string message = await apply(repo, text);
            await DisplayAlert("Import kész", message, "OK");
        }
        catch (Exception ex)
        {
            // Parse and storage errors both end here, and anything saved before the error stays
            // saved.
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    // ===================================================== Export

    private async void OnExportKml(object? s, EventArgs e) =>
        await RunExportAsync("teruletek.kml", async repo =>
        {
            IReadOnlyList<Territory> exTerritories = await repo.GetAllTerritoriesAsync();
            // Territories without an outline are left out of the KML.
            var list = exTerritories.Where(t => !string.IsNullOrWhiteSpace(t.PointsText))
                .Select(t => new KmlTerritory(t.Number, t.PointsText!)).ToList();
            return TerritoryInterchange.WriteKml(list);
        });

    private async void OnExportTerritoriesCsv(object? s, EventArgs e) =>
        await RunExportAsync("teruletek.csv", async repo =>
        {
            IReadOnlyList<Territory> territories = await repo.GetAllTerritoriesAsync();
            // Numbers are sorted as text, so "12" comes before "2". AssignmentType is written as
            // its enum name, such as "InPerson", which ParseAssignmentType lowercases to
            // "inperson" and reads back.
            var list = territories.OrderBy(t => t.Number, StringComparer.CurrentCultureIgnoreCase)
                .Select(t => new CsvTerritory(t.Number, t.CityArea, t.Category, t.Name, t.AssignmentType.ToString(), t.Notes, t.PointsText, t.Link1, t.Link2)).ToList();
            return TerritoryInterchange.WriteTerritoriesCsv(list);
        });

    private async void OnExportAddressesCsv(object? s, EventArgs e) =>
        await RunExportAsync("terulet_cimek.csv", async repo =>
        {
            IReadOnlyList<Territory> territories = await repo.GetAllTerritoriesAsync();
            // Building this dictionary throws if two territories share an id; addresses whose
            // territory is not present are dropped below.
            var number = territories.ToDictionary(t => t.Id, t => t.Number);
            IReadOnlyList<TerritoryAddress> exStored = await repo.GetAllTerritoryAddressesAsync();
            var list = exStored.Where(a => number.ContainsKey(a.TerritoryId))
                .Select(a => new CsvAddress(number[a.TerritoryId], a.Address, a.Status.ToString(), a.Notes)).ToList();
            return TerritoryInterchange.WriteAddressesCsv(list);
        });

    private async void OnExportAssignmentsCsv(object? s, EventArgs e) =>
        await RunExportAsync("terulet_kiutalasok.csv", async repo =>
        {
            IReadOnlyList<Territory> territories = await repo.GetAllTerritoriesAsync();
            var number = territories.ToDictionary(t => t.Id, t => t.Number);
            IReadOnlyList<Person> people = await repo.GetAllPeopleAsync();
            // An assignment whose person is not found is written with an empty name.
            var personName = people.ToDictionary(p => p.Id, p => p.DisplayName);
            IReadOnlyList<TerritoryAssignment> exStored = await repo.GetAllTerritoryAssignmentsAsync();
            // Dates are written as "yyyy. MM. dd.", the first entry in DateFormats, so TryDate
            // reads them back when the file is imported again.
            var list = exStored.Where(a => number.ContainsKey(a.TerritoryId)).OrderBy(a => a.DateOut)
                .Select(a => new CsvAssignment(number[a.TerritoryId], personName.GetValueOrDefault(a.PersonId, ""),
                    a.DateOut.ToString("yyyy. MM. dd.", CultureInfo.InvariantCulture),
                    a.DateReturned?.ToString("yyyy. MM. dd.", CultureInfo.InvariantCulture))).ToList();
            return TerritoryInterchange.WriteAssignmentsCsv(list);
        });

    private async Task RunExportAsync(string fileName, Func<Congregation.Core.Storage.ICongregationRepository, Task<string>> build)
    {
        try
        {
            Congregation.Core.Storage.ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync();
            // The content is fully built before any file is opened, so an error while building
            // leaves no partial file behind.
            string content = await build(repo);
            string dir = DownloadsFolder();
            string path = Path.Combine(dir, fileName);
            // WriteAllTextAsync replaces any existing file with the same name.
            await File.WriteAllTextAsync(path, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            await DisplayAlert("Exportálva", $"A fájl elmentve:\n{path}", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    private static string DownloadsFolder()
    {
        // This tries the Downloads folder under the user profile first, then the profile itself,
        // and then the app data directory.
        string root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string downloads = Path.Combine(root, "Downloads");
        if (Directory.Exists(downloads)) return downloads;
        return Directory.Exists(root) ? root : FileSystem.AppDataDirectory;
    }

    // ===================================================== parse segédek

    private static TerritoryAssignmentType ParseAssignmentType(string? text, TerritoryAssignmentType fallback) =>
        (text ?? "").Trim().ToLowerInvariant() switch
        {
            "letter" or "levél" or "level" => TerritoryAssignmentType.Letter,
            "phone" or "telefon" => TerritoryAssignmentType.Phone,
            "inperson" or "személyesen" or "szemelyesen" => TerritoryAssignmentType.InPerson,
            "" => fallback,
            _ => fallback,
        };

    /// <summary>
    /// Any unrecognised or empty status becomes Available, including the names of other enum members
    /// not listed here.
    /// </summary>
    private static TerritoryAddressStatus ParseAddressStatus(string? text) =>
        (text ?? "").Trim().ToLowerInvariant() switch
        {
            "done" or "kész" or "kesz" => TerritoryAddressStatus.Done,
            "donotcall" or "ne keresd" or "do not call" => TerritoryAddressStatus.DoNotCall,
            _ => TerritoryAddressStatus.Available,
        };

    /// <summary>
    /// Order matters because formats are tried in turn. "03/04/2024" matches "MM/dd/yyyy" first and
    /// becomes March 4. "13/04/2024" fails that format and becomes April 13 under "dd/MM/yyyy".
    /// </summary>
    private static readonly string[] DateFormats = { "yyyy. MM. dd.", "yyyy. MM. dd", "yyyy-MM-dd", "yyyy.MM.dd", "MM/dd/yyyy", "dd/MM/yyyy", "yyyy/MM/dd" };

    private static bool TryDate(string? text, out DateOnly date)
    {
        date = default;
        // A null or blank text returns false and leaves date at its default.
        if (string.IsNullOrWhiteSpace(text)) return false;
        string t = text.Trim();
        foreach (string f in DateFormats)
        {
            if (DateOnly.TryParseExact(t, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d)) { date = d; return true; }
        }
        // When no exact format matches, a general invariant-culture parse gets the last chance to
        // set date.
        return DateOnly.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }
}
