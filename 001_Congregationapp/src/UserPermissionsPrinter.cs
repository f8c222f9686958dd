/*
 * Builds a standalone HTML page that shows each shared person's access level for every controlled
 * menu entry, with people sorted by last name (or display name) and entries grouped by menu
 * section. It first loads the people and the congregation profile from the repository. It then
 * builds one key-to-level map per person, in the same order as the column headers, and writes the
 * table row by row, reading those maps by column position. An inline script scales the grid down
 * so it fits the fixed landscape page box.
 */
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Permissions;
using Congregation.Core.Storage;

namespace Congregation.App;

// Felhasználói jogosultságok nyomtatható HTML táblázata: a közös
// személyek vezetéknév szerint rendezve, menüpontonként a hozzáférési szinttel.
// A táblázat szükség esetén kicsinyítve elfér egy fekvő A4-es oldalon.
public static class UserPermissionsPrinter
{
    public static async Task<string> BuildHtmlAsync(ICongregationRepository repo)
    {
        var allPeople = await repo.GetAllPeopleAsync().ConfigureAwait(false);
        var profile = await repo.GetCongregationProfileAsync().ConfigureAwait(false);
        var name = profile?.Name ?? "";
        var people = allPeople
            .Where(p => p.IsSharedPerson)
            .OrderBy(p => p.LastName ?? p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // perUser[i] belongs to people[i], and the cells later read it by index, so both lists
        // must keep the same order and length.
        var perUser = new List<Dictionary<string, MenuAccessLevel>>();
        foreach (var p in people)
        {
            var grant = await repo.FindGlobalPermissionGrantAsync(p.Id).ConfigureAwait(false);
            // Admins get Edit on every controlled entry. A null grant or a non-admin grant falls
            // through to the appointment-based effective permissions.
            if (grant?.IsAdmin == true)
            {
                perUser.Add(MenuCatalog.Controlled.ToDictionary(e => e.Key, _ => MenuAccessLevel.Edit));
            }
            else
            {
                perUser.Add(await AppointmentPermissions.EffectiveForPersonAsync(repo, p.Id).ConfigureAwait(false));
            }
        }

        var body = new StringBuilder();
        body.Append("<!DOCTYPE html><html lang=\"hu\"><head><meta charset=\"utf-8\"><style>")
            .Append("*{font-family:'Segoe UI',Arial,sans-serif;box-sizing:border-box}html,body{margin:0;padding:0;color:#222}")
            .Append("@page{size:A4 landscape;margin:0}")
            .Append("#page{width:1122px;height:793px;overflow:hidden;padding:12px}")
            .Append(".hd{display:flex;justify-content:space-between;align-items:baseline;margin-bottom:8px}")
            .Append(".hd .t{font-weight:bold;font-size:18px}.hd .c{font-weight:bold;font-size:16px}")
            .Append("#grid{transform-origin:top left}")
            .Append("table{border-collapse:collapse;width:100%}")
            .Append("th,td{padding:2px 6px;font-size:11px;border-bottom:1px solid #e2e2e2}")
            .Append("th{vertical-align:bottom;text-align:center;font-weight:normal}th.m{text-align:left}")
            .Append("td.m{text-align:left}td.v{text-align:center}")
            .Append(".sec td{font-weight:bold;font-size:12px;border-bottom:2px solid #333;padding-top:8px}")
            .Append(".none{color:#999}.view{color:#C77F1A}.edit{color:#1F8A4C;font-weight:bold}")
            .Append("</style></head><body><div id=\"page\">");
        body.Append("<div class=\"hd\"><span class=\"t\">Felhasználó jogosultságai</span><span class=\"c\">")
            .Append(Html(name))
            .Append("</span></div>");
        body.Append("<div id=\"grid\"><table>");
        body.Append("<tr><th class=\"m\"></th>");
        foreach (var p in people)
        {
            body.Append("<th>").Append(Html(HeaderName(p))).Append("</th>");
        }

        body.Append("</tr>");
        foreach (var section in MenuCatalog.Sections)
        {
            var entries = MenuCatalog.Controlled
                .Where(e => e.Section == section && e.Key != "Print")
                .ToList();
            if (entries.Count == 0)
            {
                continue;
            }

            body.Append("<tr class=\"sec\"><td class=\"m\">").Append(Html(section)).Append("</td>");
            for (var i = 0; i < people.Count; i++)
            {
                // The empty cells give the section heading row as many columns as the data rows.
                body.Append("<td></td>");
            }

            body.Append("</tr>");
            foreach (var entry in entries)
            {
                body.Append("<tr><td class=\"m\">").Append(Html(entry.Title)).Append("</td>");
                for (var i = 0; i < people.Count; i++)
                {
                    // A key missing from a person's map falls back to MenuCatalog.DefaultLevel.
                    // Any level other than View or Edit is shown as "Nincs".
                    var level = perUser[i].GetValueOrDefault(entry.Key, MenuCatalog.DefaultLevel);
                    var (cls, text) = level switch
                    {
                        MenuAccessLevel.View => ("view", "Megtekintés"),
                        MenuAccessLevel.Edit => ("edit", "Szerkesztés"),
                        _ => ("none", "Nincs"),
                    };
                    body.Append("<td class=\"v ").Append(cls).Append("\">").Append(text).Append("</td>");
                }

                body.Append("</tr>");
            }
        }

        body.Append("</table></div>");
        body.Append("</div><script>(function(){var p=document.getElementById('page'),g=document.getElementById('grid');")
            .Append("var s=Math.min(1,(p.clientHeight-60)/g.scrollHeight,(p.clientWidth-24)/g.scrollWidth);")
            .Append("if(s<1){g.style.transform='scale('+s+')';g.style.width=(100/s)+'%';}})();</script></body></html>");
        return body.ToString();
    }

    private static string Html(string s)
    {
        // The ampersand is replaced first so the entities added for < and > are not escaped again.
        // A null input yields empty text.
        return (s ?? "")
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");
    }

    internal static string HeaderName(Person p)
    {
        // The "LastName FirstName" form is used only when both parts have visible text. Otherwise
        // the display name is returned.
        if (string.IsNullOrWhiteSpace(p.LastName) || string.IsNullOrWhiteSpace(p.FirstName))
        {
            return p.DisplayName;
        }

        return p.LastName + " " + p.FirstName;
    }
}
