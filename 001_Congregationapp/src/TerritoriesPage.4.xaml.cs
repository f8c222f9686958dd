using System.Globalization;
using IOPath = System.IO.Path;
using Congregation.Core.Entities;
using Congregation.Core.Security;
using Congregation.Core.Services;
using Congregation.Core.Storage;
using Congregation.Core.Sync;
using Congregation.App.Services;
#if MACCATALYST
using WebKit;
#endif

namespace Congregation.App;

public partial class TerritoriesPage : ContentPage
{
    private void LoadColumnWidths()
    {
        // one-time reset so both container widths get fresh defaults
        if (Preferences.Get("terr-col-ver", 0) < 5)
        {
            foreach (var c in new[] { "num", "city", "holder", "out" })
                Preferences.Remove(ColPref + c);
            Preferences.Set("terr-col-ver", 5);
        }
        Cols.Num = new GridLength(Preferences.Get("terr-col-num", Cols.Num.Value));
        Cols.City = new GridLength(Preferences.Get("terr-col-city", Cols.City.Value));
        Cols.Holder = new GridLength(Preferences.Get("terr-col-holder", Cols.Holder.Value));
        Cols.Out = new GridLength(Preferences.Get("terr-col-out", Cols.Out.Value));
    }

    private void SaveColumnWidths()
    {
        Preferences.Set("terr-col-num", Cols.Num.Value);
        Preferences.Set("terr-col-city", Cols.City.Value);
        Preferences.Set("terr-col-holder", Cols.Holder.Value);
        Preferences.Set("terr-col-out", Cols.Out.Value);
    }

    private void OnAssignPersonChanged(object sender, EventArgs e)
    {
        if (_suppressPanel) return;
        int idx = AssignPersonPicker.SelectedIndex;
        _assignPersonId = (idx < 0 || idx >= _people.Count) ? null : _people[idx].Id;
    }

    private async void OnCheckIn(object? s, EventArgs e)
    {
        var t = Selected; if (t is null) return;
        var open = _assignments.Where(x => x.TerritoryId == t.Id && !x.DateReturned.HasValue)
                               .OrderByDescending(x => x.DateOut).FirstOrDefault();
        if (open is null) return;
        open.DateReturned = _returnDate;
        open.UpdatedAt = DateTimeOffset.UtcNow;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveTerritoryAssignmentAsync(open);
        // stay on the territory detail; just refresh it
        await LoadSubAsync();
        ReselectAndShow(t.Id);
    }

