namespace Congregation.Core.Interchange;

public static partial class CsvUtil
{
    /// <summary>
    /// Parses CSV text into one case-insensitive dictionary per data row, keyed by the trimmed
    /// header names.
    /// </summary>
    public static IEnumerable<Dictionary<string, string>> Read(string csv)
    {
        // A leading byte order mark is stripped so the first header name matches.
        var lines = SplitRecords(csv.TrimStart('\uFEFF'));
        if (lines.Count == 0)
        {
            yield break;
        }

        var header = lines[0].Select(s => s.Trim()).ToList();
        for (var i = 1; i < lines.Count; i++)
        {
            var fields = lines[i];
            // Rows whose fields are all blank are skipped, so trailing empty lines produce no
            // rows.
            if (fields.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Extra fields beyond the header are dropped and missing ones are simply absent, so
            // lookups must tolerate a missing key.
            for (var c = 0; c < header.Count && c < fields.Count; c++)
            {
                // A repeated header name keeps the later column's value.
                row[header[c]] = fields[c].Trim();
            }

            yield return row;
        }
    }
}
