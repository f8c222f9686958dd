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
        // Imports people from the custom CSV format. A row is matched to an existing person when
        // its display name or its full name equals theirs, ignoring case; otherwise a new person
        // is created. The people list is read once before the loop, so two rows that name the same
        // new person create two records.
        await RunImportAsync(async (repo, text) =>
        {
            var people = (await repo.GetAllPeopleAsync()).ToList();

            var rows = CsvUtil.Read(text);
            int created = 0, updated = 0, unmatchedRoles = 0;

            foreach (var row in rows)
            {
                var fullName = CsvUtil.Get(row, "TELJES NÉV", "Teljes név", "FullName");
                var displayName = CsvUtil.Get(row, "NÉV", "Név", "Nev", "DisplayName") ?? fullName;
                // A row with neither a display name nor a full name is skipped. It is counted
                // neither as created nor as updated.
                if (string.IsNullOrWhiteSpace(displayName)) continue;

                var existing = people.FirstOrDefault(p =>
                    string.Equals(p.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)
                    || (fullName != null && string.Equals(p.FullName, fullName, StringComparison.OrdinalIgnoreCase)));
                var person = existing ?? new Person();
                bool isNew = existing is null;

                // The full-name column goes into FirstName and the display name into LastName.
                // When the full name is missing, both fields take the display name.
                if (fullName != null) person.FirstName = fullName; else person.FirstName = displayName;
                person.LastName = displayName;

                // The header list includes "Nem " with a trailing space, so a header typed with
                // that space still matches.
                var gender = CsvUtil.Get(row, "NEM", "Nem", "Nem ", "Gender");
                if (!string.IsNullOrWhiteSpace(gender)) person.Gender = ParseGender(gender, person.Gender);

                // The ?? keeps the stored value when the column is absent or unreadable. The phone
                // field is set whenever the lookup returns a non-null value.
                person.Email = CsvUtil.Get(row, "Email", "E-mail", "Email cím") ?? person.Email;
                person.Address = CsvUtil.Get(row, "CÍM", "Cím", "Cim", "Address") ?? person.Address;
                var phone = CsvUtil.Get(row, "TELEFONSZÁM", "Telefonszám", "Telefonszam", "Telefon", "Phone");
                if (phone != null) person.MobilePhone = phone;
                person.Motto = CsvUtil.Get(row, "MOTTÓ", "Mottó") ?? person.Motto;

                var priv = CsvUtil.Get(row, "KERESZTELKEDŐ FOKA?", "Keresztelkedő foka", "KERESZTELKEDŐ FOKA");
                if (!string.IsNullOrWhiteSpace(priv)) person.Privilege = ParsePrivilege(priv, person.Privilege);

                // csak a ministry oszlopok, ahol szerepel a név, viszik a szerepet
                foreach (var col in rows[0].Keys)
                {
                    // The loop stops once both group roles are present. Any role columns after
                    // that point are neither added nor counted as unmatched.
                    if (person.MinistryRoles.Contains(MinistryRole.GroupOverseer) && person.MinistryRoles.Contains(MinistryRole.GroupAssistant))
                        break;
                    // Every header of the first row is tried as a ministry-role column, including
                    // the name and contact columns. Only headers that MinistryRoleCatalog resolves
                    // to a role can add one.
                    if (CsvUtil.Get(row, col) is not { Length: > 0 } value) continue;
                    var role = MinistryRoleCatalog.Resolve(col);
                    if (role is null || person.MinistryRoles.Contains(role.Value)) continue;
                    // A role is given only when the cell contains the person's display name, for
                    // example "Kovács, Nagy" contains "Nagy". A known role column with some other
                    // name in it is counted in unmatchedRoles.
                    if (value.Contains(displayName, StringComparison.OrdinalIgnoreCase))
                        person.MinistryRoles.Add(role.Value);
                    else
                        unmatchedRoles++;
                }

                // This runs after Privilege has been parsed, so the derived congregation roles
                // reflect the value from this row.
                ApplyDerivedRoles(person);
                person.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SavePersonAsync(person);
                if (isNew) created++; else updated++;
            }

            return $"Kész: +{created} új, {updated} frissített személy."
                 + (unmatchedRoles > 0 ? $"\nFigyelem: {unmatchedRoles} ministry-oszlop kimarad (nem volt hozzá név vagy nem ismert oszlop)." : "");
        });
    }

    private async void OnExportPeople(object? s, EventArgs e)
    {
        await RunExportAsync("szemelyek.csv", async repo =>
        {
            var people = await repo.GetAllPeopleAsync();
            return PeopleInterchange.WritePeopleCsv(
                people.OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                      .Select(p => new CsvPerson(
                          DisplayName: p.DisplayName,
                          FullName: p.FullName,
                          Gender: p.Gender.ToString(),
                          Phone: p.PhoneNumber,
                          Mobile: p.MobilePhone,
                          Email: p.Email,
                          Address: p.Address,
                          Motto: p.Motto,
                          Privilege: p.Privilege == CongregationPrivilege.None ? null : p.Privilege.ToString())));
        });
    }

    private async void OnImportContacts(object? s, EventArgs e)
    {
        // Updates contact details on existing people only. A name with no match is listed in the
        // report and no person is created for it.
        await RunImportAsync(async (repo, text) =>
        {
            var people = (await repo.GetAllPeopleAsync()).ToList();
            int updated = 0, total = 0;
            var unmatched = new List<string>();
            foreach (var row in CsvUtil.Read(text))
            {
                var name = CsvUtil.Get(row, "NÉV", "Név", "Nev", "Name", "DisplayName", "Megjelenített név", "FullName", "Teljes név");
                if (string.IsNullOrWhiteSpace(name)) continue;
                // total counts every row that has a name, both matched and unmatched, so the
                // report can show updated out of total.
                total++;
                var addr = CsvUtil.Get(row, "CÍM", "Cím", "Cim", "Address", "Lakcím", "Lakcim");
                var phone = CsvUtil.Get(row, "TELEFONSZÁM", "Telefonszám", "Telefonszam", "Telefon", "Phone", "Mobil", "Mobile");
                var email = CsvUtil.Get(row, "Email", "E-mail", "Email cím", "E-mail cím", "EmailAddress");
                var person = people.FirstOrDefault(x =>
                    string.Equals(x.DisplayName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.FullName, name, StringComparison.OrdinalIgnoreCase));
                if (person is null) { unmatched.Add(name); continue; }
                // Blank cells never clear a stored value. Only non-blank values overwrite.
                if (!string.IsNullOrWhiteSpace(addr)) person.Address = addr;
                if (!string.IsNullOrWhiteSpace(phone)) person.MobilePhone = phone;
                if (!string.IsNullOrWhiteSpace(email)) person.Email = email;
                person.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SavePersonAsync(person);
                updated++;
            }
            var report = $"Elérhetőségek: {updated} frissített (összesen {total} sor).";
            if (unmatched.Count > 0)
            {
                report += $"\n\n{unmatched.Count} név nem található (nem jött létre új személy):\n• "
                        + string.Join("\n• ", unmatched.Take(30));
                // The report lists at most 30 unmatched names. For example, with 45 unmatched it
                // lists 30 and adds "és még 15".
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
            sb.AppendLine("NÉV,CÍM,TELEFONSZÁM,Email");
            // People with UnknownStatus are left out of the contacts export.
            foreach (var p in (await repo.GetAllPeopleAsync())
                     .Where(p => p.Status != PersonStatus.UnknownStatus)
                     .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                // The mobile number is preferred. The landline is used only when the mobile is
                // blank, and an empty string is used when both are missing.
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
        await RunImportAsync(async (repo, text) =>
        {
            var rows = CsvUtil.Read(text);
            int created = 0, updated = 0;
            foreach (var row in rows)
            {
                var name = CsvUtil.Get(row, "Név", "gyülekezet neve");
                if (string.IsNullOrWhiteSpace(name)) continue;
                // The congregation list is loaded again for every row. This way a congregation
                // saved by an earlier row is found, and a repeated name updates it instead of
                // creating a duplicate.
                var existing = (await repo.GetAllExternalCongregationsAsync())
                    .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                var cong = existing ?? new ExternalCongregation();
                cong.Name = name;
                await repo.SaveExternalCongregationAsync(cong);
                if (existing is null) created++; else updated++;
            }
            return $"Kész: +{created} új, {updated} már meglévő gyülekezet.";
        });
    }

    private async void OnExportCongregations(object? s, EventArgs e)
    {
        await RunExportAsync("gyulekezetek.csv", async repo =>
        {
            var congs = await repo.GetAllExternalCongregationsAsync();
            return PeopleInterchange.WriteCongregationsCsv(
                congs.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                     .Select(c => new CsvCongregation(c.Name)));
        });
    }

    private async void OnImportSpeakers(object? s, EventArgs e)
    {
        // Imports speakers and adds the row's talk number to the speaker's comma-separated
        // TalkNumbers. A speaker repeated on several rows collects one number per row.
        await RunImportAsync(async (repo, text) =>
        {
            var congs = await repo.GetAllExternalCongregationsAsync();
            // Keys are trimmed and lower-cased. ToDictionary throws if two congregations normalise
            // to the same key, which aborts the whole import.
            var congIndex = congs.ToDictionary(c => normName(c.Name), c => c.Id);
            static string normName(string? n) => (n ?? "").Trim().ToLowerInvariant();

            var existing = (await repo.GetAllSpeakersAsync()).ToDictionary(s => s.Name, s => s, StringComparer.OrdinalIgnoreCase);
            var rows = CsvUtil.Read(text);

            int updated = 0;
            foreach (var row in rows)
            {
                var name = CsvUtil.Get(row, "Név", "Nev", "Name");
                var talk = CsvUtil.Get(row, "Program száma", "ProgramSzama", "Talk", "Beszéd")?.Trim();
                if (string.IsNullOrWhiteSpace(name)) continue;
                var congName = CsvUtil.Get(row, "Gyülekezet", "Congregation");
                // An unknown or missing congregation name sets CongregationId to null, clearing
                // any earlier link.
                var congId = congName != null && congIndex.TryGetValue(normName(congName), out var cid) ? cid : (Guid?)null;

                if (!existing.TryGetValue(name, out var sp))
                {
                    sp = new Speaker { Name = name };
                    // The new speaker is stored in the dictionary, so later rows with the same
                    // name update this same object.
                    existing[name] = sp;
                }
                sp.CongregationId = congId;
                // Phone, mobile and email are always overwritten, so an absent column sets them to
                // null.
                sp.Phone = CsvUtil.Get(row, "Telefonszám", "Phone");
                sp.Mobile = CsvUtil.Get(row, "Mobilszám", "Mobile");
                sp.Email = CsvUtil.Get(row, "E-mail", "Email");
                var approved = CsvUtil.Get(row, "Előadásra jogosult", "Approved");
                if (!string.IsNullOrWhiteSpace(approved))
                    sp.Privilege = ParsePrivilege(approved.Replace("Nem", "", StringComparison.OrdinalIgnoreCase).Trim() is "" ? "no" : approved, sp.Privilege);
                if (talk != null)
                {
                    var list = (sp.TalkNumbers ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                    // The number is added only if it is not already listed, which keeps the list
                    // free of duplicates across rows.
                    if (!list.Contains(talk)) list.Add(talk);
                    sp.TalkNumbers = string.Join(',', list);
                }
                await repo.SaveSpeakerAsync(sp);
                updated++;
            }

            return $"Kész: {updated} előadó importálva/frissítve. Az import A beszédek listáját nem hozza létre — a sablonfájl tartalmaz 199 beszédet.";
        });
    }

    private async void OnExportSpeakers(object? s, EventArgs e)
    {
        await RunExportAsync("eloadok.csv", async repo =>
        {
            var congs = await repo.GetAllExternalCongregationsAsync();
            var congName = congs.ToDictionary(c => c.Id, c => c.Name);
            return PeopleInterchange.WriteSpeakersCsv(
                (await repo.GetAllSpeakersAsync())
                .OrderBy(sp => sp.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(sp => new CsvSpeaker(
                    Name: sp.Name,
                    Congregation: sp.CongregationId is { } cid ? congName.GetValueOrDefault(cid) : null,
                    Phone: sp.Phone,
                    Mobile: sp.Mobile,
                    Email: sp.Email,
                    Approved: sp.Privilege == SpeakerPrivilege.None ? null : sp.Privilege.ToString(),
                    TalkNumbers: sp.TalkNumbers)));
        });
    }

    private async void OnImportPublicTalks(object? s, EventArgs e)
    {
        await RunImportAsync(async (repo, text) =>
        {
            // Talks are keyed by Number. Rows need both a number and a topic, and a row whose
            // topic is unchanged is skipped without a save.
            var existing = (await repo.GetPublicTalksAsync()).ToDictionary(t => t.Number, t => t);
            var rows = CsvUtil.Read(text);
            int updated = 0;
            foreach (var row in rows)
            {
                var number = CsvUtil.Get(row, "Program száma", "Program", "Number");
                var topic = CsvUtil.Get(row, "Beszédek", "Talk", "Topic");
                if (string.IsNullOrWhiteSpace(number) || string.IsNullOrWhiteSpace(topic)) continue;
                if (existing.TryGetValue(number, out var t))
                {
                    if (t.Topic == topic) continue;
                    t.Topic = topic;
                    await repo.SavePublicTalkAsync(t);
                    updated++;
                }
                else
                {
                    t = new PublicTalk { Number = number, Topic = topic };
                    await repo.SavePublicTalkAsync(t);
                    // The new talk is added to the dictionary, so a repeated number later in the
                    // file counts as an update, not a second insert.
                    existing[number] = t;
                    updated++;
                }
            }
            return $"Kész: {updated} új vagy módosult beszédtéma (összesen {existing.Count} van a listán).";
        });
    }

    /// <summary>
    /// Unknown text keeps the fallback. "no" maps to Female here, while ParsePrivilege reads "no"
    /// as None.
    /// </summary>
    private static Gender ParseGender(string text, Gender fallback) => text.Trim().ToLowerInvariant() switch
    {
        "female" or "nő" or "no" or "woman" or "nő." or "f" or "w" => Gender.Female,
        "férfi" or "ferfi" or "man" or "male" or "m" => Gender.Male,
        _ => fallback,
    };

    private static CongregationPrivilege ParsePrivilege(string text, CongregationPrivilege fallback)
    {
        var t = text.Trim().ToLowerInvariant();
        // The checks run in order and the first match wins. Contains is loose, so any text
        // containing "ven" is read as Elder before the later rules are tried.
        if (t == "e" || t == "elder" || t.Contains("vén") || t.Contains("ven")) return CongregationPrivilege.Elder;
        if (t == "ms" || t.Contains("ministerial") || t.Contains("kisegítő") || t.Contains("kisegito") || t.Contains("szolga")) return CongregationPrivilege.MinisterialServant;
        // "keresztel" matches any text that contains it, so a value naming baptism in any form
        // becomes UnbaptizedPublisher unless an earlier rule matched.
        if (t == "ubp" || t.Contains("unbaptized") || t.Contains("keresztel")) return CongregationPrivilege.UnbaptizedPublisher;
        if (t == "pub" || t.Contains("publisher") || t.Contains("hírnök") || t.Contains("hirnok")) return CongregationPrivilege.BaptizedPublisher;
        // The empty-string case is never reached from the callers shown, because they skip blank
        // values before calling.
        if (t == "no" || t == "none" || t == "") return CongregationPrivilege.None;
        return fallback;
    }

    private static PioneerStatus ParsePioneer(string text, PioneerStatus fallback)
    {
        var t = text.Trim().ToLowerInvariant();
        if (t.Contains("special") || t.Contains("speciális") || t.Contains("specialis")) return PioneerStatus.Special;
        // The Special check runs first, so text naming both is read as Special.
        if (t.Contains("auxiliary") || t.Contains("kisegítő") || t.Contains("kisegito") || t.Contains("alkalmi")) return PioneerStatus.Auxiliary;
        if (t.Contains("regular") || t.Contains("rendszeres") || t.Contains("reguláris") || t.Contains("regularis")) return PioneerStatus.Regular;
        if (t == "no" || t == "none" || t == "") return PioneerStatus.None;
        return fallback;
    }

    private static GroupRole ParseGroupRole(string text, GroupRole fallback)
    {
        var t = text.Trim().ToLowerInvariant();
        if (t.Contains("overseer") || t.Contains("felvigyázó") || t.Contains("felvigyazo") || t.Contains("vezető")) return GroupRole.Overseer;
        if (t.Contains("assistant") || t.Contains("segéd") || t.Contains("seged") || t.Contains("helyettes")) return GroupRole.Assistant;
        if (t is "none" or "no" or "") return GroupRole.None;
        return fallback;
    }

    private static string? NormalizeNumbers(string text)
    {
        var parts = text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Splits on commas, trims and drops empty parts, so " 12, ,5 " becomes "12,5". When
        // nothing remains it returns null instead of an empty string.
        return parts.Length == 0 ? null : string.Join(',', parts);
    }

    private static string Norm(string? name) => (name ?? "").Trim().ToLowerInvariant();

    private static Dictionary<string, Guid> NameIndex<T>(IEnumerable<T> items, Func<T, string?> name, Func<T, Guid> id)
    {
        var d = new Dictionary<string, Guid>();
        foreach (var item in items)
        {
            var key = Norm(name(item));
            // The first item wins when names collide after normalising. Empty names are never
            // indexed.
            if (key.Length > 0 && !d.ContainsKey(key)) d[key] = id(item);
        }
        return d;
    }

    private static Dictionary<string, Guid> PersonIndex(IEnumerable<Person> people)
    {
        var d = new Dictionary<string, Guid>();
        foreach (var p in people)
        {
            // Both the display name and the full name of a person are indexed, so either one
            // resolves to the same Id. When several people share a name, the earliest one keeps
            // it.
            foreach (var n in new[] { p.DisplayName, p.FullName })
            {
                var key = Norm(n);
                if (key.Length > 0 && !d.ContainsKey(key)) d[key] = p.Id;
            }
        }
        return d;
    }

    private static Guid? LookupPerson(Dictionary<string, Guid> index, string? name)
        => !string.IsNullOrWhiteSpace(name) && index.TryGetValue(Norm(name), out var id) ? id : null;

    /// <summary>Hétfő arra, amelyik héthez a dátum tartozik.</summary>
    private static DateOnly MondayOf(DateOnly d)
        => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));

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
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "NWS minta (CSV) – megnézem az oszlopokat" });
            if (file is null) return;
            await using var stream = await file.OpenReadAsync();
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var header = await reader.ReadLineAsync();
            var sample = await reader.ReadLineAsync();
            await DisplayAlert("A fájl oszlopai", $"Fejléc:\n{header}\n\nElső sor:\n{sample}\n\nKüldd el ezeket, és bekötöm az importot ehhez a formátumhoz.", "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async void OnImportLam(object? s, EventArgs e)
    {
        await RunImportAsync(async (repo, text) =>
        {
            var skipped = new List<string>();
            // Always returns the Monday, even when no meeting week exists. In that case it only
            // records the date in skipped, and the assignment is still saved.
            async Task<DateOnly> weekOf(DateOnly d)
            {
                var monday = MondayOf(d);
                // First looks for a meeting week within one week either side, then falls back to
                // any stored week. The lookup only decides whether a warning is added.
                var anchor = (await repo.GetMeetingWeeksAsync(monday.AddDays(-7), monday.AddDays(7))).FirstOrDefault()
                          ?? (await repo.GetAllMeetingWeeksAsync()).FirstOrDefault();
                if (anchor is null)
                    skipped.Add(monday.ToString("yyyy-MM-dd") + " (nincs érvényes ISO-hét az adatbázisban)");
                return monday;
            }

            // ---- név-index a kapott adatokból ------------------------------------
            var people = (await repo.GetAllPeopleAsync()).ToList();
            var personIndex = PersonIndex(people);
            var speakers = await repo.GetAllSpeakersAsync();
            var spIndex = NameIndex(speakers, s => s.Name, s => s.Id);
            var congs = await repo.GetAllExternalCongregationsAsync();
            var congIndex = NameIndex(congs, c => c.Name, c => c.Id);
            var talkTopics = (await repo.GetPublicTalksAsync()).ToDictionary(t => t.Number, t => t.Topic);
            // Takes the digits at the start of the text, for example "12. Topic" gives 12. It
            // returns null when there are none.
            int? talkNum(string? np) => np is null ? null : LeadingNumber(np);

            var rows = CsvUtil.Read(text);

            // ---- előadások (beszédek), Encouragement-sorokkal együtt -------------
            int talks = 0;
            foreach (var row in rows.Where(r => CsvUtil.Get(r, "Típus") == "Beszéd"))
            {
                var dateText = CsvUtil.Get(row, "Kezdés", "Start") ?? "";
                if (!TryDate(dateText, out var startDate)) continue;

                var assignment = new LamAssignment { WeekOf = await weekOf(startDate), Date = startDate, PartName = CsvUtil.Get(row, "Beszéd neve") ?? "" };
                var kind = CsvUtil.Get(row, "SzolgStatusz", "Status");
                // Any status value not listed here becomes Scheduled, including a missing one.
                assignment.Status = kind is "ideiglenes" or "Temporary" or "T" ? LamAssignmentStatus.Temporary
                                  : kind is "elvégzett" or "Done" or "D" ? LamAssignmentStatus.Done
                                  : LamAssignmentStatus.Scheduled;

                var encouragement = CsvUtil.Get(row, "NemSzomszéd", "NotNeighbor");
                if (encouragement == "1") assignment.Kind = LamAssignmentKind.Preaching;
                if (CsvUtil.Get(row, "Személy") == "Encouragement") assignment.Kind = LamAssignmentKind.Preaching;

                assignment.ExternalSpeakerId = LookupPerson(spIndex, CsvUtil.Get(row, "Előadó", "Speaker"));
                // LookupPerson is used with the speaker and congregation indexes too, because it
                // only needs a normalised name-to-Guid map.
                assignment.CongregationId = LookupPerson(congIndex, CsvUtil.Get(row, "Gyülekezet", "Congregation"));
                assignment.TalkNumber = talkNum(CsvUtil.Get(row, "Beszéd"));
                // When "Beszéd neve" starts with a number that exists in the talk list, the stored
                // topic is used. Otherwise the raw cell is used, and if that is missing, the talk
                // column.
                assignment.Topic = talkNum(CsvUtil.Get(row, "Beszéd neve")) is { } tn && talkTopics.TryGetValue(tn, out var topic) ? topic : CsvUtil.Get(row, "Beszéd neve") ?? CsvUtil.Get(row, "Beszéd", "Talk", "Topic");
                assignment.Counsel = talkNum(CsvUtil.Get(row, "Intés")) is { } cn && talkTopics.TryGetValue(cn, out var ctopic) ? ctopic : CsvUtil.Get(row, "Intés", "Counsel");
                assignment.PartId = talkNum(CsvUtil.Get(row, "Beszéd"));

                var lettering = CsvUtil.Get(row, "HomlokzatLetöltve", "Lettering");
                assignment.LetteringLoaded = lettering is "1" or "true" or "True";

                await repo.SaveMeetingStudentAssignmentAsync(assignment);
                talks++;
            }

            // ---- bibliaolvasás, keresztérték, szóbeli gyakorlat, kiemelt pont ----
            int parts = 0;
            var sectionWise = new[] { "Keresztérték", "Szóbeli gyakorlat", "Kiemelt pont" };
            foreach (var row in rows.Where(r => sectionWise.Contains(CsvUtil.Get(r, "Típus"))))
            {
                var dateText = CsvUtil.Get(row, "Kezdés", "Start") ?? "";
                if (!TryDate(dateText, out var date)) continue;

                var type = CsvUtil.Get(row, "Típus");
                // Szóbeli gyakorlat maps to section 2 and Keresztérték to section 4. Every other
                // listed type, Kiemelt pont here, maps to 1.
                var section = type == "Szóbeli gyakorlat" ? 2 : type == "Keresztérték" ? 4 : 1;
                var personName = CsvUtil.Get(row, "Személy", "Student") ?? "";
                var personId = LookupPerson(personIndex, personName);
                // Rows whose person cannot be found are dropped silently and are not counted.
                if (personId is null) continue;

                var week = await weekOf(date);
                await repo.SaveMeetingAssignmentAsync(new MeetingAssignment
                {
                    WeekOf = week, Section = section, PartId = 0, Date = date,
                    PersonId = personId.Value, Status = MeetingAssignmentStatus.Scheduled,
                });
                parts++;
            }

            // ---- elöljárói résztvevők (elnök / bevezető- és záróima) -------------
            int meetingRoles = 0;
            // This uses raw dictionary lookups instead of CsvUtil.Get, so only an exact "Típus"
            // key matches here.
            foreach (var row in rows.Where(r => r.GetValueOrDefault("Típus") == "Kezdés" || r.GetValueOrDefault("Típus") == "Befejezés"))
            {
                var role = CsvUtil.Get(row, "Szereptípus");
                if (LamMeetingRole(role ?? "") is not { } slotKind) continue;
                if (CsvUtil.Get(row, "Státusz") is "archivált" or "Archived") continue;

                var date = CsvUtil.Get(row, "Kezdés", "Start");
                if (date is null || !TryDate(date, out var partDate)) continue;

                var personName = CsvUtil.Get(row, "Személy", "Student");
                var personId = LookupPerson(personIndex, personName);
                if (personId is null) continue;

                var week = await weekOf(partDate);
                var meeting = (await repo.GetMeetingWeeksAsync(week, week.AddDays(1))).FirstOrDefault()
                             ?? (await repo.GetAllMeetingWeeksAsync()).FirstOrDefault();
                if (meeting is null) continue;

                // There is one participation per week and slot kind. A later row for the same slot
                // replaces the person set by an earlier one.
                var existing = (await repo.GetLamMeetingParticipationsAsync(week))
                    .FirstOrDefault(p => p.Kind == slotKind);
                var part = existing ?? new LamMeetingParticipation { WeekOf = week, Kind = slotKind };
                part.UserId = personId.Value;
                await repo.SaveLamMeetingParticipationAsync(part);
                meetingRoles++;
            }

            // ---- lelkigondozás (frissíti a megfelelő Person-t) -------------------
            int visits = 0;
            foreach (var row in rows.Where(r => r.GetValueOrDefault("Típus") == "Lelkigondozás"))
            {
                var date = CsvUtil.Get(row, "Kezdés", "Start");
                if (date is null || !TryDate(date, out var visitDate)) continue;
                var personName = CsvUtil.Get(row, "Személy", "Student");
                var personId = LookupPerson(personIndex, personName);
                if (personId is null) continue;

                var person = people.FirstOrDefault(p => p.Id == personId.Value);
                if (person is null) continue;
                // Only a newer visit date replaces the stored date and visitor. The person is
                // saved and counted even when the date is older.
                if (visitDate > (person.PastoralVisitDate ?? DateOnly.MinValue))
                {
                    person.PastoralVisitDate = visitDate;
                    person.PastoralVisitedBy = CsvUtil.Get(row, "Megjegyzés", "Comment");
                }
                await repo.SavePersonAsync(person);
                visits++;
            }

            var report = $"Kész: {talks} beszéd, {meetingRoles} elöljárói szerep, {parts} bibliaolvasás/keresztérték/szóbeli/kiemelt pont, {visits} lelkigondozás.";
            // Speaker names are collected again from the talk rows, so the report lists each
            // distinct name that has no match, up to 20.
            var unmatchedSpeakers = rows.Where(r => CsvUtil.Get(r, "Típus") == "Beszéd")
                .Select(r => CsvUtil.Get(r, "Előadó", "Speaker")).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct()
                .Where(n => LookupPerson(spIndex, n) is null).ToList();
            if (unmatchedSpeakers.Count > 0)
                report += $"\n\n{unmatchedSpeakers.Count} előadó név nem találtható (nincs meghívható rekord ezzel a névvel):\n• " + string.Join("\n• ", unmatchedSpeakers.Take(20));
            if (skipped.Count > 0)
                report += $"\n\n{skipped.Count} megjelenés száma nem ismert (nincs ISO-hét az adatbázisban), így nem került rá:\n• " + string.Join("\n• ", skipped.Take(10));
            return report;
        });
    }

    /// <summary>
    /// Reads the whole picked file as text. A BOM overrides the UTF-8 default. A cancelled picker
    /// returns without any message, and any exception is shown as an alert instead of reaching the
    /// async void caller.
    /// </summary>
    private async Task RunImportAsync(Func<ICongregationRepository, string, Task<string>> apply)
    {
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Importálandó CSV fájl" });
            if (file is null) return;
            await using var stream = await file.OpenReadAsync();
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var text = await reader.ReadToEndAsync();

            var repo = await _repositoryProvider.GetRepositoryAsync();
            var report = await apply(repo, text);
            await DisplayAlert("Import kész", report, "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async Task RunExportAsync(string fileName, Func<ICongregationRepository, Task<string>> build)
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var content = await build(repo);
            var dir = DownloadsFolder();
            var path = Path.Combine(dir, fileName);
            // Writes UTF-8 with a BOM and overwrites a file of the same name.
            await File.WriteAllTextAsync(path, content, new UTF8Encoding(true));
            await DisplayAlert("Exportálva", $"A fájl elmentve:\n{path}", "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private static string DownloadsFolder()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var downloads = Path.Combine(home, "Downloads");
        if (Directory.Exists(downloads)) return downloads;
        // Falls back to the user's home folder and then to app data, so the export always has
        // somewhere to write.
        return Directory.Exists(home) ? home : FileSystem.AppDataDirectory;
    }

    private static bool TryDate(string text, out DateOnly date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        foreach (var f in DateFormats)
            if (DateOnly.TryParseExact(t, f, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date)) return true;
        // After the exact formats fail, a general invariant-culture parse is tried.
        return DateOnly.TryParse(t, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
    }

    private static (MeetingSection section, int partId, bool helpCapable, string kind)? LamPartInfo(string partTypeRaw)
    {
        var t = partTypeRaw.Trim();
        var helpCapable = t.Equals("CBSReader", StringComparison.OrdinalIgnoreCase) || t.EndsWith("Assistant", StringComparison.OrdinalIgnoreCase);
        // The "Assistant" suffix is stripped to find the base part, for example "Apply2Assistant"
        // becomes Apply2, which gives Ministry and part 21 with helpCapable true. CBSReader maps
        // to CBS.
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
            "Living1" => (MeetingSection.Living, 30, helpCapable, kind),
            "Living2" => (MeetingSection.Living, 31, helpCapable, kind),
            "Living3" => (MeetingSection.Living, 32, helpCapable, kind),
            "CBS" => (MeetingSection.Living, 34, helpCapable, kind),
            _ => null,
        };
    }

    private static int? LeadingNumber(string s)
    {
        var m = Regex.Match(s.Trim(), @"^(\d+)");
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
    }

    private static string StripLeadingNumber(string s) => Regex.Replace(s.Trim(), @"^\d+\.\s*", "");

    /// <summary>Gyülekezeti szerepek a kiváltság és a pionír státusz alapján.</summary>
    private static void ApplyDerivedRoles(Person p)
    {
        var roles = new List<CongregationRole>();
        if (p.Privilege is CongregationPrivilege.Elder) roles.Add(CongregationRole.Elder);
        if (p.Privilege is CongregationPrivilege.MinisterialServant) roles.Add(CongregationRole.MinisterialServant);
        if (p.PioneerStatus is PioneerStatus.Regular or PioneerStatus.Special) roles.Add(CongregationRole.RegularPioneer);
        // Publisher is added only when no other role applies. The list replaces any roles already
        // stored.
        if (roles.Count == 0) roles.Add(CongregationRole.Publisher);
        p.CongregationRoles = roles;
    }
}
