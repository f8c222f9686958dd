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

    /// <summary>One outline per non-blank line: a positive number, a separator, then the title.</summary>
    public static OutlineImportResult Parse(string? text)
    {
        var outlines = new List<ParsedOutline>();
        var invalid = new List<string>();
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (TryParseLine(line, out var outline)) outlines.Add(outline);
            else invalid.Add(line);
        }
        return new OutlineImportResult(outlines, invalid);
    }

    internal static bool TryParseLine(string line, out ParsedOutline outline)
    {
        outline = default;
        line = line.Trim();
        var digits = 0;
        while (digits < line.Length && char.IsAsciiDigit(line[digits])) digits++;
        if (digits == 0 || !int.TryParse(line.AsSpan(0, digits), out var number) || number <= 0) return false;
        var rest = line[digits..];
        // Spaces alone also separate: "164 Title" reads like "164 - Title".
        var trimmed = rest.TrimStart(' ');
        if (trimmed.Length > 0 && Array.IndexOf(SeparatorChars, trimmed[0]) >= 0) trimmed = trimmed[1..];
        else if (trimmed.Length == rest.Length) return false;
        var title = trimmed.Trim();
        if (title.Length == 0) return false;
        outline = new ParsedOutline(number, title);
        return true;
    }
}
