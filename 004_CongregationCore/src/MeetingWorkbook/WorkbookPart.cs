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
