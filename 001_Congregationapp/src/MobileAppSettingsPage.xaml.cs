/*
 * Shows the mobile-app settings as checkboxes, text entries and an access grid, and writes the
 * whole settings object back after every change. On first appearance the page loads the stored
 * settings, or starts from defaults, and Build lays the controls out in two columns. Each control
 * takes its starting value from a getter and, when changed, writes through a setter or into the
 * Access dictionary and then calls Save. Every control changes the one shared _settings instance.
 * Save stamps the time, keeps the stored PIN and persists that instance.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Microsoft.Maui.Controls;

namespace Congregation.App;

/// <summary>Mobilalkalmazásbeállítások (Gyülekezet / Programterv / Megbízatások / Területek / Én).
/// Minden kapcsoló itt állítható, és minden változás azonnal mentésre kerül.</summary>
public partial class MobileAppSettingsPage : ContentPage
{
    /// <summary>Vének és kisegítőszolgák hozzáférési szintjei (0=Nincs, 1=Minden személy).</summary>
    private static readonly string[] AccessOptions = { "Nincs", "Minden személy" };
    /// <summary>
    /// Each tuple holds the key used in the Access dictionary and the caption shown. The array
    /// order is the grid's row order, and each tuple adds a grid row with one elder cell and one
    /// assistant cell.
    /// </summary>
    private static readonly (string tag, string huLabel)[] AccessRows =
    {
        ("Elerhetoseg", "Elérhetőségek"),
        ("Tavollet", "Távolléti időszak"),
        ("Szellemi", "Szellemi információk"),
        ("Veszhelyzet", "Vészhelyzeti kapcsolattartó információ"),
        ("SzfMegtekint", "Szántóföldi jelentések megtekintése"),
        ("SzfRogzit", "Szántóföldi jelentések rögzítése"),
    };

    /// <summary>
    /// Asked for a repository on each load and each save rather than holding one.
    /// </summary>
    private readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Set before the first await, so an OnAppearing that fires while a load is still running
    /// returns at once instead of starting a second load.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True only while Build runs. Check and Entry handlers ignore changes while it is set.
    /// </summary>
    private bool _building;
    /// <summary>
    /// The single object that every control's getter and setter works on; Save persists all of it
    /// at once.
    /// </summary>
    private MobileAppSettings _settings = new();

    public MobileAppSettingsPage(CongregationRepositoryProvider repositoryProvider)
    {
        // Must run before Build, which fills the LeftContainer and RightContainer that the XAML
        // provides.
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
    }

    /// <summary>
    /// async void: an exception from the repository here is caught and shown as an alert, and the
    /// next appearance loads again.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_loaded) return;
        _loaded = true;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // A null result from the repository falls back to a default settings object, so Build
            // always has an instance to bind to.
            _settings = await repo.GetMobileAppSettingsAsync() ?? new MobileAppSettings();
            Build();
        }
        catch (Exception ex)
        {
            _loaded = false;
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    // ── építés: bal oldalon 3, jobb oldalon 2 csoport ──────────
    private void Build()
    {
        _building = true;
        // Clearing both containers first means a later call to Build replaces the controls instead
        // of adding a second set.
        LeftContainer.Children.Clear();
        RightContainer.Children.Clear();

        // ── 🏠 Gyülekezet ───────────────────────────────────────────────────
        Header(LeftContainer, "🏠 Gyülekezet");
        Check(LeftContainer, "Jelentések küldésének engedélyezése", () => _settings.AllowReportSending, v => _settings.AllowReportSending = v);
        Check(LeftContainer, "Az „Adatfeldolgozás engedélyezése” üzenet megjelenítése", () => _settings.ShowDataProcessingMessage, v => _settings.ShowDataProcessingMessage = v);
        // With a null label no caption is added, so the entry sits directly under the checkbox
        // above it.
        Entry(LeftContainer, null, () => _settings.DataProcessingMessage, v => _settings.DataProcessingMessage = v);

        Header(LeftContainer, "📅 Programterv");
        Check(LeftContainer, "Összejöveteli létszám küldésének engedélyezése", () => _settings.AllowAttendanceSending, v => _settings.AllowAttendanceSending = v);
        // The indent only shows this option as belonging to the row above. It is stored on its own
        // and is not turned off when the parent option is off.
        Check(LeftContainer, "Kinevezett testvérek", () => _settings.AppointedBrothers, v => _settings.AppointedBrothers = v, indent: 14);
        Check(LeftContainer, "KÉSZ idők megjelenítése a programterven", () => _settings.ShowClmTimes, v => _settings.ShowClmTimes = v);
        Check(LeftContainer, "Vendéglátási kérelmek engedélyezése", () => _settings.AllowHospitalityRequests, v => _settings.AllowHospitalityRequests = v);
        Check(LeftContainer, "Kérések automatikus hozzárendelése", () => _settings.AutoAssignHospitality, v => _settings.AutoAssignHospitality = v, indent: 14);
        Entry(LeftContainer, "Értesítési e-mailek", () => _settings.ProgramNotificationEmails, v => _settings.ProgramNotificationEmails = v);
        Check(LeftContainer, "Szántóföldi szolgálat ütemezésének megjelenítése", () => _settings.ShowFieldServiceSchedule, v => _settings.ShowFieldServiceSchedule = v);
        Check(LeftContainer, "Közterületi tanúskodás megjelenítése", () => _settings.ShowPublicWitnessing, v => _settings.ShowPublicWitnessing = v);
        Check(LeftContainer, "Foglalások engedélyezése", () => _settings.AllowPublicWitnessingSignups, v => _settings.AllowPublicWitnessingSignups = v, indent: 14);

        Header(LeftContainer, "💬 Megbízatások");
        Check(LeftContainer, "Szántóföldi összejövetelek megjelenítése", () => _settings.ShowFieldServiceMeetings, v => _settings.ShowFieldServiceMeetings = v);
        Check(LeftContainer, "Elérhetőségek megjelenítése a KÉSZ feladatlapokon", () => _settings.ShowContactsOnClmSheets, v => _settings.ShowContactsOnClmSheets = v);

        // ── 🗺 Területek ────────────────────────────────────────────────────
        Header(RightContainer, "🗺 Területek");
        Check(RightContainer, "Területek megjelenítése", () => _settings.ShowTerritories, v => _settings.ShowTerritories = v);

        // ── 👤 Én ───────────────────────────────────────────────────────────
        Header(RightContainer, "👤 Én");
        Check(RightContainer, "Hírnökadatok megjelenítése", () => _settings.ShowPublisherData, v => _settings.ShowPublisherData = v);
        // Called at this point so the grid appears between these two checkboxes in the right
        // column.
        BuildAccessGrid(RightContainer);
        Check(RightContainer, "Szántóföldi jelentés előzményeim megjelenítése", () => _settings.ShowMyReportHistory, v => _settings.ShowMyReportHistory = v);
        Check(RightContainer, "Elérhetőségeim megjelenítése", () => _settings.ShowMyContacts, v => _settings.ShowMyContacts = v);
        Check(RightContainer, "Vészhelyzeti kapcsolattartóim megjelenítése", () => _settings.ShowMyEmergencyContacts, v => _settings.ShowMyEmergencyContacts = v);
        Check(RightContainer, "Távolléti időszak megadásának engedélyezése", () => _settings.AllowSetUnavailability, v => _settings.AllowSetUnavailability = v);
        Check(RightContainer, "Irodalomigénylések engedélyezése", () => _settings.AllowLiteratureRequests, v => _settings.AllowLiteratureRequests = v);
        Entry(RightContainer, "Értesítési e-mailek", () => _settings.MyNotificationEmails, v => _settings.MyNotificationEmails = v);

        // Cleared only after the last control is created, so no handler saves during construction.
        _building = false;
    }

    /// <summary>Vének és kisegítőszolgák hozzáférése soronként — 0/1 tárolva „sor|oszlop” kulccsal.</summary>
    private void BuildAccessGrid(Layout container)
    {
        var g = new Grid { ColumnSpacing = 8, RowSpacing = 4, Margin = new Thickness(0, 4, 0, 4) };
        // The caption column takes the remaining width, and both access columns have a fixed width
        // of 120.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddToGrid(g, new Label { Text = "Vének", FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(12), HorizontalTextAlignment = TextAlignment.Center }, 0, 1);
        AddToGrid(g, new Label { Text = "Kisegítőszolgák", FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(12), HorizontalTextAlignment = TextAlignment.Center }, 0, 2);

        // Starts at 1 because row 0 holds the two column headings added above.
        int gridRow = 1;
        foreach (var (tag, caption) in AccessRows)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddToGrid(g, new Label { Text = caption, FontSize = FontScale.Get(12.5), VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap }, gridRow, 0);
            // Only the "Tavollet" row gets checkboxes. Every other row gets a two-option picker.
            AddToGrid(g, AccessCell(tag, "Ven", asCheckbox: tag is "Tavollet"), gridRow, 1);
            AddToGrid(g, AccessCell(tag, "Szolga", asCheckbox: tag is "Tavollet"), gridRow, 2);
            gridRow++;
        }
        container.Children.Add(g);
    }

    private View AccessCell(string rowKey, string col, bool asCheckbox)
    {
        // Builds keys such as "Tavollet|Ven" or "Elerhetoseg|Szolga", one per row and column.
        string key = rowKey + "|" + col;
        // A key that was never saved reads as 0, so a new row starts at the first option or
        // unchecked.
        int current = _settings.Access.GetValueOrDefault(key, 0);
        if (asCheckbox)
        {
            // Távolléti időszak — csak be/ki (0/1).
            var cb = new CheckBox { IsChecked = current == 1 };
            cb.HorizontalOptions = LayoutOptions.Center;
            cb.CheckedChanged += (_, e) =>
            {
                _settings.Access[key] = e.Value ? 1 : 0;
                Save();
            };
            return cb;
        }
        // Clamping keeps the stored value inside the two options: a stored 5 shows index 1, and a
        // stored -1 shows index 0.
        var picker = new Picker { ItemsSource = AccessOptions, SelectedIndex = Math.Clamp(current, 0, 1), FontSize = FontScale.Get(12) };
        picker.SelectedIndexChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected. Math.Max stores that as 0 instead.
            _settings.Access[key] = Math.Max(0, picker.SelectedIndex);
            Save();
        };
        return picker;
    }

    private static void AddToGrid(Grid g, View v, int row, int col)
    {
        // The view is added first and then given its row and column through the Grid attached
        // properties.
        g.Add(v);
        Grid.SetRow(v, row);
        Grid.SetColumn(v, col);
    }

    /// <summary>Fejléc egy beállításcsoporthoz.</summary>
    private static void Header(Layout c, string text) => c.Children.Add(new Label
    {
        Text = text,
        FontSize = FontScale.Get(16),
        FontAttributes = FontAttributes.Bold,
        TextColor = Color.FromArgb("#14607F"),
        Margin = new Thickness(0, 10, 0, 2),
    });

    private void Check(Layout c, string label, Func<bool> get, Action<bool> set, double indent = 0)
    {
        // The starting value is set before the handler is attached, so it does not trigger a save.
        var cb = new CheckBox { IsChecked = get() };
        cb.CheckedChanged += (_, e) =>
        {
            // Skips any change that happens while the page is being built, so building never
            // writes to the repository.
            if (_building) return;
            set(e.Value);
            Save();
        };
        var row = new HorizontalStackLayout
        {
            Spacing = 6,
            Margin = new Thickness(indent, 1, 0, 1),
            Children =
            {
                cb,
                new Label { Text = label, VerticalOptions = LayoutOptions.Center, FontSize = FontScale.Get(13), LineBreakMode = LineBreakMode.WordWrap },
            },
        };
        c.Children.Add(row);
    }

    private void Entry(Layout c, string? label, Func<string?> get, Action<string?> set)
    {
        if (label is not null)
            c.Children.Add(new Label { Text = label, FontSize = FontScale.Get(12.5), FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#555"), Margin = new Thickness(0, 4, 0, 0) });
        // Like Check, the starting text is assigned before TextChanged is subscribed.
        var e = new Entry { Text = get(), FontSize = FontScale.Get(13) };
        e.TextChanged += (_, ev) =>
        {
            if (_building) return;
            set(string.IsNullOrWhiteSpace(ev.NewTextValue) ? null : ev.NewTextValue.Trim());
            Save();
        };
        c.Children.Add(e);
    }

    /// <summary>Azonnali mentés minden változáskor.</summary>
    private async void Save()
    {
        // The timestamp is set before the write, so it also changes when the save then fails.
        _settings.UpdatedAt = DateTimeOffset.UtcNow;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // The PIN is changed on the NW Publisher app page, so the stored one is kept.
            _settings.CongregationPin = (await repo.GetMobileAppSettingsAsync())?.CongregationPin ?? _settings.CongregationPin;
            // The whole object is written, including the picked PIN and the new timestamp, not
            // just the field that changed.
            await repo.SaveMobileAppSettingsAsync(_settings);
        }
        catch (Exception ex)
        {
            // mentési hiba — a beállítások a memóriában maradnak, a következő változás újra ment.
            await DisplayAlert("Hiba", $"A módosítás mentése nem sikerült: {ex.Message}", "OK");
        }
    }
}
