using System.Collections.ObjectModel;
using System.Globalization;
using Congregation.App.Storage;
using Congregation.App.Sync;
using Congregation.Core.Entities;
using Congregation.Core.Improvements;
using Congregation.Core.Storage;
using Microsoft.Maui.Controls;
#if MACCATALYST
using UniformTypeIdentifiers;
using UIKit;
using Foundation;
#endif

namespace Congregation.App;

public partial class TerritoriesPage : ContentPage
{
    private readonly ObservableCollection<TerritoryRow> _rows = new();
    private readonly ObservableCollection<TerritoryAddressRow> _addressRows = new();
    private string _center = "47.4979,19.0402";
    private int _zoom = 12;
    private string _mainPoints = "";

    // Cached full data for the dashboard.
    private List<Territory> _allTerritories = new();
    private List<string> _categories = new();
    private List<TerritoryAssignment> _assignments = new();
    private List<Person> _people = new();
    private Dictionary<Guid, string> _personName = new();
    private int _dashPeriodMonths = 6;
    private List<string> _catItems = new() { "Minden kategória" };
    private readonly List<string> _statusItems = new()
    {
        "Minden terület",
        "Elérhető",
        "Bemunkálás alatt",
        "Lejárt terület",
        "Nem munkálták 6 hónapja",
        "Nem munkálták 12 hónapja"
    };
    private List<string> _infoCatItems = new() { "Nincs kategória" };
    private readonly List<string> _assignTypeItems = new() { "Személyesen", "Levél", "Telefon" };
    private readonly List<string> _visibilityItems = new() { "Gyülekezet", "Szántóföldi csoportok", "Család", "Személyek" };
    private int _activeRightTab = 1;
    private string _editOverlayUri = "";
    private string _mainColor = "#2E6E8E";
    private int _mainWeight = 3;
    private string _areaColor = "#C0392B";
    private int _areaWeight = 2;

