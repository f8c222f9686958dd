namespace Congregation.Core.MeetingWorkbook;

/// <summary>One imported cell: a section ('Treasure'/'Ministry'/'Living') or an
/// intro/outro line ('Opening'/'Middle song'/'Talks and Local Needs'/'End').</summary>
public sealed record WorkbookPart(int? Number, MeetingSection Section, string Title, int? Minutes, string? Detail = null);

/// <summary>
/// Dates, label, reading and songs are all nullable because a week can be built from partial rows;
/// Parts keeps sheet order.
/// </summary>
public sealed record WorkbookWeek(
    DateOnly? StartDate,
    DateOnly? EndDate,
    string? WeekLabel,
    string? BibleReading,
    int? OpeningSong,
    int? MiddleSong,
    int? ClosingSong,
    IReadOnlyList<WorkbookPart> Parts);

/// <summary>Parses the congregation's 'Meeting Parts.xlsx': 'Wk Label/Reading' joins the
/// trailing-token labels (the Dec.–Jan. week) with its later date row; 'Songs' day rows
/// ('Day,#,#,#' or blank); part rows start with a number ('N,N-section') or are an
/// intro/outro line. The reading may be 'With Singing' or 'Without Singing' — the part
/// songs are what matters.</summary>
public static class MeetingWorkbookParser
{
    /// <summary>
    /// Matches "N,N-section"; the "m-" and "l-" prefixes accept short Ministry and Living forms,
    /// e.g. "4,3-m-" gives part 4 of 3 minutes.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NumberedPart =
        new(@"^(\d+)\s*,\s*(\d+)\s*-\s*(treasure|ministry|living|m-|l-)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// The title may run on to the first comma, but the line must end in a number after it, e.g.
    /// "Opening comments,1".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IntroOutro =
        new(@"^(opening|middle song|talks and local needs|end)[^,]*,(\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// A leading asterisk is allowed before the song number, so "*152" reads as 152.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SongLine =
        new(@"^\s*\*?(\d+)", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Three-letter month keys in any case, e.g. "dec" gives 12.
    /// </summary>
    private static readonly Dictionary<string, int> Months = new(StringComparer.OrdinalIgnoreCase)
    {
        ["JAN"] = 1, ["FEB"] = 2, ["MAR"] = 3, ["APR"] = 4, ["MAY"] = 5, ["JUN"] = 6,
        ["JUL"] = 7, ["AUG"] = 8, ["SEP"] = 9, ["OCT"] = 10, ["NOV"] = 11, ["DEC"] = 12,
    };
    /// <summary>
    /// A week label: "JANUARY 5-11", "DEC 29-JAN 4", then the reading after '|' or ','. A label
    /// whose range ends in the dash ("DECEMBER 29–") is joined with the next line ("JANUARY 4 | …").
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex WeekLine =
        new(@"^(\p{L}{3})\p{L}*\.?\s+(\d{1,2})\s*[-–—]\s*(?:(\p{L}{3})\p{L}*\.?\s+)?(\d{1,2})?\s*(?:[|,]\s*(.*))?$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Weeks of one workbook issue, in text order. Lines: a week label; "Songs,Day,#,#,#" (opening,
    /// middle, closing); numbered parts "N,M-section title"; intro/outro lines "Opening comments,1".
    /// Other lines are ignored. Years come from the issue: a week whose month lies more than half a
    /// year from the issue month belongs to the neighbouring year.
    /// </summary>
    public static IReadOnlyList<WorkbookWeek> Parse(string text, int issueYear, int issueMonth)
    {
        var weeks = new List<WorkbookWeek>();
        WorkbookWeek? week = null;
        string? pending = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (pending != null) { line = pending + " " + line; pending = null; }
            var w = WeekLine.Match(line);
            if (w.Success && Months.TryGetValue(w.Groups[1].Value, out var m1))
            {
                if (!w.Groups[4].Success && !w.Groups[5].Success) { pending = line; continue; }
                var year = issueYear + (m1 - issueMonth > 6 ? -1 : issueMonth - m1 > 6 ? 1 : 0);
                var m2 = w.Groups[3].Success && Months.TryGetValue(w.Groups[3].Value, out var mm) ? mm : m1;
                var y2 = m2 < m1 ? year + 1 : year;
                int d1 = int.Parse(w.Groups[2].Value), d2 = w.Groups[4].Success ? int.Parse(w.Groups[4].Value) : 1;
                // A day the month does not have means the line is not a week label.
                if (d1 < 1 || d1 > DateTime.DaysInMonth(year, m1) || d2 < 1 || d2 > DateTime.DaysInMonth(y2, m2)) continue;
                var start = new DateOnly(year, m1, d1);
                DateOnly? end = w.Groups[4].Success ? new DateOnly(y2, m2, d2) : null;
                var label = (w.Groups[5].Success ? line[..w.Groups[5].Index] : line).TrimEnd(' ', '|', ',');
                if (week != null) weeks.Add(week);
                week = new WorkbookWeek(start, end, label, w.Groups[5].Success ? w.Groups[5].Value.Trim() : null,
                    null, null, null, new List<WorkbookPart>());
                continue;
            }
            if (week == null) continue;
            var parts = (List<WorkbookPart>)week.Parts;
            if (line.StartsWith("Songs", StringComparison.OrdinalIgnoreCase))
            {
                var songs = line.Split(',').Skip(1).Select(c => SongLine.Match(c)).Where(s => s.Success)
                    .Select(s => (int?)int.Parse(s.Groups[1].Value)).ToList();
                week = week with { OpeningSong = songs.ElementAtOrDefault(0), MiddleSong = songs.ElementAtOrDefault(1), ClosingSong = songs.ElementAtOrDefault(2) };
                continue;
            }
            var n = NumberedPart.Match(line);
            if (n.Success)
            {
                var section = n.Groups[3].Value.ToLowerInvariant() switch
                {
                    "treasure" => MeetingSection.Treasures,
                    "ministry" or "m-" => MeetingSection.Ministry,
                    _ => MeetingSection.ChristianLiving,
                };
                parts.Add(new WorkbookPart(int.Parse(n.Groups[1].Value), section,
                    line[n.Length..].Trim(' ', '-', ':', '\t'), int.Parse(n.Groups[2].Value)));
                continue;
            }
            var io = IntroOutro.Match(line);
            if (io.Success)
            {
                var section = io.Groups[1].Value.ToLowerInvariant() switch
                {
                    "opening" => MeetingSection.Opening,
                    "end" => MeetingSection.Closing,
                    _ => MeetingSection.ChristianLiving,
                };
                parts.Add(new WorkbookPart(null, section, line[..line.LastIndexOf(',')].Trim(), int.Parse(io.Groups[2].Value)));
            }
        }
        if (week != null) weeks.Add(week);
        return weeks;
    }
}

/// <summary>
/// Weeks and Parts count what was imported; skipped weeks are listed separately, not counted.
/// </summary>
public sealed record WorkbookImportResult(bool Ok, int Weeks, int Parts, string Message)
{
    /// <summary>Weeks that couldn't import — typically a guard (edited by a publisher, or
    /// linked to existing meeting data). Empty when all applicable weeks imported.</summary>
    public IReadOnlyList<string> SkippedWeeks { get; init; } = Array.Empty<string>();
}
