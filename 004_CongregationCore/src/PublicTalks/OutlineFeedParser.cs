using System.Text.Json;

namespace Congregation.Core.PublicTalks;

/// <summary>Parses the JW.org test outline feed.</summary>
public static class OutlineFeedParser
{
    /// <summary>
    /// Keys are tried in this order; the first present one supplies the number.
    /// </summary>
    private static readonly string[] NumberKeys = { "number", "num", "id" };
    /// <summary>
    /// Same order rule for the title: "title" wins over "outline", then "name".
    /// </summary>
    private static readonly string[] TitleKeys = { "title", "outline", "name" };

    /// <summary>
    /// The feed is a JSON array of outline objects, or an object holding such an array; text that
    /// is not JSON is read line by line like a pasted list.
    /// </summary>
    public static OutlineImportResult ParseFeed(string feed)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(feed); }
        catch (JsonException) { return OutlineImportParser.Parse(feed); }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
                root = root.EnumerateObject().Select(p => p.Value).FirstOrDefault(v => v.ValueKind == JsonValueKind.Array);
            var outlines = new List<ParsedOutline>();
            var invalid = new List<string>();
            if (root.ValueKind != JsonValueKind.Array) return new OutlineImportResult(outlines, invalid);
            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String && OutlineImportParser.TryParseLine(item.GetString()!, out var line))
                    outlines.Add(line);
                else if (item.ValueKind == JsonValueKind.Object
                    && First(item, NumberKeys) is { } n && int.TryParse(n.Trim(), out var number) && number > 0
                    && First(item, TitleKeys) is { } t && t.Trim().Length > 0)
                    outlines.Add(new ParsedOutline(number, t.Trim()));
                else
                    invalid.Add(item.GetRawText());
            }
            return new OutlineImportResult(outlines, invalid);
        }
    }

    // Property names match case-insensitively; numbers may be JSON numbers or strings.
    private static string? First(JsonElement item, string[] keys)
    {
        foreach (var key in keys)
            foreach (var p in item.EnumerateObject())
                if (string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                    return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
        return null;
    }
}
