namespace Congregation.Core.Entities;

/// <summary>
/// Marital / family circumstances of a household.
/// </summary>
public enum FamilyStatus
{
    /// <summary>
    /// Lives alone with no spouse or children in the household.
    /// </summary>
    Single,
    /// <summary>Married and both spouses live in this congregation.</summary>
    Married,
    /// <summary>Family with children — assigned with spouse or children.</summary>
    Family,
    /// <summary>
    /// One parent living with children.
    /// </summary>
    SingleParent,
    /// <summary>Spouse is not a baptized Jehovah's Witness.</summary>
    NonWitnessSpouse,
    Widowed,
}
