/*
 * Carries the rows exchanged through the congregation CSV: a person record whose fields are mostly
 * nullable strings, which leaves dates, gender and group values as unparsed text, and a
 * congregation record that holds only a name.
 */
using System.Diagnostics.CodeAnalysis;

namespace Congregation.Core.Interchange;

/// <summary>
/// One person row of the congregation CSV import/export.
/// </summary>
public sealed record CsvPerson
{
    /// <summary>
    /// Marked required, so every object initializer that builds a CsvPerson must set it, while all
    /// other members may be left out.
    /// </summary>
    public required string DisplayName { get; init; }
    public string? FullName { get; init; }
    public string? LastName { get; init; }
    public string? FirstName { get; init; }
    public string? Gender { get; init; }
    public string? Phone { get; init; }
    public string? Mobile { get; init; }
    public string? Email { get; init; }
    public string? Address { get; init; }
    public string? Privilege { get; init; }
    public string? PioneerStatus { get; init; }
    public string? BaptismDate { get; init; }
    public string? DateOfBirth { get; init; }
    public string? Group { get; init; }
    public string? GroupResponsibility { get; init; }
    public string? PublicTalkNumbers { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// Active and Moved are nullable, so a row can leave them unset (null) rather than false; the
    /// plain bool flags below become false when omitted.
    /// </summary>
    public bool? Active { get; init; }
    public bool? Moved { get; init; }
    public bool RegularPublisher { get; init; }
    public bool ClmStudent { get; init; }
    public bool Removed { get; init; }
    public string? RemovedDate { get; init; }
    public bool Elderly { get; init; }
    public bool Child { get; init; }
    public bool Blind { get; init; }
    public bool Deaf { get; init; }
    public bool Incarcerated { get; init; }
}

/// <summary>
/// One congregation row of the CSV import/export.
/// </summary>
public sealed record CsvCongregation(string Name);
