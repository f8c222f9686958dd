using Congregation.Core.Entities;

namespace Congregation.Core.PublicTalks;

/// <summary>One outline number with its title.</summary>
public readonly record struct ParsedOutline(int Number, string Title);

/// <summary>Parsed outlines plus the lines that could not be read.</summary>
public sealed record OutlineImportResult(
    IReadOnlyList<ParsedOutline> Outlines,
    IReadOnlyList<string> InvalidLines);

/// <summary>Parses a pasted list of outline numbers and titles.</summary>
public static class OutlineImportParser
{
    /// <summary>
    /// Tab, dot, hyphen, em dash and en dash all count as the break between number and title, so
    /// "12 – Title" and "12\tTitle" read alike.
    /// </summary>
    private static readonly char[] SeparatorChars = { '\t', '.', '-', '—', '–' };
}
