/*
 * One person's warning level; months since last report may be null.
 */
namespace Congregation.Core.Reporting;

public sealed record PublisherWarning(
    Guid PersonId,
    string Name,
    int? MonthsSinceLastReport,
    WarningLevel Level);
