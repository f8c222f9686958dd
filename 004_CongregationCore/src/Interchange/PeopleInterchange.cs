
/*
 * Converts people, congregation and speaker records to and from CSV text through CsvUtil. Parsers
 * look each column up under several header aliases, treat blank cells as missing, skip rows
 * lacking a name and turn yes-like flag text into booleans. Writers emit a fixed English header
 * row and one CRLF-terminated line per record, with flags as true or false. The speaker parser
 * also folds repeated names into one record whose talk numbers are joined.
 */
namespace Congregation.Core.Interchange;

/// <summary>
/// People, congregation and speaker CSV files: the writers use the first header name of each
/// column, the parsers also take the other names (the Hungarian exports' headers).
/// </summary>
public static class PeopleInterchange
{
    /// <summary>
    /// Aliases are tried in order and the first with a non-blank value wins; matching ignores case
    /// because CsvUtil.Read builds rows with an ordinal ignore-case dictionary.
    /// </summary>
    static readonly string[] DisplayNameCols = ["DisplayName", "NÉV", "Név", "Nev"];
    static readonly string[] FullNameCols = ["FullName", "TELJES NÉV", "Teljes név"];

    public static IReadOnlyList<CsvPerson> ParsePeopleCsv(string csv)
    {
        var list = new List<CsvPerson>();
        foreach (var r in CsvUtil.Read(csv))
        {
            // G returns the first non-blank alias value; B turns a flag column into false when it
            // is missing, blank or not a recognised yes token.
            string? G(params string[] names) => CsvUtil.Get(r, names);
            bool B(params string[] names) => Bool(G(names)) == true;
            var full = G(FullNameCols);
            // A row with no display name falls back to the full name; with neither it is skipped.
            var display = G(DisplayNameCols) ?? full;
            if (display is null) continue;
            // Active and Moved keep Bool's null for a missing or blank cell, while the flags read
            // through B become false; RegularPublisher through Incarcerated and RemovedDate are
            // read under English headers only.
            list.Add(new CsvPerson
            {
                DisplayName = display,
                FullName = full,
                LastName = G("LastName", "Vezetéknév"),
                FirstName = G("FirstName", "Keresztnév"),
                Gender = G("Gender", "NEM", "Nem"),
                Phone = G("Phone", "Telefon"),
                Mobile = G("Mobile", "TELEFONSZÁM", "Telefonszám", "Telefonszam", "Mobil"),
                Email = G("Email", "E-mail", "Email cím"),
                Address = G("Address", "CÍM", "Cím", "Cim"),
                Privilege = G("Privilege", "KERESZTELKEDŐ FOKA?", "Keresztelkedő foka", "KERESZTELKEDŐ FOKA"),
                PioneerStatus = G("PioneerStatus", "Úttörő"),
                BaptismDate = G("BaptismDate", "Keresztelés"),
                DateOfBirth = G("DateOfBirth", "Születési dátum"),
                Group = G("Group", "Csoport"),
                GroupResponsibility = G("GroupResponsibility", "Csoportfeladat"),
                PublicTalkNumbers = G("PublicTalkNumbers", "Előadások"),
                Notes = G("Notes", "Megjegyzés"),
                Active = Bool(G("Active", "Aktív")),
                Moved = Bool(G("Moved", "Elköltözött")),
                RegularPublisher = B("RegularPublisher"),
                ClmStudent = B("ClmStudent"),
                Removed = B("Removed"),
                RemovedDate = G("RemovedDate"),
                Elderly = B("Elderly"),
                Child = B("Child"),
                Blind = B("Blind"),
                Deaf = B("Deaf"),
                Incarcerated = B("Incarcerated"),
            });
        }
        return list;
    }

