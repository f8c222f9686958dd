/*
 * Prints the field-service groups as HTML rows, each with a group heading beside a two-column
 * table, optionally followed by a summary table. It loads people and groups from the repository
 * and picks each group's members by group Id and status. Rows are built as "label — value" strings
 * in one shared list, then split back into table cells. All output goes into a single builder,
 * passed to HtmlPrintable.Paginate as one page entry.
 */
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// Terepszolgálat csoportok HTML — csoportonként név + tagok, csoport fejsorok, összesítés.
/// Lapozás: <see cref="HtmlPrintable"/>.
/// </summary>
public static class FieldServiceGroupsPrinter
{
    /// <summary>
    /// Prints one block per service group, ordered by name ignoring case, with member counts and
    /// names, and with <paramref name="withSummary"/> a closing summary of all groups.
    /// </summary>
    public static async Task<string> BuildHtmlAsync(
        ICongregationRepository repo,
        bool withPrivileges = false,
        bool withSummary = true,
        bool includeInactive = false)
    {
        var people = await repo.GetAllPeopleAsync().ConfigureAwait(false);
        var groups = await repo.GetAllServiceGroupsAsync().ConfigureAwait(false);

        var sb = new StringBuilder();
        // Holds the "label — value" strings of the current table; it is cleared before each group
        // and again before the summary.
        var lines = new List<string>();

        void addCount(string label, int count)
        {
            // The " — " separator is what the row loops split on to get the label cell and the
            // value cell.
            lines.Add(label + " — " + count.ToString());
        }

        void addPrivileges(List<Person> members)
        {
            addCount("Vének", members.Count(p => p.Privilege == CongregationPrivilege.Elder));
            addCount("Kisegítőszolgák", members.Count(p => p.Privilege == CongregationPrivilege.MinisterialServant));
            // Pioneer status is counted apart from privilege, so one person can appear in two of
            // these rows.
            addCount("Általános úttörők", members.Count(p => p.PioneerStatus == PioneerStatus.Regular));
        }

        // Gathers the members of every printed group for the summary, so people who belong to none
        // of the listed groups are never counted.
        var printed = new List<Person>();
        foreach (var g in groups
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            lines.Clear();
            // Inactive people are left out unless includeInactive is set.
            var members = people
                .Where(p => p.ServiceGroupId == g.Id && (includeInactive || p.Status == PersonStatus.Active))
                .ToList();
            printed.AddRange(members);
            var memberNames = members
                .Select(p => p.DisplayName)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            lines.Add($"{g.Name} — {members.Count} fő");

            if (withPrivileges) addPrivileges(members);

            if (memberNames.Count > 0) lines.Add($"Körök — {string.Join(", ", memberNames)}");

            // Ha nem nyomtatjuk ki az összesítést, akkor csak az adati táblát szélesítjük ki
            var tableStyle = withSummary ? "width:97%; margin-top:0" : "flex:1; min-width:0";
            // Without the summary, the heading also gets flex:0 0 auto, which keeps it at its
            // natural width beside the stretched table.
            sb.Append($"<div class='row' style='display:flex; gap:6px; align-items:baseline; margin-top:5px;'><h3 style='min-width: 110px;{(withSummary ? "" : "flex:0 0 auto")}'>{System.Net.WebUtility.HtmlEncode(g.Name)}</h3><table style='{tableStyle}'><tbody>");
            foreach (var line in lines)
            {
                var parts = line.Split(new[] { " — " }, StringSplitOptions.None);
                // Lines without the separator produce no row.
                if (parts.Length < 2) continue;
                sb.Append($"<tr><td style='width:220px;'><b>{System.Net.WebUtility.HtmlEncode(parts[0])}</b></td><td>{System.Net.WebUtility.HtmlEncode(parts[1])}</td></tr>");
            }
            sb.AppendLine("</tbody></table></div>");
        }

        if (withSummary)
        {
            lines.Clear();
            // Counts all groups, including those with no members.
            lines.Add($"Csoportok — {groups.Count}");
            lines.Add($"Tagok — {printed.Count} fő");
            if (withPrivileges) addPrivileges(printed);
            sb.Append("<h3>Összesítés</h3><table style='width:97%; margin-top:0'><tbody>");
            foreach (var parts in lines.Select(l => l.Split(" — ")))
                sb.Append($"<tr><td style='width:220px;'><b>{System.Net.WebUtility.HtmlEncode(parts[0])}</b></td><td>{System.Net.WebUtility.HtmlEncode(parts[1])}</td></tr>");
            sb.AppendLine("</tbody></table>");
        }

        return HtmlPrintable.Paginate(new List<StringBuilder> { sb });
    }
}
