using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// Field ministry planning print: the circuit overseer's field service and
/// outreach schedule for a date range.
/// </summary>
public static class CircuitOverseerFieldSchedulePrinter
{
    /// <summary>
    /// Usable page height; the cost constants below are subtracted from it to decide where page
    /// breaks fall.
    /// </summary>
    private const double PageBody = 730.0;
    private const double TitleCost = 34.0;
    private const double Pad = 5.0;
    private const double LineH = 12.0;
    private const double VisitHeaderCost = 20.0;
    private const double TableHeaderCost = 18.0;

    /// <summary>
    /// Hungarian culture for formatting dates and month names on the schedule.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Hu =
        System.Globalization.CultureInfo.GetCultureInfo("hu-HU");
}