    /// <summary>
    /// The header order must match the value array position for position. Flags are written as
    /// true, false or empty, which Bool reads back as true, false and null, and empty text cells
    /// parse back as null.
    /// </summary>
    public static string WritePeopleCsv(IEnumerable<CsvPerson> people) =>
        CsvUtil.Write(["DisplayName", "FullName", "LastName", "FirstName", "Gender", "Phone", "Mobile", "Email", "Address",
               "Privilege", "PioneerStatus", "BaptismDate", "DateOfBirth", "Group", "GroupResponsibility",
               "PublicTalkNumbers", "Notes", "Active", "Moved", "RegularPublisher", "ClmStudent", "Removed",
               "RemovedDate", "Elderly", "Child", "Blind", "Deaf", "Incarcerated"],
            people.Select(p => new[]
            {
                p.DisplayName, p.FullName, p.LastName, p.FirstName, p.Gender, p.Phone, p.Mobile, p.Email, p.Address,
                p.Privilege, p.PioneerStatus, p.BaptismDate, p.DateOfBirth, p.Group, p.GroupResponsibility,
                p.PublicTalkNumbers, p.Notes, Text(p.Active), Text(p.Moved), Text(p.RegularPublisher),
                Text(p.ClmStudent), Text(p.Removed), p.RemovedDate, Text(p.Elderly), Text(p.Child),
                Text(p.Blind), Text(p.Deaf), Text(p.Incarcerated),
            }));

    /// <summary>
    /// Rows with no value under any of the three name aliases are dropped, and duplicate names are
    /// kept.
    /// </summary>
    public static IReadOnlyList<CsvCongregation> ParseCongregationsCsv(string csv) =>
        CsvUtil.Read(csv)
            .Select(r => CsvUtil.Get(r, "Name", "Név", "gyülekezet neve"))
            .Where(n => n is not null)
            .Select(n => new CsvCongregation(n!))
            .ToList();

    public static string WriteCongregationsCsv(IEnumerable<CsvCongregation> congregations) =>
        CsvUtil.Write(["Name"], congregations.Select(c => new string?[] { c.Name }));

    /// <summary>
    /// One speaker per name: an export with one row per speaker and talk has its talk numbers
    /// joined, the other columns come from the speaker's first row.
    /// </summary>
    public static IReadOnlyList<CsvSpeaker> ParseSpeakersCsv(string csv)
    {
        var list = new List<CsvSpeaker>();
        foreach (var r in CsvUtil.Read(csv))
        {
            var name = CsvUtil.Get(r, "Name", "Név", "Nev");
            if (name is null) continue;
            var talks = CsvUtil.Get(r, "TalkNumbers", "Program száma", "ProgramSzama", "Talk", "Beszéd");
            // Names match case-insensitively under the current culture, so which rows merge can
            // depend on that culture; the linear FindIndex makes the parse quadratic in the number
            // of speakers.
            var i = list.FindIndex(s => string.Equals(s.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (i >= 0)
            {
                // An existing value of 12, 34 and a row value of 34,56 are split, trimmed and
                // deduplicated to 12,34,56; a null on either side contributes nothing, because
                // concatenating null yields empty text.
                var merged = (list[i].TalkNumbers + "," + talks).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct();
                // CsvSpeaker is a record, so the with expression builds a new instance in which
                // only TalkNumbers changes and the first row's other columns stay.
                list[i] = list[i] with { TalkNumbers = string.Join(",", merged) };
                continue;
            }
            list.Add(new CsvSpeaker(name,
                CsvUtil.Get(r, "Congregation", "Gyülekezet"),
                CsvUtil.Get(r, "Phone", "Telefonszám"),
                CsvUtil.Get(r, "Mobile", "Mobilszám"),
                CsvUtil.Get(r, "Email", "E-mail"),
                CsvUtil.Get(r, "Privilege", "Előadásra jogosult", "Approved"),
                talks,
                CsvUtil.Get(r, "Notes", "Megjegyzés")));
        }
        return list;
    }

    public static string WriteSpeakersCsv(IEnumerable<CsvSpeaker> speakers) =>
        CsvUtil.Write(["Name", "Congregation", "Phone", "Mobile", "Email", "Privilege", "TalkNumbers", "Notes"],
            speakers.Select(s => new[] { s.Name, s.CongregationName, s.Phone, s.Mobile, s.Email, s.Privilege, s.TalkNumbers, s.Notes }));


    static string? Text(bool? value) => value switch { true => "true", false => "false", null => null };

    /// <summary>
    /// Text is trimmed and lower-cased with invariant rules: blank or missing gives null; true, 1,
    /// igen, yes, x and i give true; any other text, such as no or 0, gives false.
    /// </summary>
    static bool? Bool(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        null or "" => null,
        "true" or "1" or "igen" or "yes" or "x" or "i" => true,
        _ => false,
    };
}
