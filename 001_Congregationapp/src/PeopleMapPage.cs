/*
 * Shows the congregation's people as coloured pins on a Leaflet map inside a WebView, and lets the
 * coordinator geocode, clear, republish and hand-correct their coordinates. LoadAsync reads the
 * profile, service groups and people from the repository, fills the placeholders of an inline HTML
 * template with JSON, and replaces the WebView source. Every action handler calls LoadAsync again
 * afterwards, so the map always shows saved data. Pin moves live only in the page's JavaScript
 * until OnSaveMovesClicked reads them back through getMoved and writes them to the repository. One
 * shared _busy flag stops the four action handlers from overlapping.
 */
using System.Globalization;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.App;

/// <summary>
/// Interactive OpenStreetMap view of the local people membership: pins coloured by service
/// group (so you can see at a glance which field the brothers and sisters belong to), with
/// a "Geocode addresses" button that turns the saved street addresses into real pins.
/// The map itself is Leaflet on an OpenStreetMap tileset inside a WebView — no API key, no
/// billing; the only dependencies are the public Leaflet CDN and OSM tile server, so the app
/// needs internet access when it's opened.
/// </summary>
public partial class PeopleMapPage : ContentPage
{
    /// <summary>
    /// Grey is used for pins and the legend entry of anyone whose group id is null or not among the
    /// loaded service groups.
    /// </summary>
    private const string NoGroupColor = "#9E9E9E";
    // Budapest city centre as a neutral starting view when the coordinator hasn't set their own
    // congregation location — the map re-centres on that anyway once they do.
    private const string DefaultCenter = "47.4979,19.0402";

    /// <summary>
    /// Resolved again on every load and action rather than cached, so each operation works against
    /// whatever repository the provider currently returns.
    /// </summary>
    private readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Set by each action handler and cleared in its finally block; while true, the other handlers
    /// return at once and late progress reports are ignored.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Sixteen colours assigned by position in the name-sorted group list, so a seventeenth group
    /// (index 16) wraps to index 0 and shares the first group's colour.
    /// </summary>
    private static readonly string[] Palette =
    {
        "#E6194B", "#3CB44B", "#4363D8", "#F58231", "#911EB4", "#42D4F4", "#F032E6",
        "#BFEF45", "#FABED4", "#469990", "#9A6324", "#800000", "#808000", "#000075",
        "#E67E22", "#1ABC9C"
    };

