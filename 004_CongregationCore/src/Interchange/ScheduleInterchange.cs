/*
 * Reads CSV text into public-talk and life-and-ministry rows, and leaves the people export to
 * PeopleInterchange. Each field is fetched through CsvUtil.Get with a list of alternative English
 * and Hungarian header names. A row whose date lookup gives null is dropped before its other
 * fields are read. School keeps only the digits at the start of the trimmed cell: "2. terem" gives
 * 2, while "terem 2", an empty cell or a digit run too long for an int gives null.
 */
namespace Congregation.Core.Interchange;

/// <summary>Public-talk schedule and life-and-ministry CSV files, plus the full people export.</summary>
public static class ScheduleInterchange
{
    /// <summary>
    /// Only forwards to PeopleInterchange.WritePeopleCsv, so the export's columns and format are
    /// decided there.
    /// </summary>
    public static string ExportPeopleCsv(IEnumerable<CsvPerson> people) => PeopleInterchange.WritePeopleCsv(people);

    /// <summary>Rows without a date are skipped.</summary>
    public static IReadOnlyList<CsvPublicTalk> ParsePublicTalksCsv(string csv) =>
        CsvUtil.Read(csv)
            .Select(r => (r, date: CsvUtil.Get(r, "Date", "Dátum")))
            .Where(x => x.date is not null)
            .Select(x => new CsvPublicTalk(x.date!,
                CsvUtil.Get(x.r, "Congregation", "Gyülekezet"),
                CsvUtil.Get(x.r, "Speaker", "Előadó"),
                CsvUtil.Get(x.r, "OutlineNumber", "Vázlat száma", "Program száma", "Number"),
                CsvUtil.Get(x.r, "OutlineName", "Vázlat címe", "Beszéd", "Title"),
                CsvUtil.Get(x.r, "Song", "Ének"),
                CsvUtil.Get(x.r, "Chairman", "Elnök"),
                CsvUtil.Get(x.r, "Reader", "Olvasó"),
                CsvUtil.Get(x.r, "Hospitality", "Vendéglátás"),
                CsvUtil.Get(x.r, "Notes", "Megjegyzés")))
            .ToList();

    /// <summary>Rows without a date are skipped; School is the leading number of its cell.</summary>
    public static IReadOnlyList<CsvLamRow> ParseLamCsv(string csv) =>
        CsvUtil.Read(csv)
            .Select(r => (r, date: CsvUtil.Get(r, "Date", "Dátum", "Kezdés", "Start")))
            .Where(x => x.date is not null)
            .Select(x => new CsvLamRow(x.date!,
                CsvUtil.Get(x.r, "Person", "Személy", "Student"),
                CsvUtil.Get(x.r, "PartType", "Szereptípus", "Típus"),
                CsvUtil.Get(x.r, "Assignment", "Feladat", "Beszéd neve"),
                int.TryParse(new string((CsvUtil.Get(x.r, "School", "Terem") ?? "").Trim().TakeWhile(char.IsDigit).ToArray()), out var s) ? s : null))
            .ToList();
}
