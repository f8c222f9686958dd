/*
 * Reporting warning levels; NotReportedThisMonth is value 0 and so the default.
 */
using Congregation.Core.Entities;

namespace Congregation.Core.Reporting;

public enum WarningLevel
{
    NotReportedThisMonth,
    Missed,
    InactiveRisk,
}
