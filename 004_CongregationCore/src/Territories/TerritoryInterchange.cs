/*
 * Converts territories to and from KML polygons and CSV tables. The KML pair swaps each point
 * between PointsText's lat,lng and KML's lon,lat, and WriteKml closes the ring that ParseKml
 * reopens. The three CSV readers share ParseCsvMaps, which turns each data row into a dictionary
 * keyed by header, and Col, which takes the first column present among English and Hungarian
 * aliases. The writers' English headers, lowercased, are aliases their parsers accept, so exported
 * files read back.
 */
using System.Xml.Linq;
using Congregation.Core.Interchange;

namespace Congregation.Core.Territories;

/// <summary>
/// Territory KML and CSV files: what a Write* method writes, the matching Parse* reads back.
/// PointsText is "lat,lng;lat,lng;…"; KML coordinates are "lon,lat[,alt]".
/// </summary>
public static partial class TerritoryInterchange
{
    /// <summary>
    /// Every element WriteKml builds is put in this namespace; ParseKml ignores namespaces.
    /// </summary>
    static readonly XNamespace Kml = "http://www.opengis.net/kml/2.2";

    /// <summary>Each Placemark with at least three points: its name is the territory number.</summary>
    public static IReadOnlyList<KmlTerritory> ParseKml(string kml)
    {
        // A leading byte order mark is removed first; malformed XML throws from XDocument.Parse.
        var doc = XDocument.Parse(kml.TrimStart('\uFEFF'));
        var list = new List<KmlTerritory>();
        // Elements are matched by local name, so files with or without the KML namespace read alike.
        foreach (var pm in doc.Descendants().Where(e => e.Name.LocalName == "Placemark"))
        {
            // Only the first coordinates element in the placemark is read, so later rings
            // contribute nothing.
            var coords = pm.Descendants().FirstOrDefault(e => e.Name.LocalName == "coordinates")?.Value;
            if (coords is null) continue;
            // Tuples split on any whitespace; each "lon,lat[,alt]" becomes "lat,lon", dropping
            // altitude, and tuples without a comma are skipped. For example "19.04,47.49,0"
            // becomes "47.49,19.04".
            var points = coords.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Split(','))
                .Where(p => p.Length >= 2)
                .Select(p => p[1].Trim() + "," + p[0].Trim())
                .ToList();
            // A closed ring repeats its first point at the end; PointsText keeps it open.
            if (points.Count > 3 && points[0] == points[^1]) points.RemoveAt(points.Count - 1);
            // The closing point is removed only when more than three entries remain, so a
            // three-entry list with matching ends is kept as is.
            if (points.Count < 3) continue;
            // The name comes only from a direct child element and is trimmed; none gives an empty
            // number.
            var name = pm.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value.Trim() ?? "";
            list.Add(new KmlTerritory(name, string.Join(";", points)));
        }
        return list;
    }

    public static string WriteKml(IEnumerable<KmlTerritory> territories)
    {
        var doc = new XElement(Kml + "Document");
        foreach (var t in territories)
        {
            // Each "lat,lng" goes back to "lon,lat,0", with altitude fixed at zero; entries
            // without a comma are dropped.
            var coords = t.PointsText.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(','))
                .Where(p => p.Length >= 2)
                .Select(p => p[1].Trim() + "," + p[0].Trim() + ",0")
                .ToList();
            // A territory with no usable points gets no Placemark at all.
            if (coords.Count == 0) continue;
            // KML rings repeat their first point at the end; ParseKml strips it again when
            // reading.
            coords.Add(coords[0]);
            doc.Add(new XElement(Kml + "Placemark",
                new XElement(Kml + "name", t.Number),
                new XElement(Kml + "Polygon",
                    new XElement(Kml + "outerBoundaryIs",
                        new XElement(Kml + "LinearRing",
                            new XElement(Kml + "coordinates", string.Join(" ", coords)))))));
        }
        // The XML declaration is prepended by hand because XElement.ToString leaves it out.
        return new XDeclaration("1.0", "UTF-8", null) + Environment.NewLine
            + new XElement(Kml + "kml", doc).ToString();
    }

    /// <summary>
    /// Rows with a blank number are dropped. Every other column is optional and null when absent.
    /// </summary>
    public static IReadOnlyList<CsvTerritory> ParseTerritoriesCsv(string csv) =>
        ParseCsvMaps(csv)
            .Select(m => (m, number: Col(m, "number", "szám", "szam")))
            .Where(x => !string.IsNullOrWhiteSpace(x.number))
            .Select(x => new CsvTerritory(x.number!,
                Col(x.m, "cityarea", "városrész", "varosresz"), Col(x.m, "category", "kategória", "kategoria"),
                Col(x.m, "name", "név", "nev"), Col(x.m, "assignmenttype", "kiutalás módja"),
                Col(x.m, "notes", "megjegyzés", "megjegyzes"), Col(x.m, "points", "pointstext", "határ"),
                Col(x.m, "link1"), Col(x.m, "link2")))
            .ToList();

    /// <summary>
    /// A row needs both a number and an address; "territorynumber" is preferred over "number" when
    /// both columns exist.
    /// </summary>
    public static IReadOnlyList<CsvAddress> ParseAddressesCsv(string csv) =>
        ParseCsvMaps(csv)
            .Select(m => (number: Col(m, "territorynumber", "number", "szám", "szam"), address: Col(m, "address", "cím", "cim"), m))
            .Where(x => !string.IsNullOrWhiteSpace(x.number) && !string.IsNullOrWhiteSpace(x.address))
            .Select(x => new CsvAddress(x.number!, x.address!, Col(x.m, "status", "állapot", "allapot"), Col(x.m, "notes", "megjegyzés", "megjegyzes")))
            .ToList();

    /// <summary>
    /// Missing person or date-out columns become empty strings while DateReturned stays null; no
    /// date text is parsed here.
    /// </summary>
    public static IReadOnlyList<CsvAssignment> ParseAssignmentsCsv(string csv) =>
        ParseCsvMaps(csv)
            .Select(m => (number: Col(m, "territorynumber", "number", "szám", "szam"), m))
            .Where(x => !string.IsNullOrWhiteSpace(x.number))
            .Select(x => new CsvAssignment(x.number!, Col(x.m, "person", "personname", "név", "nev") ?? "",
                Col(x.m, "dateout", "kiadva") ?? "", Col(x.m, "datereturned", "visszaadva")))
            .ToList();

    /// <summary>
    /// Cell quoting and escaping are left to CsvUtil.Write.
    /// </summary>
    public static string WriteTerritoriesCsv(IEnumerable<CsvTerritory> rows) =>
        CsvUtil.Write(["Number", "CityArea", "Category", "Name", "AssignmentType", "Notes", "Points", "Link1", "Link2"],
            rows.Select(r => new[] { r.Number, r.CityArea, r.Category, r.Name, r.AssignmentType, r.Notes, r.PointsText, r.Link1, r.Link2 }));

    public static string WriteAddressesCsv(IEnumerable<CsvAddress> rows) =>
        CsvUtil.Write(["TerritoryNumber", "Address", "Status", "Notes"],
            rows.Select(r => new[] { r.TerritoryNumber, r.Address, r.Status, r.Notes }));

    public static string WriteAssignmentsCsv(IEnumerable<CsvAssignment> rows) =>
        CsvUtil.Write(["TerritoryNumber", "Person", "DateOut", "DateReturned"],
            rows.Select(r => new[] { r.TerritoryNumber, r.PersonName, r.DateOut, r.DateReturned }));


    // The first alias present as a column gives the value; no such column gives null.
    static string? Col(Dictionary<string, string> map, params string[] keys)
    {
        // A present but empty column still counts: its empty string is returned and later aliases
        // are not tried.
        foreach (var k in keys)
            if (map.TryGetValue(k, out var v)) return v;
        return null;
    }

    static List<List<string>> ParseCsvRows(string csv) => CsvUtil.SplitRecords(csv);

    // Yields one dictionary per CSV data row, keyed by lowercased header name.
    static IEnumerable<Dictionary<string, string>> ParseCsvMaps(string csv)
    {
        var rows = ParseCsvRows(csv);
        // Empty input yields nothing, and a header-only input yields no maps either.
        if (rows.Count == 0) yield break;
        // Headers are trimmed, stripped of a byte order mark and lowercased so the lowercase
        // aliases in Col match any casing.
        var header = rows[0].Select(h => h.Trim().TrimStart('\uFEFF').ToLowerInvariant()).ToList();
        for (var i = 1; i < rows.Count; i++)
        {
            var row = rows[i];
            // A row that is a single blank field, such as an empty line, is skipped.
            if (row.Count == 1 && string.IsNullOrWhiteSpace(row[0])) continue;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var c = 0; c < header.Count; c++)
            {
                // Short rows are padded with empty strings and cells past the header are ignored,
                // so each map has a key for every header name.
                var value = c < row.Count ? row[c].Trim() : "";
                // If two headers lowercase to the same name, the later column's value wins.
                map[header[c]] = c == 0 ? value.TrimStart('\uFEFF') : value;
            }
            yield return map;
        }
    }
}
