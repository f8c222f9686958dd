/*
 * Gathers a service year's people, field service reports, meeting attendance, territories and
 * territory assignments from the repository and reduces them to one HTML table of ten figures.
 * Attendance is averaged separately for weekend and midweek days. Field service figures come from
 * twelve monthly summaries starting in September, and publisher activity is taken at August. The
 * finished table goes to HtmlPrintable.Paginate as a single page.
 */
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Reporting;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// The Analysis Report: a printable results sheet of key figures for a
/// service year — meeting attendance, publisher activity, field service
/// reports and territory coverage.
/// </summary>
public static class AnalysisReportPrinter
{
    /// <summary>
    /// The service year ends in August of <paramref name="serviceYear"/>. Publisher activity is taken
    /// at August; attendance averages count Saturday and Sunday entries as weekend meetings.
    /// </summary>
    public static async Task<string> BuildHtmlAsync(ICongregationRepository repo, int serviceYear)
    {
        // Both bounds are inclusive; for example, serviceYear 2024 covers 2023-09-01 through
        // 2024-08-31.
        var start = new DateOnly(serviceYear - 1, 9, 1);
        var end = new DateOnly(serviceYear, 8, 31);
        var people = await repo.GetAllPeopleAsync().ConfigureAwait(false);
        var byId = people.ToDictionary(p => p.Id);
        var reports = await repo.GetAllFieldServiceReportsAsync().ConfigureAwait(false);
        var attendance = await repo.GetMeetingAttendanceInRangeAsync(start, end).ConfigureAwait(false);
        var territories = await repo.GetAllTerritoriesAsync().ConfigureAwait(false);
        // Only returned assignments count, and only when the return date falls in the year.
        // Distinct counts a territory once however often it came back.
        var covered = (await repo.GetAllTerritoryAssignmentsAsync().ConfigureAwait(false))
            .Where(a => a.DateReturned is { } d && d >= start && d <= end).Select(a => a.TerritoryId).Distinct().Count();

        // An empty sequence yields 0 instead of letting Average throw. Math.Round uses its default
        // midpoint rule, so 2.5 becomes 2.
        int Avg(IEnumerable<int> values) => values.Any() ? (int)Math.Round(values.Average()) : 0;
        // Entries with neither figure are skipped so they do not drag the average down. A single
        // missing half counts as 0, so InPerson 40 with Online null adds 40.
        int AttendanceAvg(bool weekend) => Avg(attendance
            .Where(a => (a.Date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) == weekend && (a.InPerson ?? a.Online) is not null)
            .Select(a => (a.InPerson ?? 0) + (a.Online ?? 0)));
        // i = 0 is September of serviceYear - 1 and i = 11 is August of serviceYear.
        var months = Enumerable.Range(0, 12).Select(i => start.AddMonths(i))
            .Select(d => FieldServiceSummary.ComputeMonth(d.Year, d.Month, reports, byId)).ToList();
        // The 8 selects August of serviceYear as the month at which activity is measured.
        var activity = FieldServiceSummary.ComputePublisherActivity(serviceYear, 8, reports, people, 6);

        var sb = new StringBuilder();
        sb.Append($"<h1>Gyülekezeti elemző jelentés — {serviceYear - 1}/{serviceYear} szolgálati év</h1>");
        sb.Append("<table><tbody>");
        Row(sb, "Hét közbeni összejövetel", "átlagos létszám", AttendanceAvg(false));
        Row(sb, "Hétvégi összejövetel", "átlagos létszám", AttendanceAvg(true));
        Row(sb, "Aktív hírnökök", "augusztusban", activity.Active);
        Row(sb, "Rendszertelen hírnökök", "augusztusban", activity.Irregular);
        Row(sb, "Tétlen hírnökök", "augusztusban", activity.Inactive);
        // Averages across all twelve monthly summaries, not just the months that had reports.
        Row(sb, "Jelentést leadók", "havi átlag", Avg(months.Select(m => m.PublishersReporting)));
        Row(sb, "Bibliatanulmányozások", "havi átlag", Avg(months.Select(m => m.TotalBibleStudies)));
        // Hours are totalled for the year rather than averaged.
        Row(sb, "Szolgálati órák", "összesen", months.Sum(m => m.TotalHours));
        Row(sb, "Területek", "összesen", territories.Count);
        Row(sb, "Bejárt területek", "a szolgálati évben", covered);
        sb.Append("</tbody></table>");
        return HtmlPrintable.Paginate(new List<StringBuilder> { sb });
    }

    /// <summary>
    /// Title and note are escaped through IndexPrinter.H, while the integer value is written
    /// directly.
    /// </summary>
    private static void Row(StringBuilder sb, string title, string? note, int value) =>
        sb.Append("<tr><td>").Append(IndexPrinter.H(title))
          .Append("</td><td>").Append(IndexPrinter.H(note)).Append($"</td><td class=\"n1\">{value}</td></tr>");
}
