using System.Net.Http.Headers;

namespace Congregation.Core.Territories;

public static partial class TerritoryInterchange
{
    // Yields one dictionary per CSV data row, keyed by lowercased header name.
    static IEnumerable<Dictionary<string, string>> ParseCsvMaps(string csv)
    {
        var rows = ParseCsvRows(csv);
        if (rows.Count == 0) yield break;
        // Header names are trimmed and lowercased so lookups ignore case and surrounding spaces.
        var header = rows[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
        for (var i = 1; i < rows.Count; i++)
        {
            var row = rows[i];
            // A blank line parses as a single empty field and is skipped.
            if (row.Count == 1 && string.IsNullOrWhiteSpace(row[0])) continue;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var c = 0; c < header.Count; c++)
            {
                // Short rows get empty strings for missing columns; extra fields beyond the header
                // are dropped.
                var value = c < row.Count ? row[c].Trim() : "";
                // A byte order mark may remain on the first value.
                map[header[c]] = c == 0 ? value.TrimStart('\uFEFF') : value;
            }
            yield return map;
        }
    }
}
