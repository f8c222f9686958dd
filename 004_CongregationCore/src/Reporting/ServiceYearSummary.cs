/*
 * Month rows for one service year, with averages of publishers reporting and Bible studies, and
 * total hours.
 */
namespace Congregation.Core.Reporting;

public sealed record ServiceYearMonth(
    int Year,
    int Month,
    int PublishersReporting,
    int ActivePublishers,
    int TotalHours,
    int TotalBibleStudies);

public sealed record ServiceYearSummary(
    int ServiceYear,
    IReadOnlyList<ServiceYearMonth> Months,
    double AveragePublishersReporting,
    double AverageBibleStudies,
    int TotalHours);
