using Congregation.Core.Storage;

namespace Congregation.Core.Entities;

/// <summary>
/// How often a recurring duty repeats.
/// </summary>
public enum CadenceKind
{
    EveryOccurrence,
    /// <summary>Nth occurrence in the month.</summary>
    NthWeekOfMonth,
}
