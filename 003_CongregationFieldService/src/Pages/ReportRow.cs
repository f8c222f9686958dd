namespace Congregation.FieldService.Pages;

/// <summary>
/// One row of the reports list: the sheet to print, its title and its description.
/// </summary>
public sealed record ReportRow(PrintReport Report, string Title, string Description);
