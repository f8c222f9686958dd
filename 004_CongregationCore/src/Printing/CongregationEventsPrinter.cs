/*
 * Builds a printable HTML list of the congregation events that overlap a date range, sorted by
 * start date and time. Each event is rendered as a title followed by encoded detail lines. A
 * running height estimate decides where pages break, and every page starts with the congregation
 * name and range. The pages go to HtmlPrintable.Paginate with the r3e class.
 */
using System.Globalization;
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// A gyülekezet eseménye(i) időszakát összefoglaló nyomtatható HTML lista.
/// Lapozás: <see cref="HtmlPrintable"/>.
/// </summary>
public static class CongregationEventsPrinter
{
    private static readonly CultureInfo Hu = CultureInfo.GetCultureInfo("hu-HU");
    private const double PageBody = 735;
    private const double TitleCost = 52, HeaderCost = 30, Pad = 9, LineH = 13;

    public static async Task<string> BuildHtmlAsync(
        ICongregationRepository repo, DateOnly from, DateOnly to)
    {
        // An event is listed when any of its days falls in the range.
        var evs = (await repo.GetAllCongregationEventsAsync().ConfigureAwait(false))
            .Where(e => e.StartDate <= to && (e.EndDate ?? e.StartDate) >= from);
        var gsById = (await repo.GetAllServiceGroupsAsync().ConfigureAwait(false)).ToDictionary(gg => gg.Id, gg => gg.Name);
        var congName = (await repo.GetCongregationProfileAsync().ConfigureAwait(false))?.Name ?? "";

        // The filter above is an overlap test in which a missing end date means a single day, so
        // an event running from two days before from to the day after is listed; events with no
        // start time sort ahead of timed ones on the same day.
        var rows = evs.OrderBy(e => e.StartDate).ThenBy(e => e.StartTime).ToList();

        var page = new StringBuilder();
        var pages = new List<StringBuilder>();
        var used = 0.0; var firstPage = true;
        // The header is drawn when the next event finds the page empty, so every page gets one,
        // and its height is not counted in used.
        void newPage() { if (page.Length > 0) pages.Add(page); page = new StringBuilder(); used = 0; firstPage = false; }
        void drawHeader()
        {
            page.Append($"<h1>{System.Net.WebUtility.HtmlEncode(congName)}</h1>");
            page.Append($"<h2>{from:yyyy. MMMM d.} – {to:MMMM d.}</h2>");
        }

        foreach (var e in rows)
        {
            // A blank name falls back to the type's label.
            var title = string.IsNullOrWhiteSpace(e.Name) ? CongregationEventTypes.Label(e.Type) : e.Name;
            var sgName = e.ServiceGroupId is { } gid && gsById.TryGetValue(gid, out var n) ? n : null;

            var lines = new List<string>();
            // The end date is appended only when it differs from the start date.
            lines.Add(e.StartDate.ToString("dddd, yyyy. MMMM d.", Hu) + (e.StartTime is { } t ? " " + t.ToString("H:mm") : "")
                + (e.EndDate is { } ed && ed != e.StartDate ? " – " + ed.ToString("MMMM d.", Hu) : ""));
            if (sgName is not null) lines.Add("Csoport: " + sgName);
            if (e.CircuitOverseerName is { Length: > 0 }) lines.Add("Körzetfelvigyázó: " + e.CircuitOverseerName);
            if (e.Type is CongregationEventType.SpecialMeeting or CongregationEventType.SpecialEvent) lines.Add("Különleges esemény");

            // Cost is 52 + 9 + 13 per line, with the line cost doubled when the title exceeds 40
            // characters; a 50-character title with two lines costs 52 + 9 + 52 = 113.
            var cost = TitleCost + Pad + lines.Count * LineH * (title.Length > 40 ? 2 : 1);
            // A page is never broken before its first event, so an event taller than a page still
            // goes on the current one.
            if (used > 0 && used + cost > PageBody && used > LineH * 4) newPage();
            if (page.Length == 0) drawHeader();

            page.Append($"<h3>{System.Net.WebUtility.HtmlEncode(title)}</h3>");
            foreach (var line in lines)
                page.Append($"{System.Net.WebUtility.HtmlEncode(line)}<br>");
            used += cost;
        }
        // When no events match, the list handed on is empty.
        if (page.Length > 0) pages.Add(page);

        return HtmlPrintable.Paginate(pages, className: "r3e");
    }
}
