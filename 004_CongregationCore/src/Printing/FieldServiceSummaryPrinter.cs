/*
 * Prints a one-month field service report summary as an HTML table. BuildHtmlAsync loads all
 * people and all reports and hands them to FieldServiceSummary.ComputeMonth. It then writes one
 * row per publisher category followed by a totals row, and WrapHtml places the table on an A4
 * landscape page.
 */
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Reporting;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// Builds the monthly report table per publisher category as a single landscape HTML page.
/// </summary>
public static class FieldServiceSummaryPrinter
{
    /// <summary>
    /// Hungarian month names in calendar order, starting with January.
    /// </summary>
    private static readonly string[] Months = ["Január","Február","Március","Április","Május","Június","Július","Augusztus","Szeptember","Október","November","December"];

    public static async Task<string> BuildHtmlAsync(
        ICongregationRepository repo, int year, int month)
    {
        var people = await repo.GetAllPeopleAsync().ConfigureAwait(false);
        var summary = FieldServiceSummary.ComputeMonth(year, month,
            await repo.GetAllFieldServiceReportsAsync().ConfigureAwait(false), people.ToDictionary(p => p.Id));

        var sb = new StringBuilder();
        // A month outside 1 to 12 makes this array index throw IndexOutOfRangeException.
        sb.Append($"<h2>{Months[month - 1]} hónap szolgálati jelentés - tézisek ({year}.)</h2>");
        sb.Append("<h3>Résztvevők szolgálativégzése (összesen)</h3>");
        sb.Append("<table><tr><th></th><th>Jelentések száma</th><th>Szolgálati idő (óra)</th><th>Bibliatanulmányozások</th><th>Jóváírt órák</th></tr>");
        // The flag controls both the hours cell and the credit hours cell of a row; only the three
        // pioneer rows pass true.
        Row(sb, "Hírnökök", summary.Publishers, false);
        Row(sb, "Kisegítő úttörők", summary.AuxiliaryPioneers, true);
        Row(sb, "Általános úttörők", summary.RegularPioneers, true);
        Row(sb, "Különleges úttörők", summary.SpecialPioneers, true);
        // The totals row takes its figures from the summary's own totals rather than adding up the
        // category rows, and it leaves the credit hours cell empty.
        sb.Append($"<tr><td><strong>Összesen</strong></td><td style='text-align:center;'>{summary.PublishersReporting}</td><td style='text-align:center;'>{summary.TotalHours}</td><td style='text-align:center;'>{summary.TotalBibleStudies}</td><td></td></tr>");
        sb.Append("</table>");

        return WrapHtml(sb.ToString());
    }

    private static void Row(StringBuilder sb, string category, CategoryTotals t, bool showHours)
    {
        // Publishers' hours are not part of the form, so their cell stays empty.
        string h = showHours ? t.TotalHours.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        // Report and Bible study counts are printed for every category regardless of the flag.
        sb.Append($"<tr><td><strong>{Enc(category)}</strong></td><td style='text-align:center;'>{t.ReportCount}</td><td style='text-align:center;'>{h}</td><td style='text-align:center;'>{t.TotalBibleStudies}</td>");
        sb.Append($"<td style='text-align:center;'>{(showHours ? t.TotalCreditHours.ToString() : "")}</td></tr>");
    }

    /// <summary>
    /// The ?? turns a null encoding result into an empty string.
    /// </summary>
    private static string Enc(string? s) => System.Net.WebUtility.HtmlEncode(TranslitForPrint.Convert(s)) ?? "";
    /// <summary>
    /// Tables and cells ask the printer not to break inside them, so the summary table tends to
    /// stay on one page.
    /// </summary>
    private static string WrapHtml(string b)
    {
        return "<!DOCTYPE html><html lang='hu'><head><meta charset='utf-8'/>" +
               "<style>" +
               "@page{size:A4 landscape;margin:10mm}" +
               "*{box-sizing:border-box}" +
               "body{margin:0;padding:0;font-family:Arial,sans-serif;font-size:10px;line-height:1.2}" +
               ".sp{page-break-after:always;page-break-inside:avoid}" +
               ".sp:last-child{page-break-after:auto;page-break-inside:avoid}" +
               "h2{font-size:14px;margin:4px 0}" +
               "h3{font-size:12px;margin:8px 0}" +
               "table{width:100%;border-collapse:collapse;margin-bottom:14px;page-break-inside:avoid}" +
               "th,td{padding:3px 5px;border:1px solid #888;text-align:left;vertical-align:middle;page-break-inside:avoid}" +
               "th{background:#eee;font-weight:bold;text-align:center}" +
               ".br{page-break-before:auto}</style>" +
               $"<title></title></head><body>{b}</body></html>";
    }
}