    public TerritoriesPage(CongregationRepositoryProvider repositoryProvider, SyncCoordinator syncCoordinator)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _syncCoordinator = syncCoordinator;
        LoadColumnWidths();
        LoadBoundaryStyles();
        if (Application.Current is not null)
        {
            Application.Current.RequestedThemeChanged += (_, _) => RebuildList();
        }
        TerritoryList.ItemsSource = _rows;
        AddressList.ItemsSource = _addressRows;
        UpdateSortIndicators();
        InfoAssignTypeButton.Text = _assignTypeItems[0];
        VisibilityPicker.ItemsSource = _visibilityItems;
        InfoCategoryButton.Text = _infoCatItems[0];
        ShowRightTab(1);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!_mainLoaded)
        {
            _mainLoaded = true;
            await LoadMainAsync();
        }
        await LoadSubAsync();
        if (DashboardView.IsVisible)
        {
            PopulateDashboard();
        }
        SetupKeyboardNav();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        TeardownKeyboardNav();
        PushSoon();
    }

    private async void PushSoon()
    {
        try { await _syncCoordinator.PushIfConfiguredAsync(); } catch { /* best-effort */ }
    }

    private async void OnUploadAllImages(object? s, EventArgs e)
    {
        var confirm = await DisplayAlert(
            "Képek szinkronizálása",
            "Az összes meglévő területkép tömörítése és feltöltésre jelölése, hogy a mobil OFFLINE is lássa a térképet. Folytatod?",
            "Igen", "Mégse");
        if (!confirm) return;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var all = await repo.GetAllTerritoriesAsync();
            int done = 0;
            long bytesBefore = 0, bytesAfter = 0;
            foreach (var t in all)
            {
                var img = await repo.GetTerritoryImageAsync(t.Id);
                if (img is null || img.Data.Length == 0) continue;
                var compressed = await Task.Run(() => CompressForSync(img.Data));
                bytesBefore += img.Data.Length;
                bytesAfter += compressed.Length;
                await repo.SaveTerritoryImageAsync(new Congregation.Core.Entities.TerritoryImage
                {
                    TerritoryId = t.Id,
                    Data = compressed,
                    FileName = img.FileName ?? "terkep.jpg",
                    UpdatedAt = DateTimeOffset.UtcNow,
                    UpdatedBy = Guid.Empty
                });
                done++;
            }
            PushSoon();
            await DisplayAlert("Kész",
                $"{done} területkép tömörítve ({bytesBefore/1024.0/1024.0:0.0} MB → "
                + $"{bytesAfter/1024.0/1024.0:0.0} MB) és feltöltésre jelölve.\n"
                + "A szinkronizálás a háttérben feltölti — nagyobb mennyiségnél ez pár percig tarthat.",
                "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    /// <summary>Kicsinyíti (max ~1600 px) és JPEG-be tömöríti a területképet a szinkronhoz.
    /// Ha valamiért nagyobb lenne, visszaadja az eredetit.</summary>
    private static byte[] CompressForSync(byte[] raw)
    {
        try
        {
            using var ms = new MemoryStream(raw);
            var img = Microsoft.Maui.Graphics.Platform.PlatformImage.FromStream(ms);
            const float maxDim = 1600f;
            float scaled = Math.Max(img.Width, img.Height);
            if (scaled > maxDim)
            {
                var scale = maxDim / scaled;
                img = img.Resize(img.Width * scale, img.Height * scale, Microsoft.Maui.Graphics.ResizeMode.Fit, true);
            }
            using var outMs = new MemoryStream();
            img.Save(outMs, Microsoft.Maui.Graphics.ImageFormat.Jpeg, 0.70f);
            var result = outMs.ToArray();
            return result.Length > 0 && result.Length < raw.Length ? result : raw;
        }
        catch
        {
            return raw;
        }
    }

    private void SetupKeyboardNav()
    {
        KeyPressApplication.ArrowHandler = delta => MainThread.BeginInvokeOnMainThread(() => SelectRelative(delta));
    }

    private void TeardownKeyboardNav() => KeyPressApplication.ArrowHandler = null;

    private void SelectRelative(int delta)
    {
        if (_rows.Count == 0) return;
        var current = TerritoryList.SelectedItem as TerritoryRow;
        var index = current is null ? -1 : _rows.IndexOf(current);
        // No selection yet: Down/Right→first, Up/Left→last. Otherwise step + clamp.
        int next = index < 0
            ? (delta > 0 ? 0 : _rows.Count - 1)
            : Math.Clamp(index + delta, 0, _rows.Count - 1);
        if (next == index) return;
        var target = _rows[next];
        TerritoryList.SelectedItem = target;
        try { TerritoryList.ScrollTo(target, animate: false); } catch { /* best-effort */ }
    }

    private void ActivateTab(int tab)
    {
        Tab1Content.IsVisible = tab == 1;
        Tab2Content.IsVisible = tab == 2;
    }

    private void OnNavList(object? s, TappedEventArgs e) => ShowSection(2, "Területek listája és térképe");
    private void OnNavMain(object? s, TappedEventArgs e) => ShowSection(1, "Főterület térkép");
    private void OnNavStyle(object? s, TappedEventArgs e) => OnBoundaryStyle(s, e);
    private void OnNavImport(object? s, TappedEventArgs e) => OnOpenImportExport(s, e);

    private async void ShowSection(int tab, string title)
    {
        DashboardView.IsVisible = false;
        ActivateTab(tab);
        SectionTitle.Text = title;
        BackButton.IsVisible = true;
        await Task.Delay(60); // let the host become visible/sized before loading the map
        if (tab == 1)
        {
            MapView.Source = new HtmlWebViewSource { Html = BuildEditorHtml(_center, _zoom, _mainPoints) };
        }
        else
        {
            RebuildSubMap();
        }
    }

    private void OnBackToDashboard(object? s, EventArgs e)
    {
        Tab1Content.IsVisible = false;
        Tab2Content.IsVisible = false;
        DashboardView.IsVisible = true;
        BackButton.IsVisible = false;
        SectionTitle.Text = "Területek";
        PopulateDashboard();
    }

    private async void OnDashPeriod(object? s, EventArgs e)
    {
        int idx = await PickIndexAsync("Időszak", DashPeriods.Select(p => $"{p} hónap").ToList());
        if (idx < 0) return;
        _dashPeriodMonths = DashPeriods[idx];
        PopulateDashboard();
    }

    private async void OnDashAssign(object? s, EventArgs e)
    {
        int idx = await PickIndexAsync("Kiadás módja", new List<string> { "Minden mód", "Személyesen", "Levél", "Telefon" });
        if (idx < 0) return;
        _dashAssignIndex = idx;
        PopulateDashboard();
    }

    private async void OnDashCategory(object? s, EventArgs e)
    {
        var items = new List<string> { "Minden kategória" };
        items.AddRange(_categories);
        int idx = await PickIndexAsync("Kategória", items);
        if (idx < 0) return;
        _dashCatIndex = idx;
        PopulateDashboard();
    }

    private void PopulateDashboard()
    {
        DashPeriodButton.Text = $"⏱  {_dashPeriodMonths} hónap";
        DashAssignButton.Text = _dashAssignIndex switch { 1 => "Személyesen", 2 => "Levél", 3 => "Telefon", _ => "Minden mód" };
        DashCategoryButton.Text = _dashCatIndex > 0 && _dashCatIndex - 1 < _categories.Count ? _categories[_dashCatIndex - 1] : "Minden kategória";
        StatusHeaderLabel.Text = $"ÁLLAPOT ({_dashPeriodMonths} HÓNAP)";

        var todayD = DateOnly.FromDateTime(DateTime.Today);
        var cutoff = todayD.AddMonths(-_dashPeriodMonths);
        var chartMonths = Math.Min(_dashPeriodMonths, DefaultZoom);
        var firstMonth = new DateOnly(todayD.Year, todayD.Month, 1).AddMonths(-(chartMonths - 1));

        // Apply the active filters.
        var cat = _dashCatIndex > 0 && _dashCatIndex - 1 < _categories.Count ? _categories[_dashCatIndex - 1] : null;
        IEnumerable<Territory> filtered = _allTerritories;
        if (cat is not null) filtered = filtered.Where(t => string.Equals(t.Category, cat, StringComparison.Ordinal));
        if (_dashAssignIndex > 0) filtered = filtered.Where(t => t.AssignType == _assignTypeItems[_dashAssignIndex - 1]);
        var list = filtered.ToList();
        int total = list.Count;

        int assigned = 0, done = 0, notAssigned = 0, expired = 0;
        var durations = new List<int>();
        var monthly = new int[chartMonths];
        var recentDone = new List<(Territory t, DateOnly r)>();
        var nextAssign = new List<(Territory t, DateOnly? lastReturned)>(); // not-assigned → last returned

        foreach (var t in list)
        {
            var ta = _assignments.Where(x => x.TerritoryId == t.Id).ToList();
            var active = ta.FirstOrDefault(x => x.DateReturned is null);
            var lastReturned = ta.Where(x => x.DateReturned is not null).Max(x => x.DateReturned);

            foreach (var a in ta)
            {
                if (a.DateReturned is { } r)
                {
                    int days = r.DayNumber - a.DateOut.DayNumber;
                    if (days >= 0) durations.Add(days);
                    if (r >= firstMonth)
                    {
                        int idx = (r.Year - firstMonth.Year) * DefaultZoom + (r.Month - firstMonth.Month);
                        if (idx >= 0 && idx < chartMonths) monthly[idx]++;
                    }
                    if (r >= cutoff) recentDone.Add((t, r));
                }
            }

            if (active is not null)
            {
                assigned++;
                if (active.DateOut.DayNumber < todayD.AddDays(-120).DayNumber) expired++;
            }
            else
            {
                if (lastReturned is { } lr && lr >= cutoff) done++;
                else
                {
                    notAssigned++;
                    nextAssign.Add((t, lastReturned));
                }
            }
        }

        int inProgress = assigned;
        int avgDays = durations.Count > 0 ? (int)Math.Round(durations.Average()) : 0;
        double monthsPerWork = (double)done / _dashPeriodMonths;
        int estMonths = monthsPerWork > 0 ? (int)Math.Ceiling(total / monthsPerWork) : 0;
        int donePct = total > 0 ? (int)Math.Round(done * 100.0 / total) : 0;

        TotalLabel.Text = total.ToString();
        AssignedLabel.Text = assigned.ToString();
        NotAssignedLabel.Text = (total - assigned).ToString();
        DoneLabel.Text = $"{done} ({donePct}%)";
        InProgressLabel.Text = inProgress.ToString();
        NotWorkedLabel.Text = notAssigned.ToString();
        AvgTimeLabel.Text = avgDays > 0 ? $"{avgDays} nap" : "—";
        EstTimeLabel.Text = estMonths > 0 ? $"{estMonths} hónap" : "—";

        ExpiredLabel.Text = expired.ToString();

        NextAssignHost.Children.Clear();
        foreach (var (t, lastReturned) in nextAssign.OrderBy(x => x.lastReturned ?? DateOnly.MinValue).Take(10))
            NextAssignHost.Children.Add(DashRow(TerrLabel(t)));
        if (NextAssignHost.Children.Count == 0) NextAssignHost.Children.Add(DashRow("—"));

        RecentDoneHost.Children.Clear();
        foreach (var (t, r) in recentDone.OrderByDescending(x => x.r).Take(10))
            RecentDoneHost.Children.Add(DashRow(TerrLabel(t)));
        if (RecentDoneHost.Children.Count == 0) RecentDoneHost.Children.Add(DashRow("—"));

        var monthLabels = Enumerable.Range(0, chartMonths).Select(i => HuMonthShort(firstMonth.AddMonths(i).Month)).ToArray();
        StatsChartView.Source = new HtmlWebViewSource { Html = BuildStatsChartHtml(monthLabels, monthly, done, inProgress, notAssigned) };
    }

    private static string TerrLabel(Territory t) =>
        string.IsNullOrWhiteSpace(t.CityArea) ? t.Number : $"{t.Number} ({t.CityArea})";

    private static Label DashRow(string text) => new()
    {
        Text = text,
        FontSize = FontScale.Get(12.5),
        TextColor = Application.Current?.RequestedTheme == AppTheme.Dark
            ? Microsoft.Maui.Graphics.Color.FromArgb("#CFCFE0")
            : Microsoft.Maui.Graphics.Color.FromArgb("#333333")
    };

    private static string HuMonthShort(int m) => m switch
    {
        1 => "jan", 2 => "feb", 3 => "márc", 4 => "ápr", 5 => "máj", 6 => "jún",
        7 => "júl", 8 => "aug", 9 => "szept", 10 => "okt", 11 => "nov", 12 => "dec",
        _ => ""
    };

    private string BuildStatsChartHtml(string[] monthLabels, int[] monthly, int done, int inProgress, int notWorked)
    {
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        string best = StatsChartTemplate
            .Replace("__LABELS__", "[" + string.Join(",", monthLabels.Select(l => "\"" + l + "\"")) + "]")
            .Replace("__MONTHLY__", "[" + string.Join(",", monthly) + "]")
            .Replace("__DONE__", done.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("__INPROGRESS__", inProgress.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("__NOTWORKED__", notWorked.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("__TEXT__", dark ? "#DDDDDD" : "#333333")
            .Replace("__GRID__", dark ? "#333333" : "#E5E5E5")
            .Replace("__BG__", dark ? "#1F1F2B" : "#FFFFFF");
        return best;
    }

    private async void OnOpenImportExport(object? s, EventArgs e) => await Navigation.PushAsync(new TerritoryImportExportPage(_repositoryProvider));
}