    // Leaflet map as a self-contained HTML page; the host page embeds it inline via HtmlWebViewSource.
    // Marker data (__PEOPLE__, __LEGEND__, __UNPLACED__) is substituted by LoadAsync.
    private const string MapTemplate = """
<!DOCTYPE html><html><head>
<meta charset="utf-8" />
<meta name="viewport" content="width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no" />
<link rel="stylesheet" href="https://unpkg.com/leaflet@1.9.4/dist/leaflet.css" />
<script src="https://unpkg.com/leaflet@1.9.4/dist/leaflet.js"></script>
<style>
 html,body,#map{height:100%;margin:0;padding:0;}
 .legend{position:absolute;right:10px;top:10px;z-index:1000;background:rgba(255,255,255,.94);
         border-radius:8px;padding:8px 10px;font:12px -apple-system,system-ui,sans-serif;color:#222;
         box-shadow:0 1px 4px rgba(0,0,0,.3);max-height:70%;overflow:auto;}
 .legend h4{margin:0 0 6px;font-size:12px;}
 .legend div{margin:2px 0;white-space:nowrap;}
 .legend i{display:inline-block;width:12px;height:12px;border-radius:50%;margin-right:6px;vertical-align:-1px;border:1px solid #fff;box-shadow:0 0 2px rgba(0,0,0,.5);}
 .pin{width:16px;height:16px;border-radius:50%;border:2px solid #fff;box-shadow:0 0 3px rgba(0,0,0,.6);}
 .place{position:absolute;left:10px;top:80px;z-index:1000;background:rgba(255,255,255,.95);border-radius:8px;padding:8px 10px;font:12px -apple-system,system-ui,sans-serif;color:#222;box-shadow:0 1px 4px rgba(0,0,0,.3);max-width:300px;}
 .place b{display:block;margin-bottom:4px;}
 .place select{max-width:280px;font-size:12px;padding:3px;}
 .place .hint{font-size:11px;color:#555;margin-top:4px;}
</style>
</head><body>
<div id="map"></div>
<div class="legend" id="legend"></div>
<div class="place" id="place" style="display:none">
 <b>Elhelyezendő testvér</b>
 <select id="placeSel"></select>
 <div class="hint">Válaszd ki, majd kattints a térképen a lakóhelyére.</div>
</div>
<script>
var people=__PEOPLE__, legend=__LEGEND__, unplaced=__UNPLACED__, moved={};
var map=L.map('map',{scrollWheelZoom:true}).setView([__CENTER__],__ZOOM__);
map.scrollWheelZoom.enable();
L.tileLayer('https://{s}.tile.openstreetmap.org/{z}/{x}/{y}.png',{maxZoom:19,attribution:'&copy; OpenStreetMap'}).addTo(map);
function dot(color){return L.divIcon({className:'',html:'<div class="pin" style="background:'+color+'"></div>',iconSize:[16,16],iconAnchor:[8,8]});}
function place(id,color,latlng,name){
  var m=L.marker(latlng,{draggable:true,icon:dot(color)}).addTo(map);
  var tip=document.createElement('span');tip.textContent=name;
  m.bindTooltip(tip,{direction:'top'});
  m.on('dragend',function(e){var ll=e.target.getLatLng();moved[id]=ll.lat+','+ll.lng;});
}
people.forEach(function(p){ place(p.id,p.color,[p.lat,p.lng],p.name); });
// Hand-place people without coordinates: pick from the list, then click the map.
var activeId=null, activeColor=null, placePanel=document.getElementById('place');
if(unplaced.length){
  var sel=document.getElementById('placeSel');
  unplaced.forEach(function(u){var o=document.createElement('option');o.value=u.id;o.textContent=u.name+(u.addr?' — '+u.addr:'');o.setAttribute('data-color',u.color);sel.appendChild(o);});
  function syncActive(){activeId=sel.value;var opt=sel.options[sel.selectedIndex];activeColor=opt?opt.getAttribute('data-color'):null;}
  sel.onchange=syncActive; syncActive();
  placePanel.style.display='block';
  map.on('click',function(e){
    if(!activeId)return;
    var name=sel.options[sel.selectedIndex].textContent;
    place(activeId,activeColor,e.latlng,name);
    moved[activeId]=e.latlng.lat+','+e.latlng.lng;
    sel.remove(sel.selectedIndex);
    if(sel.options.length){syncActive();}else{activeId=null;placePanel.style.display='none';}
  });
}
var lg=document.getElementById('legend');
if(legend.length){
  var h=document.createElement('h4');h.textContent='Szántóföldi csoportok';lg.appendChild(h);
  legend.forEach(function(g){var d=document.createElement('div'),sw=document.createElement('i');sw.style.background=g.color;d.appendChild(sw);d.appendChild(document.createTextNode(g.name));lg.appendChild(d);});
} else { lg.style.display='none'; }
function getMoved(){return JSON.stringify(moved);}
</script></body></html>
""";

    /// <summary>
    /// InitializeComponent creates the named controls (MapView, StatusLabel and the buttons) that
    /// the rest of the page uses.
    /// </summary>
    public PeopleMapPage(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        InitializeComponent();
    }