    // territory image (DB-backed)
    private async Task LoadImageAsync(Guid territoryId)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var img = await repo.GetTerritoryImageAsync(territoryId);
        if (img is null)
        {
            TerritoryImageView.Source = null;
            TerritoryImageView.IsVisible = false;
            NoImageLabel.IsVisible = true;
            RemoveImageButton.IsVisible = false;
        }
        else
        {
            var data = img.Data;
            TerritoryImageView.Source = ImageSource.FromStream(() => new MemoryStream(data));
            TerritoryImageView.IsVisible = true;
            NoImageLabel.IsVisible = false;
            RemoveImageButton.IsVisible = true;
        }
    }

    private async void OnAddImageFromFile(object? s, EventArgs e)
    {
        var t = Selected; if (t is null) return;
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions
            {
                FileTypes = FilePickerFileType.Images,
                PickerTitle = "Terület képe"
            });
            if (file is null) return;
            using var stream = await file.OpenReadAsync();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // compress so the territory row stays small enough to sync
            var payload = CompressForSync(ms.ToArray());
            await repo.SaveTerritoryImageAsync(new TerritoryImage
            {
                TerritoryId = t.Id,
                Data = payload,
                FileName = file.FileName,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty
            });
            await LoadImageAsync(t.Id);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    private async void OnRemoveImage(object? s, EventArgs e)
    {
        var t = Selected;
        if (t is null || !await DisplayAlert("Eltávolítás", "Törlöd a terület képét?", "Törlés", "Mégse")) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.DeleteTerritoryImageAsync(t.Id);
        await LoadImageAsync(t.Id);
    }

    private async void OnCaptureFromMap(object? s, EventArgs e)
    {
        var t = Selected;
        if (t is null) return;
        if (string.IsNullOrWhiteSpace(t.PointsText))
        {
            await DisplayAlert("Nincs határ", "Ehhez a területhez még nincs megrajzolt határ, amiről térképet lehetne rögzíteni. Rajzold meg a „✏ Határ” gombbal, vagy tölts fel képet fájlból.", "OK");
            return;
        }
        _captureTerritoryId = t.Id;
        CaptureMapView.Source = new HtmlWebViewSource { Html = BuildCaptureHtml(t.PointsText!) };
        CaptureOverlay.IsVisible = true;
    }

    private async void OnCaptureRotateLeft(object? s, EventArgs e)
    {
        try { await CaptureMapView.EvaluateJavaScriptAsync("rotateBy(-15)"); } catch { }
    }

    private async void OnCaptureRotateRight(object? s, EventArgs e)
    {
        try { await CaptureMapView.EvaluateJavaScriptAsync("rotateBy(15)"); } catch { }
    }

    private void OnCaptureCancel(object? s, EventArgs e) => CaptureOverlay.IsVisible = false;

    private async void OnCaptureConfirm(object? s, EventArgs e)
    {
        try
        {
            await Task.Delay(500); // let the map finish rendering
#if MACCATALYST
            var png = await CaptureMapAsync(CaptureMapView);
            CaptureOverlay.IsVisible = false;
            if (png is null || png.Length == 0)
            { await DisplayAlert("Nem sikerült", "A térkép rögzítése nem sikerült.", "OK"); return; }
            if (_captureTerritoryId is not { } tid) return;
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveTerritoryImageAsync(new TerritoryImage
            {
                TerritoryId = tid,
                Data = CompressForSync(png),
                FileName = "terkep.jpg",
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty
            });
            await LoadImageAsync(tid);
#endif
        }
        catch (Exception ex)
        {
            CaptureOverlay.IsVisible = false;
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    private string BuildCaptureHtml(string points)
    {
        return CaptureMapTemplate
            .Replace("__PTS__", points)
            .Replace("__CENTER__", _center)
            .Replace("__ZOOM__", _zoom.ToString(CultureInfo.InvariantCulture))
            .Replace("__AREACOLOR__", _areaColor)
            .Replace("__AREAWEIGHT__", _areaWeight.ToString(CultureInfo.InvariantCulture))
            .Replace("__AREADASH__", DashArray(_areaDash));
    }

#if MACCATALYST
    private async Task<byte[]?> CaptureMapAsync(WebView webView)
    {
        if (webView.Handler?.PlatformView is not global::WebKit.WKWebView platform) return null;
        var tcs = new TaskCompletionSource<byte[]?>();
        platform.TakeSnapshot(new WKSnapshotConfiguration(), (image, error) =>
        {
            try { tcs.TrySetResult(image?.AsPNG()?.ToArray()); }
            catch { tcs.TrySetResult(null); }
        });
        return await tcs.Task;
    }
#endif

    private async void OnAddTerritory(object? s, EventArgs e)
    {
        try
        {
            var number = await DisplayPromptAsync("Új terület", "Add meg a terület számát:", "Hozzáadás", "Mégse", "pl. 1");
            if (string.IsNullOrWhiteSpace(number)) return;
            var t = new Territory { Id = Guid.NewGuid(), Number = number.Trim(), UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty };
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveTerritoryAsync(t);
            // reset filters so the new (empty-category) territory is visible, pick it;
            // stay on the list — no jump into the edit view
            _catIndex = 0; CategoryButton.Text = _catItems[0];
            _statusIndex = 0; StatusButton.Text = _statusItems[0];
            SearchEntry.Text = "";
            await LoadSubAsync();
            ReselectAndShow(t.Id);
            await DisplayAlert("Terület létrehozva", $"A(z) {t.Number}. terület létrejött. A jobb oldali térkép „✏ Határ” gombjával rajzolhatod meg a határát.", "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.ToString(), "OK"); }
    }

    private void OnDrawBoundary(object? s, EventArgs e)
    {
        if (_selectedId is { } id) BeginBoundaryEdit(id);
    }

    private async void BeginBoundaryEdit(Guid territoryId)
    {
        _editTerritoryId = territoryId;
        DrawBoundaryButton.IsVisible = false;
        SubCancelButton.IsVisible = true;
        SubSaveButton.IsVisible = true;
        _editOverlayUri = ""; // fresh overlay for this territory
        // load the territory image so it can be aligned under the polygon
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var img = await repo.GetTerritoryImageAsync(territoryId);
            if (img is not null && img.Data.Length > 0)
                _editOverlayUri = "data:" + SniffImageMime(img.Data) + ";base64," + Convert.ToBase64String(img.Data);
        }
        catch { }
        MapHint.Text = _editOverlayUri.Length > 0
            ? "Igazítás: told/görgesd a térképkártyát az utcákra. Rajzolás: kattints a határ mentén, húzd a pontokat, dupla katt töröl."
            : "Rajzold meg a határt: kattints a térképre, húzd a pontokat, dupla kattintás töröl.";
        // keep the current framing when drawing on an existing territory
        var (curCenter, curZoom) = await ReadSubViewAsync();
        RebuildSubMap(curCenter, curZoom, curCenter is not null); // edit mode: polygon tools appear
    }

    private static string SniffImageMime(byte[] d)
    {
        if (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return "image/jpeg"; // JPEG
        return "image/png"; // PNG and anything else
    }

    // read the current map framing: (center "lat,lon", rounded zoom)
    private async Task<(string? Center, int? Zoom)> ReadSubViewAsync()
    {
        try
        {
            var v = CleanJsString(await SubMapView.EvaluateJavaScriptAsync("getView()"));
            int at = v.LastIndexOf('@');
            if (at > 0 && double.TryParse(v[(at + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                return (v[..at], (int)Math.Round(z));
        }
        catch { }
        return (null, null);
    }

    private async void OnSaveBoundaryEdit(object? s, EventArgs e)
    {
        if (_editTerritoryId is not { } id) return;
        try
        {
            var points = CleanJsString(await SubMapView.EvaluateJavaScriptAsync("getPolygon()"));
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var all = await repo.GetAllTerritoriesAsync();
            var t = all.FirstOrDefault(x => x.Id == id);
            if (t is not null)
            {
                t.PointsText = string.IsNullOrWhiteSpace(points) ? null : points;
                t.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SaveTerritoryAsync(t);
            }
            EndBoundaryEdit();
            await LoadSubAsync();
            ReselectAndShow(id);
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async void OnCancelBoundaryEdit(object? s, EventArgs e)
    {
        EndBoundaryEdit();
        await LoadSubAsync();
    }

    private static string? NullIf(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string CleanJsString(string? raw)
    {
        if (string.IsNullOrEmpty(raw) || raw == "null") return "";
        var s = raw.Trim();
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s[1..^1];
        return s.Replace("\\\"", "\"").Replace("\\\\", "\\").Trim();
    }

    private static string JsEscape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    private static bool TryParseCoord(string text, out double value)
    {
        value = 0d;
        return !string.IsNullOrWhiteSpace(text)
            && double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    // 0 solid, 1 dashed, 2 dotted -> dashArray (empty = solid)
    private static string DashArray(int d) => d switch { 1 => "8,6", 2 => "2,7", _ => "" };

    private void LoadBoundaryStyles()
    {
        _mainColor = Preferences.Get("terr-main-color", _mainColor);
        _mainWeight = Preferences.Get("terr-main-weight", _mainWeight);
        _mainDash = Preferences.Get("terr-main-dash", _mainDash);
        _areaColor = Preferences.Get("terr-area-color", _areaColor);
        _areaWeight = Preferences.Get("terr-area-weight", _areaWeight);
        _areaDash = Preferences.Get("terr-area-dash", _areaDash);
    }

    private async void OnBoundaryStyle(object? s, EventArgs e)
    {
        var initial = new BoundaryStyleResult(_mainColor, _mainWeight, _mainDash, _areaColor, _areaWeight, _areaDash);
        var res = await WithMapsOffscreen<BoundaryStyleResult?>(() => new BoundaryStyleModalPage(initial).ShowAsync(Navigation));
        if (res is null) return;
        _mainColor = res.MainColor; _mainWeight = res.MainWeight; _mainDash = res.MainDash;
        _areaColor = res.AreaColor; _areaWeight = res.AreaWeight; _areaDash = res.AreaDash;
        Preferences.Set("terr-main-color", _mainColor);
        Preferences.Set("terr-main-weight", _mainWeight);
        Preferences.Set("terr-main-dash", _mainDash);
        Preferences.Set("terr-area-color", _areaColor);
        Preferences.Set("terr-area-weight", _areaWeight);
        Preferences.Set("terr-area-dash", _areaDash);
        MapView.Source = new HtmlWebViewSource { Html = BuildEditorHtml(_center, _zoom, _mainPoints) };
        await LoadSubAsync();
    }

    private string BuildEditorHtml(string center, int zoom, string initialPoints)
    {
        return MapTemplate
            .Replace("__CENTER__", center)
            .Replace("__ZOOM__", zoom.ToString(CultureInfo.InvariantCulture))
            .Replace("__INITIAL__", initialPoints)
            .Replace("__MAINCOLOR__", _mainColor)
            .Replace("__MAINWEIGHT__", _mainWeight.ToString(CultureInfo.InvariantCulture))
            .Replace("__MAINDASH__", DashArray(_mainDash));
    }

    private string BuildSubHtml(string center, int zoom, string mainPoints, string territoriesJson, bool editMode, string editPoints, bool preserveView = false, string overlayUri = "")
    {
        return SubMapTemplate
            .Replace("__CENTER__", center).Replace("__ZOOM__", zoom.ToString(CultureInfo.InvariantCulture))
            .Replace("__MAIN__", mainPoints).Replace("__TERRS__", territoriesJson)
            .Replace("__EDIT__", editMode ? "true" : "false").Replace("__EDITPTS__", editPoints)
            .Replace("__NOFIT__", preserveView ? "true" : "false")
            .Replace("__OVERLAYIMG__", overlayUri)
            .Replace("__MAINCOLOR__", _mainColor).Replace("__MAINWEIGHT__", _mainWeight.ToString(CultureInfo.InvariantCulture)).Replace("__MAINDASH__", DashArray(_mainDash))
            .Replace("__AREACOLOR__", _areaColor).Replace("__AREAWEIGHT__", _areaWeight.ToString(CultureInfo.InvariantCulture)).Replace("__AREADASH__", DashArray(_areaDash));
    }
}
