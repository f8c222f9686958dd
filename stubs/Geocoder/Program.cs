// Stand-in for the address geocoding web service the main app asks (congregation info's Kingdom Hall,
// the people map): GET /search?format=json&limit=1&q=ADDRESS answers [{"lat":"..","lon":".."}] for an
// address listed in the CSV file it was started with (lines "address;lat;lon", matched ignoring case
// and surrounding spaces), and [] for any other.
// Start: dotnet run --project stubs/Geocoder -- --urls http://127.0.0.1:5090 --csv addresses.csv
using System.Text.Json.Nodes;

Congregation.Stubs.Geocoder.GeocoderStandIn.Build(args).Run();

namespace Congregation.Stubs.Geocoder
{
    public static class GeocoderStandIn
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var csv = builder.Configuration["csv"] ?? throw new ArgumentException("usage: --csv FILE (lines address;lat;lon)");
            var places = File.ReadLines(csv)
                .Select(line => line.Split(';'))
                .Where(parts => parts.Length == 3)
                .ToDictionary(parts => parts[0].Trim(), parts => (Lat: parts[1].Trim(), Lon: parts[2].Trim()), StringComparer.OrdinalIgnoreCase);
            app.MapGet("/search", (string? q) =>
            {
                var found = new JsonArray();
                if (q != null && places.TryGetValue(q.Trim(), out var place))
                    found.Add(new JsonObject { ["lat"] = place.Lat, ["lon"] = place.Lon });
                return Results.Text(found.ToJsonString(), "application/json");
            });
            return app;
        }
    }
}