    /// <summary>
    /// Runs every time the page is shown, so the map is rebuilt from fresh data. The exception is
    /// caught here because it cannot propagate out of an async void method.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadAsync(); }
        catch (Exception ex) { SetStatus("Hiba: " + ex.Message); }
    }

    /// <summary>
    /// Builds the whole map from repository data and swaps in a new WebView source, which discards
    /// any unsaved pin moves. It sets the status only for the empty and unplaced cases; otherwise
    /// the previous text stays, and callers set their own message afterwards.
    /// </summary>
    private async Task LoadAsync()
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();

        // Centre the map on the congregation's own location (the geocoded Kingdom Hall address),
        // so a coordinator sees their field already zoomed around them. Falls back to Budapest
        // if the location can't be set / parsed.
        string center = DefaultCenter;
        // Zoom 12 is the fallback view; the branches below raise it to 13 once a real centre is
        // known.
        int zoom = 12;
        // Coordinates on the profile are strings, so they go through TryParseCoord, which also
        // accepts a comma decimal separator.
        var profile = await repo.GetCongregationProfileAsync();
        if (profile != null
            && TryParseCoord(profile.Latitude, out var pLat)
            && TryParseCoord(profile.Longitude, out var pLng))
        {
            // Formatting with the invariant culture keeps a dot decimal separator; under a comma
            // culture 47.5 would otherwise become "47,5" and break the setView([lat,lng]) array in
            // the template.
            center = string.Create(CultureInfo.InvariantCulture,
                $"{pLat},{pLng}");
            zoom = 13; // a touch closer once we know where the congregation actually is
        }

        // Sorting by name before assigning colours keeps each group's colour stable between loads;
        // adding a group alphabetically before others shifts the colours of the groups after it.
        var groups = (await repo.GetAllServiceGroupsAsync())
            .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var groupColor = new Dictionary<Guid, string>();
        for (var i = 0; i < groups.Count; i++)
        {
            groupColor[groups[i].Id] = Palette[i % Palette.Length];
        }

        // Loaded once and split in two: people with both coordinates become pins, and the rest may
        // go on the placement list.
        var allPeople = await repo.GetAllPeopleAsync();
        var people = allPeople
            .Where(p => p.Latitude.HasValue && p.Longitude.HasValue)
            .ToList();

        // If there's no congregation location yet, centre on the people so the
        // coordinator at least sees where the brothers and sisters are.
        if (profile == null && people.Count > 0)
        {
            // Runs only when there is no profile at all; a profile whose coordinates fail to parse
            // keeps the default centre. Example: two people at 47.0 and 48.0 latitude centre the
            // map at 47.5.
            var lat = people.Average(p => p.Latitude!.Value);
            var lng = people.Average(p => p.Longitude!.Value);
            center = string.Create(CultureInfo.InvariantCulture, $"{lat},{lng}");
            zoom = 13;
        }

        // The lowercase property names must match what the template script reads (p.id, p.lat,
        // p.lng, p.name, p.color). The projection is lazy and is only enumerated when it is
        // serialized below.
        var pins = people.Select(p =>
        {
            // A null group id is looked up as Guid.Empty; on a miss, color stays null and the grey
            // fallback is used.
            groupColor.TryGetValue(p.ServiceGroupId ?? Guid.Empty, out var color);
            return new
            {
                id = p.Id.ToString(),
                lat = p.Latitude!.Value,
                lng = p.Longitude!.Value,
                name = p.DisplayName,
                color = color ?? NoGroupColor
            };
        });

        // People without coordinates (e.g. no address to geocode) get a manual placement list
        // — pick a name, then click the map where they live. Moved pins
        // are collected and written back as their coordinates.
        var unplaced = allPeople
            .Where(p => (p.Latitude is null || p.Longitude is null) && p.Status == PersonStatus.Active)
            .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(p =>
            {
                // Only active people are offered for hand placement. A null address becomes an
                // empty string, so the script's u.addr test skips the dash suffix.
                groupColor.TryGetValue(p.ServiceGroupId ?? Guid.Empty, out var color);
                return new { id = p.Id.ToString(), name = p.DisplayName, addr = p.Address ?? "", color = color ?? NoGroupColor };
            })
            .ToList();

        // Counts only placed people, so a grey pin always has a legend entry, while an unplaced
        // person without a group never adds one.
        var hasNoGroup = people.Any(p => p.ServiceGroupId is null
            || !groupColor.ContainsKey(p.ServiceGroupId.Value));

        // Pin colours come first, then the legend — same palette, same order, so the map stays readable.
        var legend = groups
            .Where(g => people.Any(p => p.ServiceGroupId == g.Id))
            .Select(g => new { name = g.Name, color = groupColor[g.Id] })
            .ToList();
        if (hasNoGroup)
        {
            // Appended after the real groups, so the grey entry is always last in the legend.
            legend.Add(new { name = "Nincs csoport", color = NoGroupColor });
        }

        // The three JSON payloads are pasted into the script as JavaScript literals, so their
        // encoding must be valid inside an inline script block.
        var json = new System.Text.Json.JsonSerializerOptions
        {
            // All Unicode ranges allowed — names are plain text; don't escape Unicode into \u00XX,
            // while HTML-sensitive characters stay escaped inside the inline script.
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All)
        };
        // Placeholders are plain text replacements. __CENTER__ and __ZOOM__ go in raw as numbers,
        // while the other three become JSON arrays assigned to people, legend and unplaced.
        MapView.Source = new HtmlWebViewSource
        {
            Html = MapTemplate
                .Replace("__CENTER__", center)
                .Replace("__ZOOM__", zoom.ToString(CultureInfo.InvariantCulture))
                .Replace("__PEOPLE__", System.Text.Json.JsonSerializer.Serialize(pins, json))
                .Replace("__LEGEND__", System.Text.Json.JsonSerializer.Serialize(legend, json))
                .Replace("__UNPLACED__", System.Text.Json.JsonSerializer.Serialize(unplaced, json))
        };

        // Save button appears once there's a pin to move or an unplaced person to hand-place.
        SaveMovesButton.IsVisible = people.Count > 0 || unplaced.Count > 0;

        // When nobody is placed or placeable, the status prompts the user to run geocoding.
        if (people.Count == 0 && unplaced.Count == 0)
        {
            SetStatus("Még egy testvér sincs a térképen. Kattints a „Címek geokódolása” gombra a lakcímek beméréséhez.");
        }
        else if (unplaced.Count > 0)
        {
            SetStatus($"{people.Count} testvér a térképen. {unplaced.Count} még hiányzik — " +
                      "a bal oldali listából válaszd ki, majd kattints a térképre a lerakáshoz. Végül „Módosítások mentése”.");
        }
    }

    /// <summary>
    /// Progress updates the status label while geocoding runs; afterwards the map is reloaded and a
    /// summary lists the addresses that failed.
    /// </summary>
    private async void OnGeocodeClicked(object? sender, EventArgs e)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        GeocodeButton.IsEnabled = false;
        SetStatus("Geokódolás folyamatban…");
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // The service URL is reread from preferences before every run, falling back to the
            // service default, so a changed setting applies on the next click.
            Congregation.Core.Services.GeocodingService.Url = Preferences.Default.Get("geocoding.url", Congregation.Core.Services.GeocodingService.DefaultUrl);
            // Reports arrive posted; one that comes after the run has finished must not hide the result.
            var progress = new Progress<(int done, int total)>(p =>
            {
                // A total of 0 means there is nothing to geocode; otherwise the label shows
                // done/total, for example 3/10.
                if (_busy) SetStatus(p.total == 0 ? "Nincs geokódolandó cím." : $"Geokódolás: {p.done}/{p.total}…");
            });
            var result = await Congregation.Core.Services.GeocodingService.GeocodePeopleAsync(
                repo, false, progress);
            // The map is reloaded first, so its own status line does not hide the result.
            await LoadAsync();
            // Total counts the addresses attempted; when it is 0 the status explains that everyone
            // already has coordinates or has no address.
            if (result.Total == 0)
            {
                SetStatus("Nincs új geokódolandó cím (mindenkinek van már koordinátája, vagy nincs megadva cím).");
            }
            else
            {
                // The failed entries are joined with commas into an extra sentence, which is
                // omitted when nothing failed.
                var note = result.Failed.Count == 0 ? "" : $" Nem sikerült: {string.Join(", ", result.Failed)}.";
                SetStatus($"Kész: {result.Geocoded}/{result.Total} cím bemérve.{note}");
            }
        }
        catch (Exception ex)
        {
            SetStatus("Geokódolás sikertelen: " + ex.Message);
        }
        finally
        {
            GeocodeButton.IsEnabled = true;
            _busy = false;
        }
    }

    // Republish every person's coordinates so the mobile devices pick them up on their next sync.
    private async void OnResyncClicked(object? sender, EventArgs e)
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        ResyncButton.IsEnabled = false;
        SetStatus("Koordináták küldése a mobil eszközökre…");
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // The returned count of republished people is shown in the status message.
            var n = await Congregation.Core.Services.GeocodingService.ResyncCoordinatesAsync(repo);
            SetStatus($"{n} testvér koordinátája újraküldve — a mobilon a következő szinkronnál megjelennek.");
        }
        catch (Exception ex)
        {
            SetStatus("Küldés sikertelen: " + ex.Message);
        }
        finally { ResyncButton.IsEnabled = true; _busy = false; }
    }

    private async void OnClearClicked(object? sender, EventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // DisplayAlert returns true only for the accept button. _busy is set after the dialog, so
        // cancelling leaves the page state untouched.
        var ok = await DisplayAlert("Koordináták törlése",
            "Biztosan törlöd MINDEN testvér bemért koordinátáját? A címek megmaradnak, csak a térképi pontok tűnnek el, hogy tiszta lapról geokódolhass újra.",
            "Törlés", "Mégse");
        if (!ok)
        {
            return;
        }
        _busy = true;
        ClearButton.IsEnabled = false;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // Clears coordinates only; addresses stay, so the following reload shows everyone on
            // the placement list for a fresh geocoding run.
            var cleared = await Congregation.Core.Services.GeocodingService.ClearAllCoordinatesAsync(repo);
            await LoadAsync();
            SetStatus($"{cleared} koordináta törölve. Kattints a „Címek geokódolása” gombra az újrakezdéshez.");
        }
        catch (Exception ex)
        {
            SetStatus("Törlés sikertelen: " + ex.Message);
        }
        finally
        {
            ClearButton.IsEnabled = true;
            _busy = false;
        }
    }

    private async void OnSaveMovesClicked(object? sender, EventArgs e)
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        SaveMovesButton.IsEnabled = false;
        try
        {
            // getMoved returns a JSON object keyed by person id, each value "lat,lng". It arrives
            // as a quoted JS string result, so CleanJsString unwraps it before parsing.
            var raw = CleanJsString(await MapView.EvaluateJavaScriptAsync("getMoved()"));
            if (string.IsNullOrWhiteSpace(raw) || raw == "{}")
            {
                SetStatus("Nincs áthelyezett jelölő.");
                // The early return still passes through finally, which re-enables the button and
                // clears _busy.
                return;
            }
            var moves = System.Text.Json.JsonSerializer
                .Deserialize<Dictionary<string, string>>(raw);
            if (moves is null || moves.Count == 0)
            {
                SetStatus("Nincs áthelyezett jelölő.");
                return;
            }

            var repo = await _repositoryProvider.GetRepositoryAsync();
            int saved = 0;
            // Each id appears once because the script overwrites moved[id] on every drag, so only
            // a pin's final position is saved.
            foreach (var (idStr, latlng) in moves)
            {
                // Entries with a malformed id or position are skipped silently and not counted in
                // saved.
                if (!Guid.TryParse(idStr, out var id))
                {
                    continue;
                }
                var parts = latlng.Split(',');
                // JavaScript formats numbers with a dot, so the invariant culture parses them. For
                // example "47.51,19.04" splits into 47.51 and 19.04.
                if (parts.Length != 2
                    || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                    || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
                {
                    continue;
                }
                var person = await repo.FindPersonAsync(id);
                if (person != null)
                {
                    person.Latitude = lat;
                    person.Longitude = lng;
                    // The update time is stamped in UTC before saving, alongside the new
                    // coordinates.
                    person.UpdatedAt = DateTimeOffset.UtcNow;
                    await repo.SavePersonAsync(person);
                    saved++;
                }
            }
            // Reloading rebuilds the page script, which resets moved to empty so the same moves
            // cannot be saved twice.
            await LoadAsync();
            SetStatus($"{saved} jelölő új helye elmentve.");
        }
        catch (Exception ex)
        {
            SetStatus("Mentés sikertelen: " + ex.Message);
        }
        finally
        {
            SaveMovesButton.IsEnabled = true;
            _busy = false;
        }
    }

    private void SetStatus(string text)
    {
        StatusLabel.Text = text;
        // Empty text hides the label instead of leaving a blank row.
        StatusLabel.IsVisible = !string.IsNullOrEmpty(text);
    }

    /// <summary>
    /// Null or blank input returns false with value 0. A comma is treated as the decimal separator,
    /// so "47,4979" parses as 47.4979.
    /// </summary>
    private static bool TryParseCoord(string? text, out double value)
    {
        value = 0;
        return !string.IsNullOrWhiteSpace(text)
               && double.TryParse(text.Replace(',', '.'),
                   NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static string CleanJsString(string? raw)
    {
        // WebView JS results come back JSON-ish: strings are sent JSON-quoted and quote/
        // backslash-escaped (\" \\). Decode that one layer — String.Trim('"') would only
        // touch the outer quotes and leave the \" runs behind, which broke the save parse.
        if (string.IsNullOrEmpty(raw) || raw == "null")
        {
            return "";
        }
        // Example: the result "{\"a\":\"1,2\"}" loses its outer quotes and then its escaping,
        // becoming {"a":"1,2"} ready for the JSON parser.
        var s = raw.Trim();
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"')
        {
            s = s[1..^1];
        }
        return s.Replace("\\\"", "\"").Replace("\\\\", "\\").Trim();
    }
}
