namespace Congregation.Core.Entities;

/// <summary>Biological sex (not identity).</summary>
public enum Gender
{
    /// <summary>
    /// Used where assignments depend on sex.
    /// </summary>
    Male,
    Female,
}
