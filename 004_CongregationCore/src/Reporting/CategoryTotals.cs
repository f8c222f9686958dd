/*
 * Immutable set of four integer totals for one reporting category, with an all-zero instance.
 */
namespace Congregation.Core.Reporting;

public sealed record CategoryTotals(
    int ReportCount,
    int TotalHours,
    int TotalBibleStudies,
    int TotalCreditHours)
{
    public static readonly CategoryTotals Zero = new(0, 0, 0, 0);
}
