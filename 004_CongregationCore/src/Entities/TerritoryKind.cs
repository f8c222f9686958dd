namespace Congregation.Core.Entities;

/// <summary>
/// Territory kinds; only one is defined.
/// </summary>
public enum TerritoryKind
{
    Main
}

/// <summary>
/// Who may see a territory.
/// </summary>
public enum TerritoryVisibility
{
    /// <summary>Visible to the whole congregation.</summary>
    Congregation,
    ServiceGroups,
    Family,
    Individuals,
    Committee,
}
