namespace Congregation.Core.Territories;

/// <summary>
/// One territory row; the two links are optional and default to null. A column missing from the
/// file reads as null, so the importer keeps the stored value.
/// </summary>
public sealed record CsvTerritory(
            string Number,
            string? CityArea,
            string? Category,
            string? Name,
            string? AssignmentType,
            string? Notes,
            string? PointsText,
            string? Link1 = null,
            string? Link2 = null);

/// <summary>
/// An address row, tied to its territory by number.
/// </summary>
public sealed record CsvAddress(
    string TerritoryNumber,
    string Address,
    string? Status,
    string? Notes);

/// <summary>
/// Dates stay as text, as read from the row.
/// </summary>
public sealed record CsvAssignment(
    string TerritoryNumber,
    string PersonName,
    string DateOut,
    string? DateReturned);
