/*
 * Round-trips the CSV and KML interchange formats for people, speakers, congregations, meeting
 * schedules and territories. It also checks how the readers handle a byte-order mark, Hungarian
 * headers and aliases, blank rows, merged rows and missing columns.
 */
using Congregation.Core.Interchange;
using Congregation.Core.Territories;

namespace Congregation.Tests.Core;

public class InterchangeTests
{
    [Fact]
    public void People_csv_round_trip_keeps_every_field_and_awkward_text()
    {
        var people = new[]
        {
            new CsvPerson
            {
                DisplayName = "Kovács, \"Öcsi\" János", FullName = "Kovács János", Gender = "Male",
                Address = "Fő utca 1,\nBudapest", Mobile = "+36 30 123", Privilege = "Elder",
                BaptismDate = "2001-05-12", Group = "Észak", PublicTalkNumbers = "12,45",
                Notes = "sor1\r\nsor2", Active = true, Moved = false, ClmStudent = true, Deaf = true,
            },
            new CsvPerson { DisplayName = "Nagy Éva", Active = null },
        };
        // The leading byte-order mark must be ignored. Commas, quotes and both newline styles
        // inside fields must come back unchanged, and the second person's null Active must stay
        // null.
        var text = "\uFEFF" + PeopleInterchange.WritePeopleCsv(people);
        var back = PeopleInterchange.ParsePeopleCsv(text);
        Assert.Equal(people, back);
        // The people output of the schedule exporter must be readable by the people parser.
        Assert.Equal(people, PeopleInterchange.ParsePeopleCsv(ScheduleInterchange.ExportPeopleCsv(people)));
    }

    [Fact]
    public void Hungarian_headers_aliases_and_merged_speaker_rows_are_read()
    {
        // The blank line and the row of only spaces yield no rows, which leaves one data row.
        var rows = CsvUtil.Read("\uFEFFNÉV,TELJES NÉV,Cím\r\n\r\n,Kis Anna,\"Ady u. 2\"\r\n ,  ,\r\n");
        var row = Assert.Single(rows);
        // Header lookup ignores case and an empty cell reads as null, so with aliases the first
        // listed header that holds text wins.
        Assert.Null(CsvUtil.Get(row, "Név"));
        Assert.Equal("Kis Anna", CsvUtil.Get(row, "NÉV", "Teljes név"));
        // The display name falls back to the full name, and a row with neither is dropped.
        Assert.Equal("Kis Anna", Assert.Single(PeopleInterchange.ParsePeopleCsv("NÉV,TELJES NÉV\n,Kis Anna\n,\n")).DisplayName);

        // Rows whose names differ only in case merge into one speaker. Their talk numbers are
        // joined in order, and the first row's congregation stays.
        var speakers = PeopleInterchange.ParseSpeakersCsv("Név,Gyülekezet,Program száma\nPéter,Dél,12\npéter,,45\nPál,Észak,3\n");
        Assert.Equal(["12,45", "3"], speakers.Select(s => s.TalkNumbers));
        Assert.Equal("Dél", speakers[0].CongregationName);
        var written = PeopleInterchange.WriteSpeakersCsv(speakers);
        Assert.Equal(speakers, PeopleInterchange.ParseSpeakersCsv(written));
        Assert.Equal(["A, b", "C"], PeopleInterchange.ParseCongregationsCsv(
            PeopleInterchange.WriteCongregationsCsv([new("A, b"), new("C")])).Select(c => c.Name));

        // The room column keeps only its leading number, and a row without a date is skipped.
        var lam = Assert.Single(ScheduleInterchange.ParseLamCsv("Dátum,Személy,Típus,Feladat,Terem\n2025-01-06,Kis Anna,Apply1,3. Beszélgetés,2. terem\n,x,y,z,1\n"));
        Assert.Equal(new CsvLamRow("2025-01-06", "Kis Anna", "Apply1", "3. Beszélgetés", 2), lam);
        // The empty Song cell and the absent Chairman column both read as null.
        var talk = Assert.Single(ScheduleInterchange.ParsePublicTalksCsv("Date,Speaker,OutlineNumber,Song\n2025-01-12,Pál,45,\n"));
        Assert.Equal(("Pál", "45", (string?)null, (string?)null), (talk.Speaker, talk.OutlineNumber, talk.Song, talk.Chairman));
    }

    [Fact]
    public void Territory_kml_and_csv_round_trips()
    {
        var kml = new[] { new KmlTerritory("T-1", "47.5,19.04;47.51,19.05;47.52,19.03"), new KmlTerritory("2", "1,2;3,4;5,6;7,8") };
        Assert.Equal(kml, TerritoryInterchange.ParseKml(TerritoryInterchange.WriteKml(kml)));
        // Placemarks without a namespace or with fewer than three points.
        var foreign = "<kml><Document><Placemark><name> 7 </name><Polygon><coordinates>19.1,47.1,0 19.2,47.2,0\n19.3,47.3,0</coordinates></Polygon></Placemark>"
                    + "<Placemark><name>8</name><LineString><coordinates>1,2 3,4</coordinates></LineString></Placemark></Document></kml>";
        // The name is trimmed, the coordinates are turned from longitude,latitude,altitude order
        // into latitude,longitude, and the altitude is dropped. The two-point line string yields
        // nothing.
        Assert.Equal(new KmlTerritory("7", "47.1,19.1;47.2,19.2;47.3,19.3"), Assert.Single(TerritoryInterchange.ParseKml(foreign)));

        var territories = new[] { new CsvTerritory("1", "Belváros", "Lakás", "Fő tér, páratlan", "Letter", "\"zárt\"", "1,2;3,4", "http://x", null) };
        var backT = TerritoryInterchange.ParseTerritoriesCsv(TerritoryInterchange.WriteTerritoriesCsv(territories));
        // A null written out comes back as an empty string, unlike the absent column below.
        Assert.Equal(territories[0] with { Link2 = "" }, Assert.Single(backT));
        var addresses = new[] { new CsvAddress("1", "Fő tér 1, 2. em.", "Done", null) };
        Assert.Equal(addresses[0] with { Notes = "" }, Assert.Single(TerritoryInterchange.ParseAddressesCsv(TerritoryInterchange.WriteAddressesCsv(addresses))));
        var assignments = new[] { new CsvAssignment("1", "Kis Anna", "2025. 01. 06.", null), new CsvAssignment("2", "Nagy Éva", "2025. 02. 01.", "2025. 03. 01.") };
        Assert.Equal([assignments[0] with { DateReturned = "" }, assignments[1]], TerritoryInterchange.ParseAssignmentsCsv(TerritoryInterchange.WriteAssignmentsCsv(assignments)));
        // A missing column reads as null, so the importer keeps the stored value.
        var sparse = Assert.Single(TerritoryInterchange.ParseTerritoriesCsv("Number,Name\n5,Liget\n,nincs szám\n"));
        // The row with an empty number is skipped.
        Assert.Equal(("5", "Liget", (string?)null), (sparse.Number, sparse.Name, sparse.CityArea));
    }
}
