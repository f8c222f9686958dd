/*
 * Builds a printable HTML schedule of public talk meetings within a date range. BuildHtmlAsync
 * loads meetings, people, speakers, outlines, external congregations and the profile, then builds
 * id lookups from them. It appends a title and, for each meeting, a date header and a role table
 * into page buffers. Each block is charged an estimated height, and Need starts a new buffer when
 * PageBody would be exceeded. The buffers become sections that break onto separate printed pages.
 */
using System.Globalization;
using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>Builds a printable HTML document for public talk meetings.</summary>
public static class PublicTalkSchedulePrinter
{
    /// <summary>
    /// Estimated usable height per page, in the same units as the costs below.
    /// </summary>
    private const double PageBody  = 495;
    private const double TitleCost = 48;
    private const double HeaderCost = 30;
    private const double Pad = 9;
    private const double LineH = 13;
    private static readonly CultureInfo Hu = new("hu-HU");

    /// <summary>
    /// Without a range it prints from today to the last scheduled meeting.
    /// </summary>
    public static async Task<string> BuildHtmlAsync(ICongregationRepository repo, DateOnly? fromDate = null, DateOnly? toDate = null)
    {
        // An open start defaults to today's local date.
        var from = fromDate ?? DateOnly.FromDateTime(DateTime.Today);
        var all = await repo.GetAllPublicTalkMeetingsAsync().ConfigureAwait(false);
        // An open end becomes the latest meeting date on or after from. When there is none it
        // becomes from itself, which yields a one-day range.
        var to = toDate ?? all.Select(m => m.Date).Where(d => d >= from).DefaultIfEmpty(from).Max();
        var meetings = all.Where(m => m.Date >= from && m.Date <= to).OrderBy(m => m.Date).ToList();
        var people   = await repo.GetAllPeopleAsync().ConfigureAwait(false);
        var speakers = await repo.GetAllSpeakersAsync().ConfigureAwait(false);
        var outlines = await repo.GetAllPublicTalkOutlinesAsync().ConfigureAwait(false);
        var congregations = await repo.GetAllExternalCongregationsAsync().ConfigureAwait(false);
        var profile  = await repo.GetCongregationProfileAsync().ConfigureAwait(false);

        // Uses the formatted first and last name when it is non-empty, and otherwise DisplayName.
        // Duplicate person ids would make ToDictionary throw.
        var personName  = people.ToDictionary(p => p.Id, p => PersonNames.Format(p.FirstName, p.LastName) is { Length: > 0 } n ? n : p.DisplayName);
        var speakerById = speakers.ToDictionary(s => s.Id);
        var congName    = congregations.ToDictionary(c => c.Id, c => c.Name);
        var outlineById = outlines.ToDictionary(o => o.Id);

        var pages = new List<StringBuilder>();
        var page  = new StringBuilder();
        double used = 0;

        void Push() { if (page.Length > 0) pages.Add(page); page = new StringBuilder(); used = 0; }
        // A block always fits on an empty page. Otherwise a new page starts when used + cost would
        // exceed PageBody, and the cost is then counted on the new page.
        void Need(double cost) { if (used > 0 && used + cost > PageBody) Push(); used += cost; }

        // Without a profile the string stays empty, so the sender line below is skipped.
        string orgCong = profile is null
            ? ""
            : CongregationLabels.Full(profile.Name, profile.DistrictName, profile.Number, profile.Language);

        if (orgCong.Length > 0)
        {
            Need(TitleCost);
            page.Append($"<div class=\"tt\">Küldő: {Enc(orgCong)}</div>");
        }

        // A single date is printed when the range starts and ends on the same day.
        string range = from == to
            ? from.ToString("yyyy. MMMM dd.", Hu)
            : $"{from.ToString("yyyy. MMMM dd.", Hu)} – {to.ToString("yyyy. MMMM dd.", Hu)}";

        Need(TitleCost);
        page.Append($"<div class=\"tt\">NYILVÁNOS BESZÉD BEOSZTÁS {range}</div>");

        // An empty range still produces a page with the title and a notice.
        if (meetings.Count == 0)
        {
            Need(HeaderCost);
            page.Append("<div class=\"h2\">Nincs nyilvános beszéd balról ebben az időszakban.</div>");
        }
        else
        {
            foreach (var m in meetings)
            {
                string dateLine = m.Date.ToString("yyyy. MMMM dd. dddd", Hu);
                Need(HeaderCost);

                page.Append("<div class=\"h2\">" + Enc(dateLine) + "</div>");

                // The first row is the name written on the meeting itself, or its special label.
                var rows = new List<string[]>
                {
                    new[] { "Beszéd", m.SpecialLabel ?? m.SpeakerNameOverride ?? "" }
                };

                // A chairman is listed only when the id resolves to a known person.
                if (m.ChairmanId is { } chairId && personName.TryGetValue(chairId, out var chair))
                    rows.Add(new[] { "Elnök", chair });

                // An id that is not found is skipped silently, as is an unknown outline id below.
                if (m.SpeakerId is { } spId && speakerById.TryGetValue(spId, out var sp))
                {
                    // The congregation part is left out when the speaker has none or its id is
                    // unknown.
                    string? cong = sp.CongregationId is { } cid && congName.TryGetValue(cid, out var cn) ? cn : null;
                    var spParts = new List<string> { sp.Name };
                    if (!string.IsNullOrWhiteSpace(cong)) spParts.Add(cong!);
                    // Blank parts are filtered out before joining, so a speaker with a blank name
                    // and no congregation gives an empty cell.
                    rows.Add(new[] { "Vendég előadó", string.Join(", ", spParts.Where(p => !string.IsNullOrWhiteSpace(p))) });
                }

                // A non-blank title override takes precedence over the outline lookup.
                if (!string.IsNullOrWhiteSpace(m.OutlineTitleOverride))
                    rows.Add(new[] { "Beszéd", m.OutlineTitleOverride! });
                else if (m.OutlineId is { } oid && outlineById.TryGetValue(oid, out var outline))
                    rows.Add(new[] { "Beszéd", $"{outline.Number}. — {outline.Title}" });

                if (m.SongNumber is { } song)
                    rows.Add(new[] { "Ének", song.ToString() });

                // Cost grows with the row count; four rows cost 14 + 13 × 4 + 9 = 75 units.
                double cost = 14 + LineH * rows.Count + Pad;
                Need(cost);

                var tbl = new StringBuilder("<table><tr><th style=\"width:120px\">Szerepkör</th><th>Kitöltött hely</th></tr>");
                foreach (var row in rows)
                {
                    tbl.Append("<tr><td class=\"c\">" + Enc(row[0]) + "</td><td>" + Enc(row[1]) + "</td></tr>");
                }
                tbl.Append("</table>");
                page.Append(tbl);
            }
        }

        // Flushes the last page buffer so it is included in the output.
        Push();

        // Wrap in document
        var wrapper = new StringBuilder();
        // Each buffer becomes a section; the sp style breaks after every section except the last.
        foreach (var p in pages)
            wrapper.Append($"<section class=\"sp\">{p}</section>");

        return "<!DOCTYPE html><html lang='hu'><head><meta charset='utf-8'/>" +
               "<style>@page{size:A4 portrait;margin:9mm}*{box-sizing:border-box}" +
               "body{margin:0;padding:0;font-family:Arial,sans-serif;font-size:10px;line-height:1.2;color:#1a1a1a}" +
               ".tt{font-size:14px;font-weight:bold;text-align:center;padding:3px 0 6px}" +
               ".sp{page-break-after:always}.sp:last-child{page-break-after:auto}" +
               ".h2{font-size:11px;font-weight:bold;padding:4px 0 3px;color:#222}" +
               "table{width:100%;border-collapse:collapse;margin:4px 0 10px}" +
               "th,td{padding:3px 7px;border:1px solid #aaa;text-align:left;vertical-align:middle}" +
               "th{background:#eee;font-weight:bold;text-align:center}" +
               ".c{text-align:center;padding:3px 4px;white-space:nowrap}</style>" +
               $"<title></title></head><body>{wrapper}</body></html>";
    }

    /// <summary>
    /// The ?? turns a null encoding result into an empty string.
    /// </summary>
    private static string Enc(string? s) => System.Net.WebUtility.HtmlEncode(TranslitForPrint.Convert(s)) ?? "";
}
