namespace Congregation.FieldService.Printing;

/// <summary>
/// Builds the field-service groups sheet.
/// </summary>
public static class GroupsSheetPrinter
{
    /// <summary>
    /// Ordered to match DayOfWeek, so Sunday is index 0.
    /// </summary>
    private static readonly string[] DayNames = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];
}
