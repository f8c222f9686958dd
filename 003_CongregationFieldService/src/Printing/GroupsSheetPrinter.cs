/*
 * Builds an HTML sheet of the people eligible for public witnessing, grouped by service group.
 * Groups are listed by name, and a final section holds the eligible people who have no group. Each
 * section has a heading with its member count, the group's weekly meeting times when asked for,
 * and a table of names. Every name is escaped with IndexPrinter.H, and the whole sheet goes to
 * HtmlPrintable.Paginate as one block.
 */
using System.Text;
using Congregation.Core.Printing;
using Congregation.Core.Storage;
using Congregation.FieldService.Storage;

namespace Congregation.FieldService.Printing;

/// <summary>
/// Builds the field-service groups sheet.
/// </summary>
public static class GroupsSheetPrinter
{
    /// <summary>
    /// The array is indexed by (int)DayOfWeek, so it must start with Sunday, which is 0.
    /// </summary>
    private static readonly string[] DayNames = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];

    /// <summary>
    /// The public-witnessing sheet: per service group the members who take part in public
    /// witnessing, with the group's weekly meeting times when <paramref name="withMeetingTimes"/>.
    /// </summary>
    public static async Task<string> BuildHtmlAsync(ICongregationRepository repo, bool withMeetingTimes)
    {
        var eligibility = await FieldServiceEligibility.LoadAsync(repo);
        var people = (await repo.GetAllPeopleAsync()).Where(p => eligibility.PublicWitnessingIds.Contains(p.Id)).ToList();
        var times = await repo.GetAllFieldServiceMeetingTimesAsync();
        var sb = new StringBuilder("<h1>Közterületi tanúskodás</h1>");
        // Id is cast to Guid? so that the appended (null, name) tuple has the same type; this null
        // entry collects people whose ServiceGroupId is null.
        foreach (var (id, name) in (await repo.GetAllServiceGroupsAsync()).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                     .Select(g => ((Guid?)g.Id, g.Name)).Append((null, "Csoport nélkül")))
        {
            var members = people.Where(p => p.ServiceGroupId == id).Select(p => p.DisplayName).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
            // Only the no-group section is dropped when it is empty; a real group is printed even
            // with 0 members.
            if (members.Count == 0 && id is null)
                continue;
            sb.Append($"<h3>{IndexPrinter.H(name)} — {members.Count} fő</h3>");
            // Only real groups get meeting times: every time whose GroupIds contains the group,
            // ordered by day and then start, for example "Monday 9:30" with H:mm and no leading
            // zero.
            if (withMeetingTimes && id is { } groupId)
                sb.Append("<div>").Append(IndexPrinter.H(string.Join(", ", times.Where(t => t.GroupIds?.Contains(groupId) == true)
                    .OrderBy(t => t.DayOfWeek).ThenBy(t => t.StartTime).Select(t => $"{DayNames[(int)t.DayOfWeek]} {t.StartTime:H:mm}")))).Append("</div>");
            sb.Append("<table>").Append(string.Concat(members.Select(m => $"<tr><td>{IndexPrinter.H(m)}</td></tr>"))).Append("</table>");
        }
        return HtmlPrintable.Paginate([sb]);
    }
}
