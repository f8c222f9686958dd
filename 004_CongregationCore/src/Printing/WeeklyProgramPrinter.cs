/*
 * Renders one HTML block per week for the printed weekly program and groups the blocks onto
 * sheets. WeekBlocksAsync first reads people, duties, events, outlines, speakers, congregations
 * and field-service times once. Then, for each Monday, it queries that week's midweek meeting,
 * weekend meeting and tasks, and field-service assignments when asked, writing each section as a
 * titled two-column table. BuildMultiWeekHtmlAsync runs it for consecutive Mondays, and Sheets
 * wraps the blocks before HtmlPrintable.Paginate makes the pages.
 */
using System.Globalization;
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Events;
using Congregation.Core.MeetingWorkbook;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// Heti programterv nyomtatható HTML-ként: hét közbeni és hétvégi összejövetel, feladatok,
/// szántóföldi szolgálat, hetenként egy blokk. Lapozás: <see cref="HtmlPrintable"/>.
/// </summary>
public static class WeeklyProgramPrinter
{
    private static readonly CultureInfo Hu = CultureInfo.GetCultureInfo("hu-HU");

    public static DateOnly MondayOf(DateOnly d) => WeekPublishState.MondayOf(d);

    /// <summary>For example "2025. március 31. – április 6.".</summary>
    public static string WeekLabel(DateOnly monday)
    {
        var sunday = monday.AddDays(6);
        // The Sunday's month is left out when it matches the Monday's. A week inside one month
        // prints as "yyyy. MMMM d. – d."; a week crossing months names both months.
        return monday.ToString("yyyy. MMMM d.", Hu) + " – " + sunday.ToString(sunday.Month == monday.Month ? "d." : "MMMM d.", Hu);
    }

    public static Task<string> BuildHtmlAsync(ICongregationRepository repo, DateOnly weekStart) =>
        BuildMultiWeekHtmlAsync(repo, weekStart, 1);

    /// <summary>All <paramref name="weeks"/> weeks side by side on one sheet; more than one week prints landscape.</summary>
    public static async Task<string> BuildMultiWeekHtmlAsync(ICongregationRepository repo, DateOnly weekStart, int weeks)
    {
        // With weeks = 3, the Mondays are weekStart, weekStart + 7 and weekStart + 14 days. Weeks
        // = 0 gives no blocks, and a negative count makes Enumerable.Range throw.
        var blocks = await WeekBlocksAsync(repo, Enumerable.Range(0, weeks).Select(i => weekStart.AddDays(7 * i)).ToList(), true, true).ConfigureAwait(false);
        // Every block goes on a single sheet, so two or more weeks sit side by side and print
        // landscape.
        return HtmlPrintable.Paginate(Sheets(blocks, weeks), landscape: weeks > 1);
    }

    /// <summary>Puts <paramref name="perSheet"/> week blocks side by side on each page.</summary>
    internal static List<StringBuilder> Sheets(List<string> blocks, int perSheet) =>
        blocks.Chunk(Math.Max(1, perSheet))
            .Select(c => new StringBuilder("<div class=\"wks\">").AppendJoin("", c).Append("</div>")).ToList();

