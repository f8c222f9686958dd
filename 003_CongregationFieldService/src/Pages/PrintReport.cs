namespace Congregation.FieldService.Pages;

/// <summary>The sheets the reports list can print.</summary>
public enum PrintReport
{
    /// <summary>
    /// The order of values matters if they are stored or compared as integers.
    /// </summary>
    FieldSchedule,
    Groups,
    CircuitOverseer,
    PublicWitnessing
}
