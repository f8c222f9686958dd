namespace Congregation.Core.Interchange;

/// <summary>
/// A flat row in the Speakers CSV envelope: the person's contact
/// details plus the comma-joined talk numbers. A column missing from the file reads as null.
/// </summary>
public sealed record CsvSpeaker(
    string Name, string? CongregationName,
    string? Phone, string? Mobile, string? Email,
    string? Privilege, string? TalkNumbers, string? Notes);

/// <summary>
/// A flat row in the Public Talks CSV envelope.
/// </summary>
public sealed record CsvPublicTalk(
    string Date, string? Congregation, string? Speaker,
    string? OutlineNumber, string? OutlineName, string? Song,
    string? Chairman, string? Reader, string? Hospitality, string? Notes);

/// <summary>
/// A flat row in the LAM CSV envelope. <c>School</c> is the school
/// number, or null when none is given.
/// </summary>
public sealed record CsvLamRow(
    string Date, string? Person, string? PartType,
    string? Assignment, int? School);
