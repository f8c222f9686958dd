using System.Text;
using Congregation.Core.Entities;
using Congregation.Core.Helpers;
using Congregation.Core.Reporting;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// The Analysis Report: a printable results sheet of key figures for a
/// service year — meeting attendance, publisher activity, field service
/// reports and territory coverage.
/// </summary>
public static class AnalysisReportPrinter
{
    /// <summary>
    /// Title is HTML-escaped through IndexPrinter.H before it is written into the cell.
    /// </summary>
    private static void Row(StringBuilder sb, string title, string? note, int value) =>
        sb.Append("<tr><td>").Append(IndexPrinter.H(title));
}
