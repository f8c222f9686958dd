using System.Globalization;
using Congregation.Core.Entities;
using Congregation.Core.Interchange;

namespace Congregation.FieldService.Storage;

/// <summary>One person of people.csv: the columns that have a place on <see cref="Person"/>.</summary>
public sealed record CsvPersonRow(
    string GroupName, string FirstName, string LastName, DateOnly? BirthDate, PioneerStatus PioneerType,
    bool ElderType, bool MinisterialServantType, bool FemaleFlag, DateOnly? BaptismDate,
    string? EmailAddress, string? PhoneNumber, string? MobilePhoneNumber, string? Address);

/// <summary>
/// Reads people.csv: a header line naming the columns (GroupName, CongregationName, FirstName, LastName,
/// BirthDate, PioneerType, … , Address, VacationStart, VacationEnd, PocketFlag), then one person a line.
/// Columns not read here are skipped. A row that cannot be read is left out and named in <see cref="Rows.Errors"/>.
/// </summary>
public static class CsvPersonReader
{
    public sealed class Rows : List<CsvPersonRow>
    {
        public List<string> Errors { get; } = [];
    }

    private static readonly string[] DateFormats = ["yyyy-MM-dd", "yyyy. MM. dd.", "yyyy. MM. dd", "yyyy.MM.dd", "yyyy/MM/dd", "MM/dd/yyyy", "d/M/yyyy"];

    public static Rows Parse(string csv)
    {
        var result = new Rows();
        var line = 1;
        foreach (var row in CsvUtil.Read(csv))
        {
            line++;
            string Text(string name) => row.TryGetValue(name, out var v) ? v.Trim() : "";
            string? Optional(string name) => Text(name) is { Length: > 0 } v ? v : null;
            var bad = new List<string>();
            DateOnly? Date(string name)
            {
                if (Text(name) is not { Length: > 0 } v) return null;
                if (DateOnly.TryParseExact(v, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
                bad.Add($"{name}: „{v}”");
                return null;
            }
            bool Flag(string name)
            {
                switch (Text(name).ToLowerInvariant())
                {
                    case "" or "0" or "false" or "nem" or "no": return false;
                    case "1" or "true" or "igen" or "yes" or "x": return true;
                    default: bad.Add($"{name}: „{Text(name)}”"); return false;
                }
            }
            var pioneer = PioneerStatus.None;
            if (Text("PioneerType") is { Length: > 0 } p && !(Enum.TryParse(p, true, out pioneer) && Enum.IsDefined(pioneer)))
                bad.Add($"PioneerType: „{p}”");
            var person = new CsvPersonRow(Text("GroupName"), Text("FirstName"), Text("LastName"), Date("BirthDate"), pioneer,
                Flag("ElderType"), Flag("MinisterialServantType"), Flag("FemaleFlag"), Date("BaptismDate"),
                Optional("EmailAddress"), Optional("PhoneNumber"), Optional("MobilePhoneNumber"), Optional("Address"));
            if (person.FirstName.Length == 0 && person.LastName.Length == 0)
                bad.Insert(0, "nincs név");
            if (bad.Count > 0)
                result.Errors.Add($"{line}. sor kimaradt: {string.Join(", ", bad)}");
            else
                result.Add(person);
        }
        return result;
    }
}

/// <summary>The key that matches a people.csv row to a stored person: last name, first name and birth date.</summary>
public static class PeopleMatching
{
    public static string PersonKey(Person person) => Key(person.LastName, person.FirstName, person.DateOfBirth);

    public static string BuildKey(CsvPersonRow row) => Key(row.LastName, row.FirstName, row.BirthDate);

    private static string Key(string? last, string? first, DateOnly? birth) => $"{Normalize(last)}|{Normalize(first)}|{birth:yyyy-MM-dd}";

    private static string Normalize(string? name) =>
        string.Join(' ', (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToLowerInvariant();
}
