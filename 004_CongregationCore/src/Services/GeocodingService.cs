using System.Globalization;
using System.Text.Json;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Services;

/// <summary>
/// Turns the people's street addresses into map coordinates through a Nominatim-style search
/// service (<c>GET {Url}?format=json&amp;limit=1&amp;q=ADDRESS</c> answering
/// <c>[{"lat":"..","lon":".."}]</c>, <c>[]</c> when not found), and re-sends or clears them.
/// </summary>
public static class GeocodingService
{
    public const string DefaultUrl = "https://nominatim.openstreetmap.org/search";

    /// <summary>The search endpoint; the app sets it from its <c>geocoding.url</c> preference.</summary>
    public static string Url { get; set; } = DefaultUrl;

    public sealed record GeocodeResult(int Total, int Geocoded, IReadOnlyList<string> Failed);

    /// <summary>
    /// Geocodes the address of everyone who has one and no coordinates yet (with FORCE, everyone with
    /// an address) and saves the coordinates found. Failed lists the names whose address was not found.
    /// </summary>
    public static async Task<GeocodeResult> GeocodePeopleAsync(ICongregationRepository repository, bool force,
        IProgress<(int done, int total)>? progress = null, CancellationToken cancellationToken = default)
    {
        var todo = (await repository.GetAllPeopleAsync(cancellationToken))
            .Where(p => !string.IsNullOrWhiteSpace(p.Address) && (force || p.Latitude is null || p.Longitude is null))
            .ToList();
        progress?.Report((0, todo.Count));
        var failed = new List<string>();
        var geocoded = 0;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("CongregationApp/1.0 (scheduling app)");
        for (var i = 0; i < todo.Count; i++)
        {
            var person = todo[i];
            if (await LookupAsync(http, person.Address!.Trim(), cancellationToken) is { } point)
            {
                (person.Latitude, person.Longitude) = point;
                person.UpdatedAt = DateTimeOffset.UtcNow;
                await repository.SavePersonAsync(person, cancellationToken);
                geocoded++;
            }
            else
                failed.Add(person.DisplayName);
            progress?.Report((i + 1, todo.Count));
        }
        return new GeocodeResult(todo.Count, geocoded, failed);
    }

    /// <summary>The first hit's coordinates, or null when the service finds nothing.</summary>
    public static async Task<(double Lat, double Lon)?> LookupAsync(HttpClient http, string address, CancellationToken cancellationToken = default)
    {
        var json = await http.GetStringAsync($"{Url}?format=json&limit=1&q={Uri.EscapeDataString(address)}", cancellationToken);
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return null;
        var hit = doc.RootElement[0];
        return double.TryParse(hit.GetProperty("lat").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            && double.TryParse(hit.GetProperty("lon").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
            ? (lat, lon) : null;
    }

    /// <summary>Saves everyone who has coordinates again, so the next sync sends them; returns how many.</summary>
    public static async Task<int> ResyncCoordinatesAsync(ICongregationRepository repository, CancellationToken cancellationToken = default)
    {
        var count = 0;
        foreach (var person in await repository.GetAllPeopleAsync(cancellationToken))
        {
            if (person.Latitude is null || person.Longitude is null) continue;
            person.UpdatedAt = DateTimeOffset.UtcNow;
            await repository.SavePersonAsync(person, cancellationToken);
            count++;
        }
        return count;
    }

    /// <summary>Removes every person's coordinates (addresses stay); returns how many were cleared.</summary>
    public static async Task<int> ClearAllCoordinatesAsync(ICongregationRepository repository, CancellationToken cancellationToken = default)
    {
        var count = 0;
        foreach (var person in await repository.GetAllPeopleAsync(cancellationToken))
        {
            if (person.Latitude is null && person.Longitude is null) continue;
            person.Latitude = person.Longitude = null;
            person.UpdatedAt = DateTimeOffset.UtcNow;
            await repository.SavePersonAsync(person, cancellationToken);
            count++;
        }
        return count;
    }
}
