/*
 * Prints the congregation's assigned roles as HTML, with a heading and a table for each role
 * group. It reads people and role assignments from the repository and walks a fixed catalog of
 * groups and roles in order. For each role that has an assignment, it prints the role title next
 * to the names of the assigned person and the helpers. Each group with at least one row gets its
 * own page builder, and the list goes to HtmlPrintable.Paginate.
 */
using System.Text;
using System.Linq;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// Kiosztott gyülekezeti szolgálatok nyomtatható HTML — csoportosítva funkciónkénti sorokra.
/// Lapozás: <see cref="HtmlPrintable"/>.
/// </summary>
public static class CongregationRolesPrinter
{
    /// <summary>
    /// Fixed print order of groups and roles, the same keys and titles as the congregation roles
    /// page stores; each role key is matched against the assignments' RoleKey.
    /// </summary>
    private static readonly Group[] Groups =
    [
        new("🧑‍⚖️", "Vének Testületének Koordinátora", [
            new("VTK.Coordinator", "Vének Testületének Koordinátora"),
            new("VTK.PublicTalks", "Nyilvános előadások koordinátora"),
            new("VTK.Attendant", "Rendezésszolga"),
            new("VTK.AudioVideo", "Hang- és videótechnika koordinátor")]),
        new("🪪", "Titkár", [
            new("SEC.Secretary", "Titkár"),
            new("SEC.Reports", "Jelentésszolga"),
            new("SEC.Accounts", "Könyvelésszolga")]),
        new("🚪", "Szolgálatfelvigyázó", [
            new("SVC.Overseer", "Szolgálatfelvigyázó"),
            new("SVC.Literature", "Irodalomszolga"),
            new("SVC.Territory", "Területszolga")]),
        new("💬", "Összejövetelek", [
            new("MTG.LamOverseer", "Életünk és szolgálatunk összejövetel felvigyázója"),
            new("MTG.Counselor", "Segítő tanácsadó"),
            new("MTG.Watchtower", "Őrtorony-tanulmányozás-vezető")]),
        new("🏠", "Királyságterem", [
            new("KH.Committee", "Királyságterem fenntartási bizottsága"),
            new("KH.Maintenance", "Karbantartási koordinátor"),
            new("KH.Cleaning", "Takarítási koordinátor")]),
        new("⚙️", "Egyedi", [
            new("Custom.1", "", Custom: true),
            new("Custom.2", "", Custom: true),
            new("Custom.3", "", Custom: true)])
    ];

    public static async Task<string> BuildHtmlAsync(ICongregationRepository repo)
    {
        var names = (await repo.GetAllPeopleAsync().ConfigureAwait(false)).ToDictionary(p => p.Id, p => p.DisplayName);
        // When several assignments share a RoleKey, only the first one the repository returns is
        // used.
        var byRole = (await repo.GetAllCongregationRoleAssignmentsAsync().ConfigureAwait(false))
            .GroupBy(a => a.RoleKey)
            .ToDictionary(x => x.Key, x => x.First());

        // The person and the two helpers, those found by Id, in this order.
        string nameOf(CongregationRoleAssignment a) => string.Join(", ",
            new[] { a.PersonId, a.Helper1Id, a.Helper2Id }.Select(id => id is { } g && names.TryGetValue(g, out var nm) ? nm : null).OfType<string>());

        var page = new StringBuilder();
        var pages = new List<StringBuilder>();

        foreach (var g in Groups)
        {
            var rows = new List<(string Label, string Names)>();
            foreach (var role in g.Roles)
            {
                // Roles without any assignment are skipped.
                if (!byRole.TryGetValue(role.Key, out var a)) continue;
                // Ids that are null or not among people are dropped; a found person, no first
                // helper and a found second helper give "Person, Helper2".
                var name = nameOf(a);
                // An assignment whose ids resolve to no one is skipped as well.
                if (string.IsNullOrWhiteSpace(name)) continue;
                // A custom role carries its own title.
                rows.Add((role.Custom ? a.CustomTitle ?? "" : role.Title, name));
            }

            // A group with no printable rows gets no heading and no page.
            if (rows.Count == 0) continue;

            // The icon is inserted as is; only the title is HTML-encoded.
            page.Append($"<h1>{g.Icon} {System.Net.WebUtility.HtmlEncode(g.Title)}</h1>");

            var tableStyle = "width:97%; margin-top:0";
            page.Append($"<table style='{tableStyle}'><tbody>");
            // Rows alternate between the r1e and r1o classes, starting with r1e.
            bool odd = false;
            foreach (var (label, who) in rows)
            {
                var rowClass = odd ? "r1o" : "r1e";
                page.Append($"<tr class='{rowClass}'><td>{System.Net.WebUtility.HtmlEncode(label)}</td><td class=\"n1\">{System.Net.WebUtility.HtmlEncode(who)}</td></tr>");
                odd = !odd;
            }
            page.Append("</tbody></table>");
            page.Append("<div style='height:auto'></div>");

            // Each printed group becomes its own entry in the page list, and a fresh builder takes
            // over.
            pages.Add(page);

            page = new StringBuilder();
        }

        pages.Add(page);

        return HtmlPrintable.Paginate(pages, "r3");
    }

    /// <summary>
    /// Custom marks the slots whose printed title comes from the assignment's CustomTitle instead
    /// of Title.
    /// </summary>
    private sealed record Role(string Key, string Title, bool Custom = false);
    /// <summary>
    /// One printed group: the heading icon, the heading title and its roles in print order.
    /// </summary>
    private sealed record Group(string Icon, string Title, Role[] Roles);
}
