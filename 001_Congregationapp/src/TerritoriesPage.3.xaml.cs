using System.Globalization;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class TerritoriesPage : ContentPage
{
    private async void OnLoadKml(object? s, EventArgs e)
    {
        try
        {
            var fileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".kml" } },
                { DevicePlatform.MacCatalyst, new[] { "public.data" } },
                { DevicePlatform.macOS, new[] { "public.data" } },
                { DevicePlatform.iOS, new[] { "public.data" } },
                { DevicePlatform.Android, new[] { "application/vnd.google-earth.kml+xml", "application/xml", "text/xml", "*/*" } },
            });

            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "KML fájl kiválasztása",
                FileTypes = fileTypes,
            });
            // Null means the user cancelled the picker.
            if (result == null) return;

            string kml;
            using (var stream = await result.OpenReadAsync())
            using (var reader = new StreamReader(stream)) kml = await reader.ReadToEndAsync();

            var points = ParseKmlToPoints(kml);
            if (points == null)
            {
                await DisplayAlert("Nem sikerült", "A KML fájlban nem található terület-poligon (legalább 3 koordináta).", "OK");
                return;
            }

            var repo = await _repositoryProvider.GetRepositoryAsync();
            // This always overwrites the one main boundary stored under MainId.
            await repo.SaveTerritoryBoundaryAsync(new TerritoryBoundary
            {
                Id = TerritoryBoundary.MainId, Kind = TerritoryKind.Main, Name = "Főterület",
                PointsText = points, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
            });
            _mainPoints = points;
            MapView.Source = new HtmlWebViewSource { Html = BuildEditorHtml(_center, _zoom, _mainPoints) };
            await DisplayAlert("Betöltve", "A területhatár betöltve a KML fájlból.", "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private static string? ParseKmlToPoints(string kml)
    {
        System.Xml.Linq.XDocument doc;
        try { doc = System.Xml.Linq.XDocument.Parse(kml); } catch { return null; }
        // Only the first coordinates element in the document is used. The element is matched by
        // local name, so it is found whatever KML namespace the file declares.
        var coordEl = doc.Descendants().FirstOrDefault(el => el.Name.LocalName == "coordinates");
        if (coordEl == null) return null;

        var pts = new List<string>();
        // Points are separated by any whitespace, and the values inside a point by commas. Tokens
        // that do not start with two parseable numbers are skipped without an error.
        foreach (var tok in coordEl.Value.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = tok.Split(',');
            if (parts.Length >= 2
                && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lon)
                && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lat))
            {
                // KML writes each point as "lon,lat[,alt]" while the stored text is "lat,lon" with
                // invariant culture, so "19.04,47.49,0" becomes "47.49,19.04" and any altitude is
                // dropped.
                pts.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{lat},{lon}"));
            }
        }
        // Three points are the minimum for a polygon. A null result also covers XML that cannot be
        // parsed and a file with no coordinates element; otherwise the points are joined with ';'.
        if (pts.Count < 3) return null;
        return string.Join(";", pts);
    }

    private async void OnToggleEdit(object? s, EventArgs e)
    {
        _editing = !_editing;
        // The map's edit mode is switched before the buttons, so the UI changes only after the
        // script call succeeds.
        await MapView.EvaluateJavaScriptAsync($"setEdit({(_editing ? "true" : "false")})");
        EditButton.Text = _editing ? "✔ Kész" : "✏ Szerkesztés";
        SaveButton.IsVisible = _editing;
        ClearButton.IsVisible = _editing;
        HintLabel.Text = _editing
            ? "Kattints a térképre pont hozzáadásához, húzd a pontokat, dupla kattintás töröl. Végül: Mentés."
            : "A „Szerkesztés” gombbal rajzolhatod meg a területhatárt.";
    }

    private async void OnClear(object? s, EventArgs e)
    {
        if (!await DisplayAlert("Törlés", "Biztosan törlöd a megrajzolt határt?", "Törlés", "Mégse")) return;
        await MapView.EvaluateJavaScriptAsync("clearPolygon()");
    }

    private async void OnSave(object? s, EventArgs e)
    {
        try
        {
            var raw = await MapView.EvaluateJavaScriptAsync("getPolygon()");
            var points = CleanJsString(raw);

            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveTerritoryBoundaryAsync(new TerritoryBoundary
            {
                Id = TerritoryBoundary.MainId, Kind = TerritoryKind.Main, Name = "Főterület",
                PointsText = string.IsNullOrWhiteSpace(points) ? null : points,
                UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
            });
            _mainPoints = points;
            await DisplayAlert("Mentve", "A területhatár elmentve.", "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async Task LoadSubAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();

            var terrs = await repo.GetAllTerritoriesAsync();
            _allTerritories = terrs.OrderBy(t => t.Number, StringComparer.CurrentCultureIgnoreCase).ToList();

            var assigns = await repo.GetAllTerritoryAssignmentsAsync();
            _assignments = assigns.ToList();

            var people = await repo.GetAllPeopleAsync();
            // Csak aktív személyek
            _people = people.Where(p => p.Status == PersonStatus.Active)
                            .OrderBy(p => p.LastName ?? p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
            AssignPersonPicker.ItemsSource = _people.Select(p => p.DisplayName).ToList();

            // név térkép — minden személy
            var allPeople = await repo.GetAllPeopleAsync();
            // This map includes inactive people so that past holders still show a name.
            // ToDictionary throws if two people share an Id.
            _personName = allPeople.ToDictionary(p => p.Id, p => p.DisplayName);

            var cats = await repo.GetAllTerritoryCategoriesAsync();
            _categories = cats.Select(c => c.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

            _catItems = new List<string>(_categories);
            _catItems.Insert(0, "Minden kategória");
            // The saved filter index can point past the end when categories were deleted, so it
            // falls back to "all categories".
            if (_catIndex < 0 || _catIndex >= _catItems.Count) _catIndex = 0;
            CategoryButton.Text = _catItems[_catIndex];

            StatusButton.Text = _statusItems[_statusIndex];

            // kiadással kapcsolatos adatok kategória lenyílóhoz (első elem: nincs)
            var infoCats = new List<string> { "Nincs kategória" };
            infoCats.AddRange(_categories);
            _infoCatItems = infoCats;

            RebuildList();
            RebuildSubMap(null, autoZoom: false);
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private void RebuildList()
    {
        // Index 0 is the "all categories" entry, so it applies no filter.
        var cat = _catIndex > 0 ? _catItems[_catIndex] : null;
        var status = _statusIndex;
        var search = (SearchEntry.Text ?? "").Trim();
        var today = DateOnly.FromDateTime(DateTime.Today);

        var rows = new List<TerritoryRow>();
        foreach (var t in _allTerritories)
        {
            if (cat is not null && !string.Equals(t.Category, cat, StringComparison.CurrentCultureIgnoreCase)) continue;
            if (search.Length > 0
                && !(t.Number?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false)
                && !(t.Name?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false)
                && !(t.CityArea?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false)) continue;

            var asg = _assignments.Where(a => a.TerritoryId == t.Id).ToList();
            // An open assignment is one with no DateIn. If there are several, the one with the
            // latest DateOut is treated as the current holder.
            var open = asg.Where(a => a.DateIn == null).OrderByDescending(a => a.DateOut).FirstOrDefault();
            // Max over nullable dates returns null when the territory was never returned, and the
            // status filters below rely on that null.
            var last = asg.Where(a => a.DateIn != null).Max(a => a.DateIn);

            if (!PassesStatusFilter(status, open, last, today)) continue;

            rows.Add(new TerritoryRow
            {
                TerritoryId = t.Id,
                Number = t.Number,
                CityArea = t.CityArea ?? "",
                Holder = open != null ? _personName.GetValueOrDefault(open.PersonId, "?") : "",
                DateOutText = open?.DateOut.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) ?? "",
                DateReturnedText = open == null && last != null ? last.Value.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) : "",
                BaseBg = Application.Current?.RequestedTheme == AppTheme.Dark
                    ? (open != null ? Color.FromArgb("#3A2E4A") : Color.FromArgb("#242432"))
                    : (open != null ? Color.FromArgb("#EDE3F5") : Colors.White),
            });
        }

        _rows.Clear();
        foreach (var r in Sorted(rows)) _rows.Add(r);
        CountLabel.Text = $"{_rows.Count} terület";
        // The list is rebuilt from scratch, so the selection highlight has to be applied again.
        SyncRowHighlight();
    }

    /// <summary>A kijelölt terület sorát kiemeltnek jelöli.</summary>
    private void SyncRowHighlight()
    {
        foreach (var r in _rows) r.IsSelectedRow = _selectedId is Guid id && r.TerritoryId == id;
    }

    private void OnSortNum(object? s, TappedEventArgs e) => Sort(SortCol.Number);
    private void OnSortCity(object? s, TappedEventArgs e) => Sort(SortCol.City);
    private void OnSortHolder(object? s, TappedEventArgs e) => Sort(SortCol.Holder);
    private void OnSortOut(object? s, TappedEventArgs e) => Sort(SortCol.Out);
    private void OnSortDone(object? s, TappedEventArgs e) => Sort(SortCol.Done);

    private void Sort(SortCol col)
    {
        // Tapping the active column flips the direction, and a new column always starts ascending.
        if (_sortCol == col) _sortDesc = !_sortDesc;
        else { _sortCol = col; _sortDesc = false; }
        UpdateSortIndicators();
        RebuildList();
    }

    private IEnumerable<TerritoryRow> Sorted(List<TerritoryRow> rows)
    {
        var ci = StringComparer.CurrentCultureIgnoreCase;
        // Ties on the chosen column always fall back to ascending territory number, even when the
        // main column is descending.
        IEnumerable<TerritoryRow> ByText(Func<TerritoryRow, string?> sel) => _sortDesc
            ? rows.OrderByDescending(sel, ci).ThenBy(r => NumKey(r.Number))
            : rows.OrderBy(sel, ci).ThenBy(r => NumKey(r.Number));
        return _sortCol switch
        {
            SortCol.City => ByText(r => r.CityArea),
            SortCol.Holder => ByText(r => r.Holder),
            SortCol.Out => ByText(r => r.DateOutText),
            SortCol.Done => ByText(r => r.DateReturnedText),
            _ => _sortDesc
                ? rows.OrderByDescending(r => NumKey(r.Number))
                : rows.OrderBy(r => NumKey(r.Number)),
        };
    }

    // szám (“1”, “10”, “2a”) helyes sorrendhez: a szám eleje + az eredeti szöveg
    private static (int, string) NumKey(string? s)
    {
        s ??= "";
        var i = 0;
        while (i < s.Length && char.IsDigit(s[i])) i++;
        // A leading number sorts numerically and the full text breaks ties, so "2" < "2a" < "10".
        // Text with no leading digits, including empty or null, gets int.MaxValue and sorts after
        // every numbered item.
        return ((i > 0 && int.TryParse(s[..i], out var n)) ? n : int.MaxValue, s);
    }

    private void UpdateSortIndicators()
    {
        var d = _sortDesc ? " ▼" : " ▲";
        HdrNum.Text = "Szám" + (_sortCol == SortCol.Number ? d : "");
        HdrCity.Text = "Városrész" + (_sortCol == SortCol.City ? d : "");
        HdrHolder.Text = "Hírnök" + (_sortCol == SortCol.Holder ? d : "");
        HdrOut.Text = "Kiadva" + (_sortCol == SortCol.Out ? d : "");
        HdrDone.Text = "KÉSZ" + (_sortCol == SortCol.Done ? d : "");
    }

    /// <summary>
    /// The case numbers follow the order of _statusItems, and 0 or any unknown index means no
    /// filter. Cases 4 and 5 also match territories that were never returned, including ones that
    /// are out right now.
    /// </summary>
    private static bool PassesStatusFilter(int status, TerritoryAssignment? open, DateOnly? last, DateOnly today) => status switch
    {
        1 => open == null,                                      // Szabad
        2 => open != null,                                      // Kiadva
        3 => open != null && open.DateOut < today.AddMonths(-4),   // >4 hónapja kint
        4 => last is null || last < today.AddMonths(-6),        // >6 hónapja nem használt
        5 => last is null || last < today.AddMonths(-12),       // >1 éve nem használt
        _ => true,
    };

    // A modál megnyitásának idejére a térkép-WebView-kat elrejti és a képernyőn kívülre tolja,
    // majd visszaállítja az eredeti láthatóságot és eltolást.
    private async Task<T> WithMapsOffscreen<T>(Func<Task<T>> show)
    {
        var maps = new WebView[] { MapView, SubMapView, StatsChartView };
        var saved = maps.Select(v => (v, v.IsVisible, v.TranslationX)).ToArray();
        // The views are both hidden and moved off screen while the modal is open. The finally
        // block restores every saved visibility and offset even if the modal throws.
        foreach (var v in maps) { v.IsVisible = false; v.TranslationX = -6000; }
        try { return await show(); }
        finally { foreach (var (v, vis, x) in saved) { v.IsVisible = vis; v.TranslationX = x; } }
    }

    // Felugró listás választó modál oldalon. Visszaad -1-et, ha „Mégse”.
    private Task<int> PickIndexAsync(string title, IReadOnlyList<string> options)
        => WithMapsOffscreen(async () =>
        {
            var choice = await new OptionPickerModalPage(title, options).ShowAsync(Navigation);
            // A null choice means the user cancelled, and callers check for -1.
            return choice ?? -1;
        });

    private async void OnPickCategory(object? s, EventArgs e)
    {
        var c = await PickIndexAsync("Kategória szűrő", _catItems);
        if (c < 0) return;
        _catIndex = c; CategoryButton.Text = _catItems[_catIndex]; RebuildList();
    }

    private async void OnPickStatus(object? s, EventArgs e)
    {
        var st = await PickIndexAsync("Terület státusza", _statusItems);
        if (st < 0) return;
        _statusIndex = st; StatusButton.Text = _statusItems[_statusIndex]; RebuildList();
    }

    private async void OnPickInfoCategory(object? s, EventArgs e)
    {
        var i = await PickIndexAsync("Kategória", _infoCatItems);
        if (i < 0) return;
        _infoCatIndex = i; InfoCategoryButton.Text = _infoCatItems[i];
    }

    private async void OnPickAssignType(object? s, EventArgs e)
    {
        var i = await PickIndexAsync("Kiadás módja", _assignTypeItems);
        if (i < 0) return;
        _assignTypeIndex = i; InfoAssignTypeButton.Text = _assignTypeItems[i];
    }

    private async void OnVisibilityChanged(object? s, EventArgs e)
    {
        // No save happens while _suppressPanel is set. The picker index is cast straight to
        // TerritoryVisibility, so the picker items must follow the enum's value order.
        if (_suppressPanel) return;
        var idx = VisibilityPicker.SelectedIndex;
        if (idx < 0) return;
        _visibilityIndex = idx;
        var t = Selected;
        if (t == null) return;
        t.Visibility = (TerritoryVisibility)idx;
        t.UpdatedAt = DateTimeOffset.UtcNow;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveTerritoryAsync(t);
    }

    private void OnSearchChanged(object? s, TextChangedEventArgs e) => RebuildList();

    private async void OnManageCategories(object? s, EventArgs e)
    {
        var choice = await DisplayActionSheet("Kategóriák kezelése", "Mégse", null,
            new[] { "➕ Új kategória" }.Concat(_categories.Select(c => "🗑 " + c)).ToArray());
        if (string.IsNullOrEmpty(choice) || choice == "Mégse") return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        if (choice == "➕ Új kategória")
        {
            var name = await DisplayPromptAsync("Új kategória", "Add meg a kategória nevét:",
                "Hozzáadás", "Mégse", "pl. Belváros");
            if (string.IsNullOrWhiteSpace(name)) return;
            await repo.SaveTerritoryCategoryAsync(new TerritoryCategory
            {
                Id = Guid.NewGuid(), Name = name.Trim(), UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
            });
        }
        else if (choice.StartsWith("🗑 "))
        {
            // The trash icon is one surrogate pair, two UTF-16 chars, so [2..] removes it and Trim
            // removes the space.
            var name = choice[2..].Trim();
            if (!await DisplayAlert("Törlés", $"Törlöd a(z) „{name}” kategóriát?", "Törlés", "Mégse")) return;
            var cat = (await repo.GetAllTerritoryCategoriesAsync())
                .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (cat != null) await repo.DeleteTerritoryCategoryAsync(cat.Id);
        }
        // Reloading refreshes the filter list, the info category list and the rows with the
        // changed categories.
        await LoadSubAsync();
    }
}
