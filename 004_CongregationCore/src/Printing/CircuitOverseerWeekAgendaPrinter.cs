/*
 * Builds the printable HTML agenda for a circuit overseer visit week between two dates. It loads
 * people, the congregation name, both meeting schedules, events and field-service assignments from
 * the repository. Each visit event and the weekend becomes an entry of text lines, and the entries
 * are sorted by date and time. The entries are then laid out on pages against a fixed height
 * budget. A local helper closes and collects the page builders and shares the used-height and
 * per-page counters with the layout loop. The finished list goes to HtmlPrintable.Paginate.
 */
using System.Globalization;
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// Egy körlátogatási munkahét szolgálati beosztása nyomtatható HTML-ként, lapokra bontva (<see cref="HtmlPrintable"/>).
/// </summary>
public static class CircuitOverseerWeekAgendaPrinter
{
    private static readonly CultureInfo Hu = CultureInfo.GetCultureInfo("hu-HU");

    /// <summary>
    /// Height budget of one printed page, in the same abstract units as the costs below; the first
    /// page spends TitleCost of it on the title.
    /// </summary>
    private const double PageBody = 730;
    private const double TitleCost = 40, Pad = 8, LineH = 12;
    private const double VisitHeaderCost = 26, TableHeaderCost = 22;

    public static async Task<string> BuildHtmlAsync(
        ICongregationRepository repo, DateOnly from, DateOnly to)
    {
        // Keyed by Id so that conductors can be looked up; ToDictionary throws if two people share
        // an Id.
        var people = (await repo.GetAllPeopleAsync().ConfigureAwait(false)).ToDictionary(p => p.Id);
        var congName = (await repo.GetCongregationProfileAsync().ConfigureAwait(false))?.Name ?? "";
        var midweek = await repo.FindCongregationMeetingScheduleAsync(EventType.MidweekMeeting).ConfigureAwait(false);
        var weekend = await repo.FindCongregationMeetingScheduleAsync(EventType.WeekendMeeting).ConfigureAwait(false);

        // A midweek time exists only when the midweek schedule is active and has a start time;
        // otherwise no visits are listed.
        var midweekTime = midweek is { IsActive: true, StartTime: { } mt } ? mt : (TimeOnly?)null;
        var midweekDow = midweek?.DayOfWeek ?? DayOfWeek.Thursday;
        var weekendTime = weekend is { IsActive: true, StartTime: { } wt } ? wt : (TimeOnly?)null;

        // Only events that start within the range, both ends inclusive, are kept, so a visit
        // starting before from is not listed.
        var events = (await repo.GetAllCongregationEventsAsync().ConfigureAwait(false))
            .Where(e => e.StartDate >= from && e.StartDate <= to).ToList();
        var schedule = await repo.GetFieldServiceAssignmentsInRangeAsync(from, to).ConfigureAwait(false);

        var visits = new List<(DateOnly Date, TimeOnly T, string Circuit, List<string> Lines)>();

        if (midweekTime.HasValue)
        {
            foreach (var ev in events.Where(e => e.Type == CongregationEventType.CircuitOverseerVisit).OrderBy(e => e.StartDate))
            {
                var d = ev.StartDate;

                // Every field-service meeting on the visit's first day becomes one line under the
                // date heading, ordered by start time, with its conductor.
                var tables = schedule.Where(s => s.Date == d).OrderBy(s => s.StartTime).ToList();
                // The heading uses hu-HU day and month names, and each session line that follows
                // reads like "9:30 — Name".
                var lines = new List<string> { d.ToString("dddd, MMMM d.", Hu) };
                foreach (var s in tables)
                    lines.Add(s.StartTime.ToString("H:mm") + (s.ConductorId is { } c && people.TryGetValue(c, out var p) ? " — " + p.DisplayName : ""));
                // The midweek meeting time only serves as the sort key among entries on the same
                // date.
                visits.Add((d, midweekTime.Value, ev.CircuitOverseerName ?? "", lines));
            }
        }

        if (weekendTime.HasValue)
        {
            // Steps forward to the first Sunday on or after from, and stays put if from is already
            // a Sunday; a Wednesday start gives the Sunday four days later.
            var wd = from;
            while (wd.DayOfWeek != DayOfWeek.Sunday) wd = wd.AddDays(1);
            // The Saturday before that Sunday; when from is itself a Sunday, this day lies before
            // the range but is still printed.
            var satAfter = wd.AddDays(-1);
            // wd is never before from, so in effect this only checks that the Sunday is on or
            // before to.
            if (wd >= from && wd <= to)
                visits.Add((wd, weekendTime.Value, "", new List<string> { satAfter.ToString("dddd, MMMM d.", Hu), wd.ToString("dddd, MMMM d.", Hu) }));
        }

        // Sorting before grouping keeps the GroupBy below in date order, because GroupBy keeps the
        // order in which keys are first seen.
        visits = visits.OrderBy(v => v.Date).ThenBy(v => v.T).ToList();

        // LAPOZÁS
        var page = new StringBuilder();
        var pages = new List<StringBuilder>();
        var used = 0.0; var visitsOnPage = 0; var firstPage = true;
        // Stores the current page if it has content, starts an empty one and resets the counters;
        // only the first call writes the congregation title and range and charges TitleCost.
        void newPage()
        {
            if (page.Length > 0) pages.Add(page);
            page = new StringBuilder(); used = 0; visitsOnPage = 0;
            if (firstPage)
            {
                page.Append($"<h1>{System.Net.WebUtility.HtmlEncode(congName)}</h1>");
                page.Append($"<h2>{from:yyyy. MMMM d.} – {to:MMMM d.}</h2>");
                used = TitleCost;
                firstPage = false;
            }
        }

        newPage();

        foreach (var group in visits.GroupBy(v => v.Date))
        {
            // Reserves room for the visit header (only when the page already holds a visit), a
            // table header, padding and two lines before a date starts; with a visit on the page
            // that is 26 + 22 + 8 + 24 = 80, so more than 650 used forces a new page.
            if (used + (visitsOnPage > 0 ? VisitHeaderCost : 0) + TableHeaderCost + Pad + 2 * LineH > PageBody)
                newPage();

            // The first date on a page is not charged a header cost.
            var pre = visitsOnPage == 0 ? 0 : VisitHeaderCost; used += pre;
            page.Append("<div class='row' style='display:flex; gap:6px; align-items:baseline; margin-top:5px;'><h3 style='min-width: 110px;'>LÁTOGATÁS</h3><span>");
            foreach (var v in group)
            {
                // An entry costs 22 + 8 + 12 per line, so a heading with two sessions costs 66;
                // when it does not fit, the open row is closed, and then reopened on the fresh
                // page so the markup stays balanced.
                if (used + TableHeaderCost + Pad + v.Lines.Count * LineH > PageBody)
                { page.Append("</span></div>"); newPage();
                  page.Append("<div class='row' style='display:flex; gap:6px; align-items:baseline; margin-top:5px;'><h3 style='min-width: 110px;'>LÁTOGATÁS</h3><span>"); }
                page.Append("<div>");
                foreach (var line in v.Lines) page.Append($"{System.Net.WebUtility.HtmlEncode(line)}<br>");
                page.Append("</div>");
                used += TableHeaderCost + Pad + v.Lines.Count * LineH;
                visitsOnPage++;
            }
            page.Append("</span></div>");
        }
        // The last page is added here, because newPage only stores the page it replaces.
        pages.Add(page);

        return HtmlPrintable.Paginate(pages);
    }
}
