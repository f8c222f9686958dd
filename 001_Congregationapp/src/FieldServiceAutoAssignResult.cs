/*
 * Immutable record holding a month count and four boolean options, compared by value.
 */
namespace Congregation.App;

/// <summary>
/// Months is not range-checked here, so zero or negative values pass through.
/// </summary>
public sealed record FieldServiceAutoAssignResult(
    int Months,
    bool AssignConductor,
    bool AssignHost,
    bool AssignTechnician,
    bool KeepExisting
);
