/*
 * Builds the printable field-service plan for every circuit overseer visit that overlaps a date
 * range. For each visit it writes a heading and up to three tables: field service meetings with
 * their place, outreach calls, and lunches. Pages are split by hand: Need keeps a running height
 * estimate against PageBody and starts a new StringBuilder before a block that would overflow. All
 * collected pages then go to HtmlPrintable.Paginate. Plan entries store only a weekday, and each
 * is shown with the actual date that weekday falls on during the visit.
 */
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// Field ministry planning print: the circuit overseer's field service and
/// outreach schedule for a date range.
/// </summary>
public static class CircuitOverseerFieldSchedulePrinter
{
    /// <summary>
    /// These are estimated heights in one unit per page, not measured ones. For example, a
    /// three-row table costs 18 + 12 × 3 + 5 = 59.
    /// </summary>
    private const double PageBody = 730.0;
    private const double TitleCost = 34.0;
    private const double Pad = 5.0;
    private const double LineH = 12.0;
    private const double VisitHeaderCost = 20.0;
    private const double TableHeaderCost = 18.0;

    private static readonly System.Globalization.CultureInfo Hu =
        System.Globalization.CultureInfo.GetCultureInfo("hu-HU");

    /// <summary>
    /// Every circuit-overseer visit that overlaps <paramref name="from"/>–<paramref name="to"/>: its
    /// field-service meetings with their place, the outreach and the lunches, day by day.
    /// </summary>
    public static async Task<string> BuildHtmlAsync(ICongregationRepository repo, DateOnly from, DateOnly to)
    {
        var people = (await repo.GetAllPeopleAsync().ConfigureAwait(false)).ToDictionary(p => p.Id);
        var profile = await repo.GetCongregationProfileAsync().ConfigureAwait(false);
        // A visit without EndDate counts as one day. A visit is kept when its start is on or
        // before to and its end is on or after from.
        var visits = (await repo.GetAllCongregationEventsAsync().ConfigureAwait(false))
            .Where(e => e.Type == CongregationEventType.CircuitOverseerVisit && e.StartDate <= to && (e.EndDate ?? e.StartDate) >= from)
            .OrderBy(e => e.StartDate).ToList();
        // Returns an empty string for a null id or an unknown person.
        string name(Guid? id) => id is { } g && people.TryGetValue(g, out var p) ? p.DisplayName : "";
        // The Kingdom Hall flag takes precedence over the host id. An address is appended after a
        // dash only when it is not blank.
        string place(Guid? id, bool kingdomHall) => kingdomHall
            ? "Királyságterem" + (string.IsNullOrWhiteSpace(profile?.KingdomHallAddress) ? "" : " — " + profile.KingdomHallAddress)
            : id is { } g && people.TryGetValue(g, out var p) ? p.DisplayName + (string.IsNullOrWhiteSpace(p.Address) ? "" : " — " + p.Address) : "";

        var pages = new List<StringBuilder>();
        var page = new StringBuilder();
        double used = 0;
        void Need(double cost)
        {
            // The used > 0 test stops a block taller than a page from leaving an empty page
            // behind; such a block simply overflows the fresh page.
            if (used > 0 && used + cost > PageBody) { pages.Add(page); page = new StringBuilder(); used = 0; }
            used += cost;
        }
        void Table(string[] head, List<string[]> rows)
        {
            // An empty table is dropped entirely, header included, and uses no height.
            if (rows.Count == 0) return;
            // The whole table is reserved at once, so the estimate never splits it across pages.
            Need(TableHeaderCost + LineH * rows.Count + Pad);
            page.Append("<table><tr>").Append(string.Concat(head.Select(h => $"<th>{IndexPrinter.H(h)}</th>"))).Append("</tr>");
            foreach (var r in rows)
                page.Append("<tr>").Append(string.Concat(r.Select(c => $"<td>{IndexPrinter.H(c)}</td>"))).Append("</tr>");
            page.Append("</table>");
        }

        Need(TitleCost);
        page.Append($"<h1>Körzetfelvigyázói látogatás — szolgálati terv</h1><div>{IndexPrinter.H(profile?.Name)}</div>");
        // Even with no visits, the title and this message still form one page.
        if (visits.Count == 0) page.Append("<p>Nincs látogatás ebben az időszakban.</p>");
        foreach (var v in visits)
        {
            var end = v.EndDate ?? v.StartDate;
            // The day list is inclusive. Math.Max keeps at least one day even when EndDate
            // precedes StartDate.
            var days = Enumerable.Range(0, Math.Max(1, end.DayNumber - v.StartDate.DayNumber + 1)).Select(v.StartDate.AddDays).ToList();
            // Finds the first visit day with that weekday and formats it with the Hungarian month
            // and day names. If no visit day matches, only the day name is printed.
            string day(DayOfWeek d) => days.FirstOrDefault(x => x.DayOfWeek == d) is var x && x != default
                ? x.ToString("MMMM d. (dddd)", Hu) : Hu.DateTimeFormat.GetDayName(d);
            Need(VisitHeaderCost);
            page.Append($"<h2>{IndexPrinter.H(v.StartDate.ToString("yyyy. MMMM d.", Hu))} – {IndexPrinter.H(end.ToString("MMMM d.", Hu))}: "
                + $"{IndexPrinter.H(string.Join(" és ", new[] { v.CircuitOverseerName, v.CircuitOverseerSpouseName }.Where(n => !string.IsNullOrWhiteSpace(n))))}</h2>");
            // Entries sort by where their weekday falls within the visit, then by time. A weekday
            // absent from the visit gets index -1 and sorts first. A null plan counts as empty.
            Table(["Nap", "Idő", "Helyszín"], [.. (v.FieldServicePlan ?? []).OrderBy(s => days.FindIndex(d => d.DayOfWeek == s.Day)).ThenBy(s => s.Time)
                .Select(s => new[] { day(s.Day), s.Time.ToString("H:mm"), place(s.HostId, s.HostIsKingdomHall) })]);
            Table(["Nap", "Idő", "Kivel", "Látogatás", "Kísérő", "Meglátogatott"], [.. (v.OutreachPlan ?? []).OrderBy(s => days.FindIndex(d => d.DayOfWeek == s.Day)).ThenBy(s => s.Time)
                .Select(s => new[] { day(s.Day), s.Time.ToString("H:mm"), s.With == CoOutreachWith.Spouse ? "feleségével" : "körzetfelvigyázóval",
                    s.Type == CoOutreachType.Pastoral ? "pásztorlátogatás" : "újralátogatás / tanulmányozás", name(s.CompanionId), name(s.TargetId) })]);
            // Lunch entries with no person assigned are left out.
            Table(["Nap", "Ebéd"], [.. (v.LunchPlan ?? []).Where(l => l.PersonId is not null).OrderBy(l => days.FindIndex(d => d.DayOfWeek == l.Day))
                .Select(l => new[] { day(l.Day), name(l.PersonId) })]);
        }
        // The last page is always added, even when it holds only the title.
        pages.Add(page);
        return HtmlPrintable.Paginate(pages);
    }
}
