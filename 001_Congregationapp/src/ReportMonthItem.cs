namespace Congregation.App;

/// <summary>One month of the report pages' month list; <see cref="Label"/> is what the list shows.</summary>
public sealed record ReportMonthItem(int Year, int Month, string Label)
{
    private static readonly string[] MonthNames =
        { "január", "február", "március", "április", "május", "június", "július", "augusztus", "szeptember", "október", "november", "december" };

    /// <summary>The <paramref name="count"/> months up to this one, newest first ("2026. december").</summary>
    public static List<ReportMonthItem> Recent(int count)
    {
        var first = DateOnly.FromDateTime(DateTime.Today);
        return Enumerable.Range(0, count).Select(i => first.AddMonths(-i))
            .Select(d => new ReportMonthItem(d.Year, d.Month, $"{d.Year}. {MonthNames[d.Month - 1]}")).ToList();
    }
}
