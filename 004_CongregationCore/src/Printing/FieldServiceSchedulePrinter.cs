/*
 * Renders a field service schedule for a list of weeks as paginated HTML. BuildHtmlAsync first
 * loads people, meeting times, groups, the profile, assignments and congregation events from the
 * repository. It then walks the weeks and appends a header, the occurrence tables and an event
 * table for each week into page buffers. Pagination is estimated, not measured: each block
 * declares a cost in abstract height units, and the local Need function starts a new buffer when
 * the running total would exceed the page body. WrapHtml turns the finished buffers into sections
 * and also picks the A4 orientation.
 */
using System.Globalization;
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

public static class FieldServiceSchedulePrinter
{
    /// <summary>
    /// Height estimates in the same units as the page body constants. Pad and LineH feed the table
    /// cost formula; TitleCost and HeaderCost are charged for the title block and for each week
    /// header.
    /// </summary>
    private const double Pad = 6, LineH = 11, TitleCost = 38, HeaderCost = 24;
    /// <summary>
    /// Usable height per page for each orientation. WrapHtml compares against LandscapePageBody to
    /// decide the printed orientation, so the two values must stay distinct.
    /// </summary>
    private const double PortraitPageBody = 730, LandscapePageBody = 495;
    /// <summary>Rows per occurrence table chunk.</summary>
    private const int PointsPerPage = 12;
    /// <summary>
    /// Hungarian culture used for day and month names, title casing and date patterns.
    /// </summary>
    private static readonly CultureInfo Hu = new("hu-HU");

    /// <summary>
    /// One printed occurrence of a meeting time on a concrete date, with names already resolved to
    /// strings, which are empty when unassigned.
    /// </summary>
    private sealed record OccLine(DateOnly Date, TimeOnly Time, string Group, string Conductor, string HostName, string HostAddr, string Technician);
    private sealed record CoLine(CongregationEvent Visit);

