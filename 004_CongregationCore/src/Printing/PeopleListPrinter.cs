/*
 * Builds a printable HTML list of people. They are sorted by display name, ignoring case under the
 * current culture, and split into tables of 40 rows. Each table becomes one page for
 * HtmlPrintable.Paginate. Service group names are loaded once into a lookup by id. The privilege
 * and pioneer columns appear only when withPrivileges is set.
 */
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>Személyek listája: név szerint rendezve, lapszakasz 40 soronként.</summary>
public static class PeopleListPrinter
{
    private const int RowsPerPage = 40;

    public static async Task<string> BuildHtmlAsync(ICongregationRepository repo, bool withPrivileges, bool includeInactive)
    {
        var groups = (await repo.GetAllServiceGroupsAsync().ConfigureAwait(false)).ToDictionary(g => g.Id, g => g.Name);
        // Without includeInactive, only active people who are not removed are kept; with it,
        // everyone is listed, removed people included.
        var people = (await repo.GetAllPeopleAsync().ConfigureAwait(false))
            .Where(p => includeInactive || (p.Status == PersonStatus.Active && !p.IsRemoved))
            .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();

        var pages = new List<StringBuilder>();
        // For example, 85 people give pages of 40, 40 and 5 rows. Every page repeats the header
        // row, but only the first carries the title with the total count.
        foreach (var chunk in people.Chunk(RowsPerPage))
        {
            var sb = new StringBuilder();
            if (pages.Count == 0) sb.Append($"<h1>Személyek listája ({people.Count} fő)</h1>");
            sb.Append("<table><thead><tr><th>Név</th><th>Csoport</th><th>Telefon</th><th>E-mail</th>");
            if (withPrivileges) sb.Append("<th>Kiváltság</th><th>Úttörő</th>");
            sb.Append("</tr></thead><tbody>");
            foreach (var p in chunk)
            {
                // A person with no group, or whose group id is not among the loaded groups, gets
                // an empty cell.
                var group = p.ServiceGroupId is { } g && groups.TryGetValue(g, out var gn) ? gn : "";
                // The mobile number is shown when present, otherwise the other phone number.
                sb.Append($"<tr><td class=\"n1\">{IndexPrinter.H(p.DisplayName)}</td><td>{IndexPrinter.H(group)}</td><td>{IndexPrinter.H(p.MobilePhone ?? p.PhoneNumber)}</td><td>{IndexPrinter.H(p.Email)}</td>");
                if (withPrivileges) sb.Append($"<td>{Privilege(p.Privilege)}</td><td>{Pioneer(p.PioneerStatus)}</td>");
                sb.Append("</tr>");
            }
            pages.Add(sb.Append("</tbody></table>"));
        }
        return HtmlPrintable.Paginate(pages);
    }

    /// <summary>
    /// Values not matched here print as an empty cell; Pioneer below does the same.
    /// </summary>
    private static string Privilege(CongregationPrivilege p) => p switch
    {
        CongregationPrivilege.Elder => "Vén",
        CongregationPrivilege.MinisterialServant => "Kisegítőszolga",
        CongregationPrivilege.Publisher => "Hírnök",
        CongregationPrivilege.UnbaptizedPublisher => "Megkereszteletlen hírnök",
        _ => "",
    };

    private static string Pioneer(PioneerStatus p) => p switch
    {
        PioneerStatus.RegularAuxiliary => "Folyamatos kisegítő úttörő",
        PioneerStatus.Regular => "Általános úttörő",
        PioneerStatus.Special => "Különleges úttörő",
        _ => "",
    };
}
