/*
 * Builds the territory assignment record as printable HTML. People, assignments and territories
 * are each read once, and assignments are grouped by territory id. Territories are printed 20 to a
 * page, with the title only on the first page. Each row shows the territory number with its name
 * below, the latest return date, and four assignment columns.
 */
using System.Text;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// Területkiutalási nyilvántartó lap (S-13): területenként az utolsó négy kiutalás (ki, mikor
/// kapta meg, mikor hozta vissza), lapszakasz 20 területenként.
/// </summary>
public static class TerritoryRecordPrinter
{
    private const int TerritoriesPerPage = 20, Columns = 4;

    public static async Task<string> BuildHtmlAsync(ICongregationRepository repo)
    {
        var people = (await repo.GetAllPeopleAsync().ConfigureAwait(false)).ToDictionary(p => p.Id, p => p.DisplayName);
        var assignments = (await repo.GetAllTerritoryAssignmentsAsync().ConfigureAwait(false)).ToLookup(a => a.TerritoryId);
        // Numeric territory numbers sort as numbers, the rest after them as text.
        var territories = (await repo.GetAllTerritoriesAsync().ConfigureAwait(false))
            .OrderBy(t => int.TryParse(t.Number, out var n) ? n : int.MaxValue).ThenBy(t => t.Number, StringComparer.CurrentCultureIgnoreCase).ToList();

        var pages = new List<StringBuilder>();
        foreach (var chunk in territories.Chunk(TerritoriesPerPage))
        {
            var sb = new StringBuilder();
            if (pages.Count == 0) sb.Append("<h1>Területkiutalási nyilvántartó lap</h1>");
            sb.Append("<table><thead><tr><th>Terület száma</th><th>Utoljára bejárva</th>");
            for (var i = 0; i < Columns; i++) sb.Append("<th>Kiutalva (név, kiadva – visszahozva)</th>");
            sb.Append("</tr></thead><tbody>");
            foreach (var t in chunk)
            {
                // A territory with no assignments gets an empty group from the lookup, so its row
                // prints blank cells instead of failing.
                var list = assignments[t.Id].OrderBy(a => a.DateOut).ToList();
                // This is the latest return date among returned assignments; when none is
                // returned, Max yields null and the cell stays empty.
                var last = list.Where(a => a.DateReturned is not null).Select(a => a.DateReturned).Max();
                sb.Append($"<tr><td class=\"n1\">{IndexPrinter.H(t.Number)}{(string.IsNullOrWhiteSpace(t.Name) ? "" : "<br>" + IndexPrinter.H(t.Name))}</td><td>{last:yyyy.MM.dd.}</td>");
                // These are the four latest by date out. With six assignments, the 3rd to 6th are
                // shown, oldest on the left; fewer than four leave blank cells after them.
                var shown = list.TakeLast(Columns).ToList();
                for (var i = 0; i < Columns; i++)
                {
                    if (i >= shown.Count) { sb.Append("<td></td>"); continue; }
                    var a = shown[i];
                    // An unknown person id prints no name, and an assignment not yet returned
                    // shows nothing after the dash.
                    sb.Append($"<td>{IndexPrinter.H(people.GetValueOrDefault(a.PersonId, ""))}<br>{a.DateOut:yyyy.MM.dd.} – {a.DateReturned:yyyy.MM.dd.}</td>");
                }
                sb.Append("</tr>");
            }
            pages.Add(sb.Append("</tbody></table>"));
        }
        return HtmlPrintable.Paginate(pages);
    }
}
