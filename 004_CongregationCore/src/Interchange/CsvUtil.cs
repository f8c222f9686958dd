namespace Congregation.Core.Interchange;

public static partial class CsvUtil
{
    /// <summary>
    /// Parses CSV text into one case-insensitive dictionary per data row, keyed by the trimmed
    /// header names.
    /// </summary>
    public static List<Dictionary<string, string>> Read(string csv)
    {
        var rows = new List<Dictionary<string, string>>();
        // A leading byte order mark is stripped so the first header name matches.
        var lines = SplitRecords(csv.TrimStart('\uFEFF'));
        if (lines.Count == 0)
        {
            return rows;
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

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Splits CSV text into records of fields: quoted fields may hold commas, doubled quotes and
    /// line breaks; CRLF, LF and CR all end a record.
    /// </summary>
    public static List<List<string>> SplitRecords(string csv)
    {
        var records = new List<List<string>>();
        var fields = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool quoted = false, any = false;
        for (var i = 0; i < csv.Length; i++)
        {
            var ch = csv[i];
            if (quoted)
            {
                if (ch != '"') sb.Append(ch);
                else if (i + 1 < csv.Length && csv[i + 1] == '"') { sb.Append('"'); i++; }
                else quoted = false;
                continue;
            }
            switch (ch)
            {
                case '"': quoted = true; any = true; break;
                case ',': fields.Add(sb.ToString()); sb.Clear(); any = true; break;
                case '\r' or '\n':
                    if (ch == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                    fields.Add(sb.ToString()); sb.Clear();
                    records.Add(fields); fields = new List<string>(); any = false;
                    break;
                default: sb.Append(ch); any = true; break;
            }
        }
        if (any || sb.Length > 0) { fields.Add(sb.ToString()); records.Add(fields); }
        return records;
    }

    /// <summary>The value of the first alias the row has with a non-blank value, else null.</summary>
    public static string? Get(IReadOnlyDictionary<string, string> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row.TryGetValue(name.Trim(), out var v) && !string.IsNullOrWhiteSpace(v)) return v;
        }
        return null;
    }

    /// <summary>One CSV cell: quoted when it holds a comma, quote or line break; null as empty.</summary>
    public static string Field(string? value)
    {
        value ??= "";
        return value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }

    /// <summary>A header line and one line per row, CRLF-terminated.</summary>
    internal static string Write(string[] header, IEnumerable<string?[]> rows)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var r in rows.Prepend(header)) sb.Append(string.Join(',', r.Select(Field))).Append("\r\n");
        return sb.ToString();
    }
}
