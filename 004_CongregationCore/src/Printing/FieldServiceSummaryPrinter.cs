using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Reporting;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// Builds the monthly per-publisher report table as a single landscape HTML page.
/// </summary>
public static class FieldServiceSummaryPrinter
{
    private static readonly string[] Months = ["Január","Február","Március","Április","Május","Június","Július","Augusztus","Szeptember","Október","November","December"];

    public static async Task<string> BuildHtmlAsync(
        ICongregationRepository repo, int year, int month)
    {
        var people = (await repo.ListPeopleAsync().ConfigureAwait(false))
            .ToDictionary(p => p.Id);
        var saved = await repo.ListMonthlyFieldServiceReportsAsync(year, month).ConfigureAwait(false);

        var sb = new StringBuilder();
        // month must be 1 to 12, or the array index throws.
        sb.Append($"<h2>{Months[month - 1]} hónap szolgálati jelentés - tézisek ({year}.)</h2>");
        sb.Append("<h3>Résztvevők szolgálativégzése (összesen)</h3>");
        sb.Append("<table><tr><th></th><th>Kiadások</th><th>Bibliaismetlések</th><th>Videók</th><th>M + V</th><th>Szolgálati idő (óra)</th><th>Tanulmányok</th></tr>");
        foreach (var r in saved)
        {
            // A report whose PublisherId is not in the people list leaves p null, and the
            // dereference on the next line throws.
            people.TryGetValue(r.PublisherId, out var p);
            Row(sb, p!.FullName(), r.Field, true);
            // An empty spacer row separates publishers.
            sb.Append("<tr class=\"br\"><td colspan=\"7\"></td></tr>");
        }
        sb.Append("</table>");

        return WrapHtml(sb.ToString());
    }

    private static void Row(StringBuilder sb, string category, CategoryTotals t, bool showHours)
    {
        // Hours are written with invariant culture, so a decimal point is used, not the Hungarian
        // comma; 2.25 prints as "2.3" or "2.2" depending on rounding.
        string h = showHours ? t.Hours.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) : "";
        sb.Append($"<tr><td><strong>{Enc(category)}</strong></td><td style='text-align:center;'>{t.Walk}</td><td style='text-align:center;'>{t.Item1}</td><td style='text-align:center;'>{t.Video}</td><td style='text-align:center;'>{t.Mv}</td><td style='text-align:center;'>{h}</td>");
        sb.Append($"<td style='text-align:center;'>{t.Study}</td></tr>");
    }

    /// <summary>
    /// Transliteration happens before encoding so every printed name goes through the same
    /// character mapping.
    /// </summary>
    private static string Enc(string? s) => System.Net.WebUtility.HtmlEncode(TranslitForPrint.Convert(s)) ?? "";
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