    /// <summary>
    /// Days before <paramref name="clipStart"/> or after <paramref name="clipEnd"/> are left out.
    /// </summary>
    public static async Task<string> BuildHtmlAsync(
        ICongregationRepository repo,
        IReadOnlyList<DateOnly> weekMondays,
        bool landscape,
        DateOnly? clipStart = null,
        DateOnly? clipEnd = null)
    {
        // Keyed by id for lookups; duplicate ids would make ToDictionary throw.
        var people = (await repo.GetAllPeopleAsync().ConfigureAwait(false)).ToDictionary(p => p.Id);
        var times = await repo.GetAllFieldServiceMeetingTimesAsync().ConfigureAwait(false);
        var groupNames = (await repo.GetAllServiceGroupsAsync().ConfigureAwait(false)).ToDictionary(g => g.Id, g => g.Name);
        var profile = await repo.GetCongregationProfileAsync().ConfigureAwait(false);
        string congName = profile is null ? "Gyülekezet"
            : string.Join(" — ", new[] { profile.Name, profile.KingdomHallAddress }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // Assignments are fetched once for the whole span, from the earliest Monday to six days
        // after the latest, and keyed by date and start time. With no weeks no query is made. Two
        // assignments sharing a date and start time make ToDictionary throw.
        var saved = weekMondays.Count == 0
            ? new Dictionary<(DateOnly, TimeOnly), FieldServiceAssignment>()
            : (await repo.GetFieldServiceAssignmentsInRangeAsync(weekMondays.Min(), weekMondays.Max().AddDays(6)).ConfigureAwait(false))
                .ToDictionary(a => (a.Date, a.StartTime));
        var jelenlet = (await repo.GetAllCongregationEventsAsync().ConfigureAwait(false)).ToList();
        // Lifted comparisons against a null bound yield false, so an unset bound clips nothing on
        // that side.
        bool clipped(DateOnly d) => d < clipStart || d > clipEnd;
        // A null id and an id with no matching person both give an empty name.
        string nameOf(Guid? id) => id is { } g && people.TryGetValue(g, out var p) ? p.DisplayName : "";

        double body = landscape ? LandscapePageBody : PortraitPageBody;
        var pages = new List<StringBuilder>();
        var page = new StringBuilder();
        double used = 0;
        // Push files the current buffer only if it has content, then resets both the buffer and
        // the height counter.
        void Push() { if (page.Length > 0) pages.Add(page); page = new StringBuilder(); used = 0; }
        // Need charges a block's cost before the block is appended. With used at 700 of 730 and a
        // cost of 46, the total 746 exceeds the body, so a new page starts and used becomes 46.
        // When used is 0 any cost is accepted, so a block taller than a page still gets a page to
        // itself instead of looping.
        void Need(double cost) { if (used > 0 && used + cost > body) Push(); used += cost; }

        // Takes the day of the first listed Monday, and the day and month of the end of the last
        // listed week. The label is empty when there are no weeks.
        string rangeLabel = weekMondays.Count == 0 ? "" : $"{weekMondays[0]:dd.} – {weekMondays[^1].AddDays(6):dd. MMM}";

        Need(TitleCost);
        page.Append($"<div class=\"tt\">{Enc(Hu.TextInfo.ToTitleCase(TranslitForPrint.Convert($"Szolgálati beosztás {rangeLabel}")))}"
            + $"<div class=\"te\">{Enc(congName)}</div></div>");

        bool firstPage = true;
        foreach (var wk in weekMondays)
        {
            // A week header costs 10 units more whenever an end bound is given.
            Need(clipEnd == null ? HeaderCost : HeaderCost + 10);
            string range = $" ({wk:dd.} – {wk.AddDays(6):dd. MMM})";
            page.Append($"<div class=\"h2\">{(firstPage ? "" : Abr(WeekLine(wk)) + "<br>")}{Abr(WeekLine(wk))}{Enc(range)}</div>");
            firstPage = false;

            void EmitOccRows(IReadOnlyList<OccLine> rows, bool showHost, bool conductor, bool tech)
            {
                var idx = 0;
                while (idx < rows.Count)
                {
                    // Tables are split into chunks of at most PointsPerPage rows so each chunk can
                    // move to a new page. For 12 rows the cost is 10 + 11 × 13 + 6 = 159.
                    int n = Math.Min(PointsPerPage, rows.Count - idx);
                    double cost = 10 + LineH * (n + 1) + Pad;
                    Need(cost);
                    var table = new StringBuilder("<table>");
                    table.Append("<tr><th>Pont</th>");
                    if (conductor) table.Append("<th>Vezető</th>");
                    if (showHost) table.Append("<th>Gazda</th>");
                    if (tech) table.Append("<th>Techn.</th>");
                    table.Append("</tr>");
                    for (int k = 0; k < n; k++)
                    {
                        var o = rows[idx + k];
                        // Numbering continues across chunks because it uses idx + k + 1.
                        table.Append("<tr><td class=\"c\">" + (idx + k + 1) + ". " + Enc(o.Date.ToString("ddd d.", Hu)) + " " + o.Time.ToString("H:mm") + "</td>");
                        if (conductor) table.Append("<td>" + Enc(o.Conductor) + "</td>");
                        if (showHost) table.Append("<td>" + Enc(o.HostName) + (o.HostAddr == "" ? "" : " — " + Enc(o.HostAddr)) + "</td>");
                        if (tech) table.Append("<td>" + Enc(o.Technician) + "</td>");
                        table.Append("</tr>");
                    }
                    table.Append("</table>");
                    page.Append(table);
                    idx += n;
                }
            }

            void EmitCoRows(IReadOnlyList<CoLine> rows)
            {
                // Events are chunked 24 at a time and laid out in three columns.
                int groupN = PointsPerPage * 2;
                var idx = 0;
                while (idx < rows.Count)
                {
                    int n = Math.Min(groupN, rows.Count - idx);
                    double cost = 10 + LineH * (n + 1) + Pad;
                    Need(cost);
                    var table = new StringBuilder("<table>");
                    table.Append($"<tr><th colspan=\"{Math.Max(1, 1 + (n + 2) / 3)}\">Közösségi esték" + (idx == 0 ? "" : " (folytatás)") + "</th></tr>");
                    // Sorting by start time happens only within each chunk, after the chunk is cut
                    // from the list built day by day.
                    var ordered = rows.Skip(idx).Take(n).OrderBy(r => r.Visit.StartTime).ToList();
                    const int cols = 3;
                    // Columns fill top to bottom. Seven events give perCol 3, so column 0 takes
                    // items 0–2 and column 1 takes items 3–5. Column 2 takes item 6, and its two
                    // remaining slots become empty cells spanning the date and name columns.
                    int perCol = (ordered.Count + cols - 1) / cols;
                    for (int r = 0; r < perCol; r++)
                    {
                        table.Append("<tr>");
                        for (int c = 0; c < cols; c++)
                        {
                            int colStart = c * perCol, i = colStart + r;
                            if (i >= ordered.Count)
                            {
                                table.Append("<td colspan=\"2\"></td>");
                            }
                            else
                            {
                                var v = ordered[i];
                                table.Append("<td class=\"c\">" + v.Visit.StartDate.ToString("d.", Hu) + "</td><td>" + Enc(v.Visit.Name) + "</td>");
                            }
                        }
                        table.Append("</tr>");
                    }
                    table.Append("</table>");
                    page.Append(table);
                    idx += n;
                }
            }

            // Every meeting time of each day is one occurrence: those at the Kingdom Hall (or with no
            // host) list conductor and technician, those at a host's home list the host.
            var occ = Enumerable.Range(0, 7).Select(i => wk.AddDays(i)).Where(d => !clipped(d))
                .SelectMany(d => times.Where(t => t.DayOfWeek == d.DayOfWeek).OrderBy(t => t.StartTime).Select(t =>
                {
                    // A missing assignment leaves a null, so every configured meeting time on an
                    // unclipped day is printed even when nothing is saved for it.
                    saved.TryGetValue((d, t.StartTime), out var a);
                    // A host id that is not found among people counts as no host.
                    var host = a?.HostId is { } h && people.TryGetValue(h, out var hp) ? hp : null;
                    // An occurrence goes into the home table only when a host was resolved and the
                    // assignment is not flagged as Kingdom Hall.
                    return (AtHome: host is not null && a?.HostIsKingdomHall != true, Line: new OccLine(d, t.StartTime,
                        a?.GroupId is { } gid ? groupNames.GetValueOrDefault(gid, "") : "", nameOf(a?.ConductorId),
                        host?.DisplayName ?? "", host?.Address ?? "", nameOf(a?.TechnicianId)));
                })).ToList();
            // The Kingdom Hall table is emitted before the home table, and each is paginated
            // through Need on its own.
            EmitOccRows([.. occ.Where(o => !o.AtHome).Select(o => o.Line)], showHost: false, conductor: true, tech: true);
            EmitOccRows([.. occ.Where(o => o.AtHome).Select(o => o.Line)], showHost: true, conductor: false, tech: false);

            var coRows = new List<CoLine>();
            // Events are gathered day by day, so before the per-chunk sort they follow date order
            // within the week.
            for (var i = 0; i < 7; i++)
            {
                var d = wk.AddDays(i);
                if (clipped(d)) continue;
                // Matches events by their start day only.
                foreach (var v in jelenlet.Where(e => e.StartDate == d))
                    coRows.Add(new CoLine(v));
            }
            // No event table is emitted for a week without events.
            if (coRows.Count > 0) EmitCoRows(coRows);
        }
        // Flushes the last page buffer, which would otherwise never reach the list.
        Push();

        // Each page buffer becomes a section; the sp style breaks after every section except the
        // last.
        var names = pages.Select(s => $"<section class=\"sp\">{s}</section>");
        return WrapHtml(string.Join("", names), body);
    }

    /// <summary>
    /// The ?? turns a null encoding result into an empty string.
    /// </summary>
    private static string Enc(string? s) => System.Net.WebUtility.HtmlEncode(TranslitForPrint.Convert(s)) ?? "";

    /// <summary>
    /// Title-cases the transliterated text, then shortens the month name Május to Máj.
    /// </summary>
    private static string Abr(string? s) => Hu.TextInfo.ToTitleCase(TranslitForPrint.Convert(s)).Replace("Május", "Máj.", StringComparison.Ordinal);

    /// <summary>
    /// Formats the Monday as year, full Hungarian month name and day, followed by a fixed phrase.
    /// </summary>
    private static string WeekLine(DateOnly monday) => monday.ToString("yyyy. MMMM d.", Hu) + " kezdődő hét";

    private static string WrapHtml(string sections, double body)
    {
        // Orientation is inferred from the body height that was passed, so any value other than
        // LandscapePageBody prints portrait.
        string orient = body == LandscapePageBody ? "landscape" : "portrait";
        return "<!DOCTYPE html><html lang='hu'><head><meta charset='utf-8'/>" +
               $"<style>@page{{size:A4 {orient};margin:9mm}}*{{box-sizing:border-box}}" +
               $"body{{margin:0;padding:0;font-family:Arial,sans-serif;font-size:9px;line-height:1.2;color:#1a1a1a}}" +
               $".tt{{font-size:13px;font-weight:bold;text-align:center;padding:2px 0 5px}}" +
               $".te{{font-size:9px;font-weight:normal;text-align:center;color:#666}}" +
               $".sp{{page-break-after:always}}.sp:last-child{{page-break-after:auto}}" +
               $".h2{{font-size:10px;font-weight:bold;padding:3px 0 2px;color:#222}}" +
               $"table{{width:100%;border-collapse:collapse;margin:2px 0 8px}}" +
               $"th,td{{padding:2px 6px;border:1px solid #aaa;text-align:left;vertical-align:middle}}" +
               $"th{{background:#eee;font-weight:bold;text-align:center}}" +
               $".c{{text-align:center;padding:2px 2px;white-space:nowrap;line-height:1}}" +
               $".k{{display:flex;align-items:center;gap:8px;flex-wrap:wrap;margin:0 0 6px;padding:6px 12px;border:1px solid #aaa;background:#fafafa;font-size:9px}}" +
               $".k .en{{font-weight:bold}}.k .dot{{display:inline-block;width:10px;height:10px;border-radius:50%;vertical-align:-1px;margin-right:3px}}</style>" +
               $"<title></title></head><body>{sections}</body></html>";
    }
}
