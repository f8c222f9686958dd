using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// The Attendance Report: monthly meeting attendance for a service year,
/// for the midweek and the weekend meeting days.
/// </summary>
public static class AttendancePrinter
{
    /// <summary>
    /// Service year runs September to August, so row order starts at index 8 and wraps to 7.
    /// </summary>
    private static readonly int[] MonthOrder =
        // September ... August (0-based month indices).
        { 8, 9, 10, 11, 0, 1, 2, 3, 4, 5, 6, 7 };
    /// <summary>
    /// Indexed by 0-based month, matching MonthStats.Month and the MonthOrder values.
    /// </summary>
    private static readonly string[] MonthNames =
        { "Jan", "Feb", "Már", "Ápr", "Máj", "Jún", "Júl", "Aug", "Szep", "Okt", "Nov", "Dec" };

    private readonly record struct MonthStats(
        int Month, int Meetings, int Total, int WeeklyAverage);

    /// <summary>
    /// Builds the report for the service year that ends in August of <paramref name="serviceYear"/>.
    /// Saturday and Sunday entries count as weekend meetings, every other day as midweek.
    /// </summary>
    public static async Task<string> BuildHtmlAsync(ICongregationRepository repo, int serviceYear, Mode mode)
    {
        var rows = await repo.GetMeetingAttendanceInRangeAsync(new DateOnly(serviceYear - 1, 9, 1), new DateOnly(serviceYear, 8, 31)).ConfigureAwait(false);
        MonthStats[] Stats(bool weekend) => MonthOrder.Select(m =>
        {
            var days = rows.Where(r => r.Date.Month == m + 1 && (r.Date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) == weekend
                && (r.InPerson ?? r.Online) is not null).ToList();
            var total = days.Sum(r => (r.InPerson ?? 0) + (r.Online ?? 0));
            return new MonthStats(m, days.Count, total, days.Count == 0 ? 0 : (int)Math.Round((double)total / days.Count));
        }).ToArray();

        var sb = new StringBuilder();
        sb.Append($"<h1>Összejöveteli létszám — {serviceYear - 1}/{serviceYear} szolgálati év</h1>");
        foreach (var (weekend, title) in new[] { (false, "Hét közbeni összejövetel"), (true, "Hétvégi összejövetel") })
        {
            if (mode == (weekend ? Mode.Midweek : Mode.Weekend)) continue;
            var s = Stats(weekend);
            sb.Append($"<h2>{IndexPrinter.H(title)}</h2>");
            AppendTable(sb, serviceYear, s[..6], s[6..]);
        }
        return HtmlPrintable.Paginate(new List<StringBuilder> { sb });
    }

    /// <summary>
    /// Per-month table cells: month label; meeting count; monthly attendance
    /// total; weekly average.
    /// </summary>
    private static void AppendTable(StringBuilder sb, int serviceYear, MonthStats[] left, MonthStats[] right)
    {
        sb.Append("<table class=\"att-table\"><thead><tr>");
        HeaderCells(sb, serviceYear);
        sb.Append("</tr></thead><tbody>");
        foreach (var m in left.Concat(right)) BodyCells(sb, m);
        sb.Append("</tbody><tfoot><tr>");
        FootCells(sb, [.. left, .. right]);
        sb.Append("</tr></tfoot></table>");
    }

    private static void HeaderCells(StringBuilder sb, int serviceYear)
    {
        // Six header cells, one per body cell written by BodyCells; keep both in step.
        sb.Append($"<th>{serviceYear} (Hó)</th><th>Hf</th><th>Össz</th><th>Fehér</th><th>Össz</th><th>Átlag</th>");
    }

    private static void BodyCells(StringBuilder sb, MonthStats m)
    {
        sb.Append("<tr>");
        sb.Append($"<td>{IndexPrinter.H(MonthNames[m.Month])}</td>");
        // The second white total is computed from twice the monthly total.
        sb.Append($"<td>{m.Meetings}</td><td>{m.Total}</td><td>{AttendanceCalculator.WhiteTotal(m.Total)}</td><td>{AttendanceCalculator.WhiteTotal(m.Total * 2)}</td><td>{m.WeeklyAverage}</td>");
        sb.Append("</tr>");
    }

    private static void FootCells(StringBuilder sb, MonthStats[] months)
    {
        int meetings = months.Sum(m => m.Meetings);
        int total = months.Sum(m => m.Total);
        // Sum of the monthly weekly averages, not an average of them.
        int average = months.Sum(m => m.WeeklyAverage);
        sb.Append($"<td>Össz</td><td>{meetings}</td><td>{total}</td><td>{AttendanceCalculator.WhiteTotal(total)}</td><td>{AttendanceCalculator.WhiteTotal(total * 2)}</td><td>{average}</td>");
    }

    /// <summary>Which meetings the attendance report covers; combined by default.</summary>
    public enum Mode
    {
        Combined,
        Midweek,
        Weekend,
    }
}
