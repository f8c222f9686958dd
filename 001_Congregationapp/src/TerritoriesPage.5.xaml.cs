using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using Congregation.Core.Entities;
using Microsoft.Maui.Graphics;
using Congregation.Core.Storage;

namespace Congregation.App;

/// <summary>
/// Territóriumok kezelése.
/// </summary>
public partial class TerritoriesPage : ContentPage
{
    private static readonly Color AvailableColor = Color.FromArgb("#2E8B57");
    private static readonly Color OutColor = Color.FromArgb("#C0392B");
    private static readonly int[] DashPeriods = { 3, 6, 12, 24 };

    /// <summary>
    /// A gyülekezet koordinátáira állítja a térképet, betölti a fő határvonalat,
    /// majd megjeleníti a szerkesztőt.
    /// </summary>
    private async Task LoadEditorMapAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var profile = await repo.GetCongregationProfileAsync();
            // The map is recentred only when a profile exists and both coordinates parse;
            // otherwise the current centre and zoom are kept.
            if (profile is not null
                && TryParseCoord(profile.Latitude, out var lat)
                && TryParseCoord(profile.Longitude, out var lng))
            {
                // Formatting with the invariant culture keeps a dot as the decimal separator, so
                // the comma stays the only separator between latitude and longitude even under a
                // Hungarian locale.
                _center = string.Create(CultureInfo.InvariantCulture, $"{lat},{lng}");
                _zoom = 13;
            }

            var boundaries = await repo.GetAllTerritoryBoundariesAsync();
            // With no main boundary the empty string is passed on, so the editor opens without a
            // drawn outline.
            _mainPoints = boundaries.FirstOrDefault(b => b.Id == TerritoryBoundary.MainId)?.PointsText ?? "";
            MapView.Source = new HtmlWebViewSource { Html = BuildEditorHtml(_center, _zoom, _mainPoints) };
        }
        catch (Exception ex)
        {
            // Any failure while loading is shown to the user instead of propagating out of the
            // async method.
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    // ── Helpers ──

    /// <summary>Magyar rövid hónapnév (1-12) — a Chart.js X tengely címkéihez.</summary>
    private static string HuMonthShort(int m) => m switch
    {
        1 => "jan", 2 => "feb", 3 => "már", 4 => "ápr", 5 => "máj", 6 => "jún",
        7 => "júl", 8 => "aug", 9 => "szep", 10 => "okt", 11 => "nov", _ => "dec",
    };
}