    /// <summary>One HTML block per Monday, in the given order.</summary>
    internal static async Task<List<string>> WeekBlocksAsync(ICongregationRepository repo, IReadOnlyList<DateOnly> mondays, bool withFieldService, bool withAddress)
    {
        var people = (await repo.GetAllPeopleAsync().ConfigureAwait(false)).ToDictionary(p => p.Id);
        var duties = await repo.GetAllDutyTypesAsync().ConfigureAwait(false);
        var events = await repo.GetAllCongregationEventsAsync().ConfigureAwait(false);
        var outlines = (await repo.GetAllPublicTalkOutlinesAsync().ConfigureAwait(false)).ToDictionary(o => o.Id);
        var speakers = (await repo.GetAllSpeakersAsync().ConfigureAwait(false)).ToDictionary(s => s.Id);
        var congs = (await repo.GetAllExternalCongregationsAsync().ConfigureAwait(false)).ToDictionary(c => c.Id, c => c.Name);
        var times = await repo.GetAllFieldServiceMeetingTimesAsync().ConfigureAwait(false);
        // A missing or unknown person id prints as a dash instead of failing.
        string name(Guid? id) => id is { } g && people.TryGetValue(g, out var p) ? p.DisplayName : "—";

        var blocks = new List<string>();
        foreach (var start in mondays)
        {
            var end = start.AddDays(6);
            var sb = new StringBuilder("<div class=\"wk\">");
            sb.Append($"<h2>{IndexPrinter.H(WeekLabel(start))}</h2>");
            // Writes a heading and one row per pair. A section with no rows still prints, with a
            // single "Nincs adat" row.
            void table(string title, IEnumerable<(string Label, string Value)> rows)
            {
                sb.Append($"<h3>{IndexPrinter.H(title)}</h3><table><tbody>");
                var any = false;
                foreach (var (label, value) in rows)
                {
                    any = true;
                    sb.Append($"<tr><td>{IndexPrinter.H(label)}</td><td class=\"n1\">{IndexPrinter.H(value)}</td></tr>");
                }
                if (!any) sb.Append("<tr><td>Nincs adat</td></tr>");
                sb.Append("</tbody></table>");
            }

            // The events section is the only one left out entirely when empty. An event whose end
            // date differs from its start shows both dates.
            var evs = events.Where(e => CongregationEventRules.OverlapsWeek(e, start)).ToList();
            if (evs.Count > 0)
                table("Gyülekezeti esemény", evs.Select(e => (e.Name, e.StartDate.ToString("MMMM d.", Hu) + (e.EndDate is { } ed && ed != e.StartDate ? " – " + ed.ToString("MMMM d.", Hu) : ""))));

            // Only the first meeting returned for the week is printed.
            var lam = (await repo.GetLifeAndMinistryMeetingsInRangeAsync(start, end).ConfigureAwait(false)).FirstOrDefault();
            var midweek = new List<(string, string)>();
            if (lam is not null)
            {
                midweek.Add(("Elnöklő", name(lam.ChairmanId)));
                midweek.Add(("Kezdő ima", name(lam.OpeningPrayerId)));
                // Opening and closing parts are skipped, since the chairman and both prayers have
                // their own rows. The rest follow section order, then ordinal.
                foreach (var p in lam.Parts.Where(p => p.Section is not (MeetingSection.Opening or MeetingSection.Closing)).OrderBy(p => p.Section).ThenBy(p => p.Ordinal))
                {
                    var title = string.IsNullOrWhiteSpace(p.Title) ? p.PartType ?? "" : p.Title;
                    // A part with number 3 shows "3. " before its title, which falls back to the
                    // part type or empty text. An assistant's name follows the assignee's after a
                    // slash.
                    midweek.Add((p.Number is { } n ? $"{n}. {title}" : title, name(p.AssigneeId) + (p.AssistantId is null ? "" : " / " + name(p.AssistantId))));
                }
                midweek.Add(("Záró ima", name(lam.ClosingPrayerId)));
            }
            table("Életünk és szolgálatunk összejövetel", midweek);

            var pt = (await repo.GetPublicTalkMeetingsInRangeAsync(start, end).ConfigureAwait(false)).FirstOrDefault();
            var weekend = new List<(string, string)>();
            if (pt is not null)
            {
                // The talk title is the first one set: the special label, then the title override,
                // then the outline as "number. title", else empty.
                var talk = pt.SpecialLabel ?? pt.OutlineTitleOverride
                    ?? (pt.OutlineId is { } oid && outlines.TryGetValue(oid, out var o) ? $"{o.Number}. {o.Title}" : "");
                // A speaker name override wins. Otherwise the speaker's name is shown, followed by
                // their congregation's name when it is known.
                var speaker = pt.SpeakerNameOverride ?? (pt.SpeakerId is { } sid && speakers.TryGetValue(sid, out var s)
                    ? s.Name + (s.CongregationId is { } cid && congs.TryGetValue(cid, out var cn) ? " — " + cn : "") : "");
                weekend.Add(("Nyilvános előadás", talk));
                weekend.Add(("Nyilvános előadó", speaker));
                weekend.Add(("Elnöklő", name(pt.ChairmanId)));
                weekend.Add(("Olvasó", name(pt.ReaderId)));
                weekend.Add(("Záró ima", name(pt.ClosingPrayerId)));
                // The other weekend rows print a dash when unset, but the host row appears only
                // when a host is set.
                if (pt.HostId is not null) weekend.Add(("Vendéglátó", name(pt.HostId)));
            }
            table("Hétvégi összejövetel", weekend);

            var tasks = await repo.GetMeetingTaskAssignmentsInRangeAsync(start, end).ConfigureAwait(false);
            // There is one row per duty type, named by the first duty with that id (empty when
            // none), listing its people by date, then position. Rows sort by duty name, ignoring
            // case.
            table("Feladatok", tasks.GroupBy(t => t.DutyTypeId)
                .Select(g => (duties.FirstOrDefault(d => d.Id == g.Key)?.Name ?? "",
                    string.Join(", ", g.OrderBy(t => t.Date).ThenBy(t => t.Position).Select(t => name(t.PersonId)))))
                .OrderBy(r => r.Item1, StringComparer.CurrentCultureIgnoreCase));

            if (withFieldService)
            {
                var fs = (await repo.GetFieldServiceAssignmentsInRangeAsync(start, end).ConfigureAwait(false)).ToDictionary(a => (a.Date, a.StartTime));
                // Each of the seven days gets one row per meeting time on that weekday, in
                // start-time order, whether or not an assignment exists. Without an assignment,
                // the leader prints as a dash.
                table("Szántóföldi szolgálat", Enumerable.Range(0, 7).Select(i => start.AddDays(i))
                    .SelectMany(d => times.Where(t => t.DayOfWeek == d.DayOfWeek).OrderBy(t => t.StartTime).Select(t =>
                    {
                        fs.TryGetValue((d, t.StartTime), out var a);
                        // The place: the Kingdom Hall, the host (with address when asked), or the meeting time's own location.
                        var place = a is { HostIsKingdomHall: true } ? "Királyságterem"
                            : a?.HostId is { } h && people.TryGetValue(h, out var hp) ? hp.DisplayName + (withAddress && !string.IsNullOrWhiteSpace(hp.Address) ? ", " + hp.Address : "")
                            : withAddress ? t.Location ?? "" : "";
                        // The label is the Hungarian weekday name and the time without a leading
                        // zero, such as 9:30. The place is added after a dash only when it is not
                        // empty.
                        return (d.ToString("dddd", Hu) + " " + t.StartTime.ToString("H:mm"),
                            "Lev.: " + name(a?.ConductorId) + (place.Length > 0 ? " — " + place : ""));
                    })));
            }
            blocks.Add(sb.Append("</div>").ToString());
        }
        return blocks;
    }
}
