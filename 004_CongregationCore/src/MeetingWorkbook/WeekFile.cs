namespace Congregation.Core.MeetingWorkbook;

/// <summary>One download: the workbook link and the text shown on it ('2026 Nov - Dec
/// WEEKLY MEETING SHEET'), honest about months the workbook title only lists in part
/// ('Mar - Apr'). Feeds the download site's file names and cards.</summary>
public readonly record struct WeekFile(string Url, string Title);
