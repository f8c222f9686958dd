/*
 * Totals for one year and month, split over four categories, plus the publishers reporting and
 * Bible studies.
 */
namespace Congregation.Core.Reporting;

public sealed record MonthlySummary(
    int Year,
    int Month,
    int PublishersReporting,
    int TotalBibleStudies,
    CategoryTotals Publishers,
    CategoryTotals AuxiliaryPioneers,
    CategoryTotals RegularPioneers,
    CategoryTotals SpecialPioneers)
{
    /// <summary>
    /// Recomputed on each read as the sum of the four categories' hours.
    /// </summary>
    public int TotalHours => Publishers.TotalHours
                           + AuxiliaryPioneers.TotalHours
                           + RegularPioneers.TotalHours
                           + SpecialPioneers.TotalHours;
}
