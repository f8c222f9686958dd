/*
 * Shows and edits the congregation profile and the weekly midweek and weekend meeting day and
 * time, reading them from the repository and writing them back with a debounced auto-save. Entry
 * edits, picker choices and the confirmation toggle all call ScheduleAutoSave, which bumps a
 * generation counter so that only the last change within 500 ms reaches DoSaveAsync. DoSaveAsync
 * holds a semaphore while it writes both schedules and then the profile. The _loaded flag stays
 * false while LoadAsync fills the controls, so the TextChanged events raised by that filling do
 * not trigger saves. The page also geocodes the Kingdom Hall address, copies the congregation
 * code, opens the slot editors and can wipe all local data.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Scheduling;

namespace Congregation.App;

public partial class CongregationInfoPage : ContentPage
{
    /// <summary>
    /// Lets only one DoSaveAsync run at a time, so a slow save and a later debounced save run one
    /// after the other instead of interleaving their repository writes.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private CongregationProfile? _profile;
    /// <summary>
    /// False while LoadAsync runs. ScheduleAutoSave and OnRequireConfirmToggled check it, so values
    /// set during loading are not saved back.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Debounce counter. Each change increments it, and a pending delayed save only proceeds if its
    /// captured value still matches.
    /// </summary>
    private int _autoSaveGeneration;
    private readonly List<string> _dayOptions;
    private readonly List<string> _timeOptions;
    /// <summary>
    /// In-memory copy of the profile's RequireAssignmentConfirmations, flipped by the pill tap and
    /// used to draw the pill.
    /// </summary>
    private bool _requireConfirmOn;

    // Selected schedule state (-1 = none)
    private int _midweekDayIndex = -1;
    /// <summary>
    /// Indexes into both DayOfWeekOrder and _dayOptions, which share the same order. For example, 6
    /// means Sunday.
    /// </summary>
    private int _weekendDayIndex = -1;
    private TimeOnly _midweekTime = new TimeOnly(18, 0);
    private TimeOnly _weekendTime = new TimeOnly(10, 0);
    /// <summary>
    /// Names which of the four values the shared picker overlay is editing ("mwday", "weday",
    /// "mwtime" or "wetime"). ShowPicker sets it and OnPickerItemSelected reads it.
    /// </summary>
    private string _pickerTarget = "";

    /// <summary>The week's days in the order the day picker lists them, Monday first.</summary>
    private static readonly DayOfWeek[] DayOfWeekOrder =
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    };

    /// <summary>
    /// Used only by FormatCoord, so stored coordinates use the Hungarian decimal comma.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Hu = new("hu-HU");

    public CongregationInfoPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        PickerList.ItemTemplate = new DataTemplate(() => new PickerItemTemplate().LoadDataTemplate());

        RequireConfirmShortLabel.Text = "Bekapcsolva: a beosztott előbb visszajelzést ad az Értesítésekben; kikapcsolva: a neve azonnal megjelenik publikáláskor.";
        AssignmentConfirmationUi.WireExpandable(RequireConfirmHowItWorksLink, RequireConfirmFullLabel);

        _repositoryProvider = repositoryProvider;

        // Built from DayOfWeekOrder so that position i in this list and in DayOfWeekOrder name the
        // same day, which lets a picked label turn back into a day by index.
        _dayOptions = DayOfWeekOrder.Select(ScheduleFormatting.DayOfWeekToHungarian).ToList();
        // 96 quarter-hour slots covering the whole day. For example, i = 37 gives hour 37/4 = 9
        // and minute (37%4)*15 = 15, so "09:15", and i = 95 gives "23:45". The escaped colon keeps
        // ':' whatever the culture's time separator is.
        _timeOptions = Enumerable.Range(0, 96)
            .Select(i => new TimeOnly(i / 4, (i % 4) * 15).ToString("HH\\:mm"))
            .ToList();

        // These handlers also fire when LoadProfileAsync sets the texts, and _loaded filters those
        // calls out.
        foreach (var entry in ProfileEntries())
            entry.TextChanged += OnSettingChanged;
    }

    /// <summary>
    /// The 17 entries that mirror profile fields. SaveProfileAsync reads each of them back into the
    /// profile.
    /// </summary>
    private IEnumerable<Entry> ProfileEntries() => new[]
    {
        NameEntry, NumberEntry, LanguageEntry, CountryEntry, KingdomHallEntry, LatitudeEntry, LongitudeEntry,
        MeetingSoftwareEntry, MeetingPhoneEntry, MeetingLinkEntry, MeetingIdEntry, MeetingPasswordEntry,
        DistrictNameEntry, CoNameEntry, CoWifeEntry, CoPhoneEntry, CoEmailEntry
    };

    private void OnSettingChanged(object? sender, EventArgs e)
    {
        ScheduleAutoSave();
    }

    private void UpdateScheduleButtons()
    {
        // A negative index means no day is chosen, which is shown as a dash.
        MidweekDayButton.Text = _midweekDayIndex >= 0 ? _dayOptions[_midweekDayIndex] : "—";
        WeekendDayButton.Text = _weekendDayIndex >= 0 ? _dayOptions[_weekendDayIndex] : "—";
        MidweekTimeButton.Text = _midweekTime.ToString("HH\\:mm");
        WeekendTimeButton.Text = _weekendTime.ToString("HH\\:mm");
    }

    private void OnPickMidweekDay(object? s, EventArgs e) => ShowPicker("mwday", "Hét közbeni nap", _dayOptions, _midweekDayIndex);
    private void OnPickWeekendDay(object? s, EventArgs e) => ShowPicker("weday", "Hétvégi nap", _dayOptions, _weekendDayIndex);
    /// <summary>
    /// If the stored time is not on the quarter-hour grid (such as 18:10), IndexOf returns -1 and
    /// ShowPicker skips the initial scroll.
    /// </summary>
    private void OnPickMidweekTime(object? s, EventArgs e) => ShowPicker("mwtime", "Hét közbeni időpont", _timeOptions, _timeOptions.IndexOf(_midweekTime.ToString("HH\\:mm")));
    private void OnPickWeekendTime(object? s, EventArgs e) => ShowPicker("wetime", "Hétvégi időpont", _timeOptions, _timeOptions.IndexOf(_weekendTime.ToString("HH\\:mm")));

    private void ShowPicker(string target, string title, List<string> options, int selectedIndex)
    {
        _pickerTarget = target;
        PickerTitle.Text = title;
        // Clears the previous pick before swapping the list, so the earlier value is not shown as
        // selected and picking it again still raises a selection change.
        PickerList.SelectedItem = null;
        PickerList.ItemsSource = options;
        PickerOverlay.IsVisible = true;
        if (selectedIndex >= 0)
        {
            // A failed scroll is ignored. The overlay is already visible and still works without
            // the scroll.
            try { PickerList.ScrollTo(selectedIndex, position: ScrollToPosition.Center, animate: false); }
            catch { }
        }
    }

    private void OnPickerItemSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Returns on an empty selection, which happens when SelectedItem or ItemsSource is cleared
        // here or in HidePicker.
        if (e.CurrentSelection.FirstOrDefault() is not string value) return;

        switch (_pickerTarget)
        {
            // The label's position in _dayOptions is the DayOfWeekOrder index that
            // SaveScheduleAsync later uses.
            case "mwday": _midweekDayIndex = _dayOptions.IndexOf(value); break;
            case "weday": _weekendDayIndex = _dayOptions.IndexOf(value); break;
            case "mwtime": _midweekTime = ParseTime(value); break;
            case "wetime": _weekendTime = ParseTime(value); break;
        }
        HidePicker();
        UpdateScheduleButtons();
        ScheduleAutoSave();
    }

    private void OnPickerCancel(object? sender, EventArgs e) => HidePicker();

    private void HidePicker()
    {
        PickerOverlay.IsVisible = false;
        PickerList.ItemsSource = null;
    }

    /// <summary>
    /// Falls back to midnight on a parse failure. Values normally come from _timeOptions, which use
    /// the same "HH:mm" format.
    /// </summary>
    private static TimeOnly ParseTime(string hhmm)
        => TimeOnly.TryParseExact(hhmm, "HH\\:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t) ? t : new TimeOnly(0, 0);

    /// <summary>
    /// Restarts the 500 ms debounce; only the last change triggers the actual save.
    /// </summary>
    private void ScheduleAutoSave()
    {
        // Ignores changes made before or during loading.
        if (!_loaded) return;
        // Example: three edits within 500 ms produce generations 1, 2 and 3. The delays for 1 and
        // 2 wake to find the counter at 3 and return, so only generation 3 saves.
        var generation = ++_autoSaveGeneration;
        // Fire-and-forget. Errors inside DoSaveAsync are caught there and shown on StatusLabel.
        _ = AutoSaveAfterDelayAsync(generation);
    }

    private async Task AutoSaveAfterDelayAsync(int generation)
    {
        try
        {
            await Task.Delay(500);
        }
        catch
        {
            // If the delay throws, that save is dropped.
            return;
        }

        if (generation != _autoSaveGeneration) return;
        await DoSaveAsync();
    }

    /// <summary>
    /// Runs on every appearance, including the return from SlotGridEditorPage. Each time it reloads
    /// the stored values and then runs schedule generation.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
        await RunGenerationAsync(isAutomatic: true);
    }

    private async Task LoadAsync()
    {
        try
        {
            // Cleared during loading. The finally block sets it again even when loading fails, so
            // later edits still save.
            _loaded = false;
            var repo = await _repositoryProvider.GetRepositoryAsync();

            (_midweekDayIndex, _midweekTime) = await LoadScheduleAsync(repo, EventType.MidweekMeeting, DayOfWeek.Wednesday, new TimeOnly(18, 0));
            (_weekendDayIndex, _weekendTime) = await LoadScheduleAsync(repo, EventType.WeekendMeeting, DayOfWeek.Sunday, new TimeOnly(10, 0));
            UpdateScheduleButtons();

            await LoadProfileAsync(repo);
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Hiba: {ex.Message}";
        }
        finally
        {
            _loaded = true;
        }
    }

    /// <summary>The stored meeting day (as a DayOfWeekOrder index) and time of the event type, or the defaults when none is stored.</summary>
    private static async Task<(int, TimeOnly)> LoadScheduleAsync(Congregation.Core.Storage.ICongregationRepository repo, EventType eventType, DayOfWeek defaultDay, TimeOnly defaultTime)
    {
        var schedule = await repo.FindCongregationMeetingScheduleAsync(eventType);
        // DayOfWeekOrder holds all seven days, so the returned index is always 0–6. For example, a
        // stored Sunday gives 6. A schedule with no StartTime keeps the default time.
        return schedule is null
            ? (Array.IndexOf(DayOfWeekOrder, defaultDay), defaultTime)
            : (Array.IndexOf(DayOfWeekOrder, schedule.DayOfWeek), schedule.StartTime ?? defaultTime);
    }

    private async Task LoadProfileAsync(Congregation.Core.Storage.ICongregationRepository repo)
    {
        _profile = await repo.GetCongregationProfileAsync();
        // On first use a profile is created with a new id and a generated code and is saved at
        // once, so CodeLabel always has a code to show.
        if (_profile == null)
        {
            _profile = new CongregationProfile
            {
                Id = Guid.NewGuid(),
                Code = CongregationProfile.GenerateCode(),
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty,
            };
            await repo.SaveCongregationProfileAsync(_profile);
        }

        // These assignments raise TextChanged, but _loaded is still false, so no save is
        // scheduled.
        CodeLabel.Text = _profile.Code;
        NameEntry.Text = _profile.Name ?? "";
        NumberEntry.Text = _profile.Number ?? "";
        LanguageEntry.Text = _profile.Language ?? "";
        CountryEntry.Text = _profile.Country ?? "";
        KingdomHallEntry.Text = _profile.KingdomHallAddress ?? "";
        LatitudeEntry.Text = _profile.Latitude ?? "";
        LongitudeEntry.Text = _profile.Longitude ?? "";
        MeetingSoftwareEntry.Text = _profile.MeetingSoftware ?? "";
        MeetingPhoneEntry.Text = _profile.MeetingPhone ?? "";
        MeetingLinkEntry.Text = _profile.MeetingLink ?? "";
        MeetingIdEntry.Text = _profile.MeetingId ?? "";
        MeetingPasswordEntry.Text = _profile.MeetingPassword ?? "";
        DistrictNameEntry.Text = _profile.DistrictName ?? "";
        CoNameEntry.Text = _profile.CircuitOverseerName ?? "";
        CoWifeEntry.Text = _profile.CircuitOverseerWifeName ?? "";
        CoPhoneEntry.Text = _profile.CircuitOverseerPhone ?? "";
        CoEmailEntry.Text = _profile.CircuitOverseerEmail ?? "";
        _requireConfirmOn = _profile.RequireAssignmentConfirmations;
        UpdateRequireConfirmPill();
    }

    private void UpdateRequireConfirmPill()
    {
        RequireConfirmPill.BackgroundColor = _requireConfirmOn
            ? (Color)Application.Current!.Resources["Success"]
            : (Color)Application.Current!.Resources["Gray500"];
        RequireConfirmPillLabel.Text = _requireConfirmOn ? "✓ Bekapcsolva" : "✕ Kikapcsolva";
    }

    private async void OnRequireConfirmToggled(object? sender, TappedEventArgs e)
    {
        // Taps before loading completes, or without a profile, are ignored.
        if (!_loaded || _profile == null) return;

        _requireConfirmOn = !_requireConfirmOn;
        UpdateRequireConfirmPill();
        // The in-memory profile changes right away, but it only reaches storage through the
        // debounced save at the end.
        _profile.RequireAssignmentConfirmations = _requireConfirmOn;

        // Switching off clears every pending confirmation. Failures are swallowed, and the toggle
        // is still saved.
        if (!_requireConfirmOn)
        {
            try
            {
                var repo = await _repositoryProvider.GetRepositoryAsync();
                await AssignmentConfirmations.ClearAllPendingAsync(repo);
            }
            catch { }
        }

        ScheduleAutoSave();
    }

    private async void OnCopyCode(object? sender, EventArgs e)
    {
        try
        {
            await Clipboard.Default.SetTextAsync(CodeLabel.Text);
            StatusLabel.Text = $"Azonosító másolva: {CodeLabel.Text}";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Hiba a másolásnál: {ex.Message}";
        }
    }

    /// <summary>
    /// Writes the midweek schedule, then the weekend schedule, then the profile, all stamped with
    /// the same UTC time. Any failure stops the remaining writes and is shown on StatusLabel.
    /// </summary>
    private async Task DoSaveAsync()
    {
        await _saveLock.WaitAsync();
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var now = DateTimeOffset.UtcNow;

            await SaveScheduleAsync(repo, EventType.MidweekMeeting, _midweekDayIndex, _midweekTime, 90, now);
            await SaveScheduleAsync(repo, EventType.WeekendMeeting, _weekendDayIndex, _weekendTime, 548, now);

            await SaveProfileAsync(repo, now);

            StatusLabel.Text = "Adatok mentve.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Hiba: {ex.Message}";
        }
        finally
        {
            // Released in finally, so a failed save does not block later ones.
            _saveLock.Release();
        }
    }

    private async Task SaveProfileAsync(Congregation.Core.Storage.ICongregationRepository repo, DateTimeOffset now)
    {
        // Blank entries become null and other values are trimmed, and UpdatedAt is set before the
        // write.
        if (_profile == null) return;

        _profile.Name = NullIfBlank(NameEntry.Text);
        _profile.Number = NullIfBlank(NumberEntry.Text);
        _profile.Language = NullIfBlank(LanguageEntry.Text);
        _profile.Country = NullIfBlank(CountryEntry.Text);
        _profile.KingdomHallAddress = NullIfBlank(KingdomHallEntry.Text);
        _profile.Latitude = NullIfBlank(LatitudeEntry.Text);
        _profile.Longitude = NullIfBlank(LongitudeEntry.Text);
        _profile.MeetingSoftware = NullIfBlank(MeetingSoftwareEntry.Text);
        _profile.MeetingPhone = NullIfBlank(MeetingPhoneEntry.Text);
        _profile.MeetingLink = NullIfBlank(MeetingLinkEntry.Text);
        _profile.MeetingId = NullIfBlank(MeetingIdEntry.Text);
        _profile.MeetingPassword = NullIfBlank(MeetingPasswordEntry.Text);
        _profile.DistrictName = NullIfBlank(DistrictNameEntry.Text);
        _profile.CircuitOverseerName = NullIfBlank(CoNameEntry.Text);
        _profile.CircuitOverseerWifeName = NullIfBlank(CoWifeEntry.Text);
        _profile.CircuitOverseerPhone = NullIfBlank(CoPhoneEntry.Text);
        _profile.CircuitOverseerEmail = NullIfBlank(CoEmailEntry.Text);
        _profile.UpdatedAt = now;
        await repo.SaveCongregationProfileAsync(_profile);
    }

    private static async Task SaveScheduleAsync(
        Congregation.Core.Storage.ICongregationRepository repo,
        EventType eventType,
        int dayIndex,
        TimeOnly time,
        int defaultHorizonDays,
        DateTimeOffset now)
    {
        // A negative index means no day is chosen, so nothing is written for that meeting type.
        if (dayIndex < 0) return;

        // A new schedule object is built on each save, always marked active, with the horizon
        // passed in by DoSaveAsync.
        var schedule = new CongregationMeetingSchedule
        {
            EventType = eventType,
            DayOfWeek = DayOfWeekOrder[dayIndex],
            StartTime = time,
            IsActive = true,
            HorizonDays = defaultHorizonDays,
            UpdatedAt = now,
            UpdatedBy = Guid.Empty
        };
        await repo.SaveCongregationMeetingScheduleAsync(schedule);
    }

    private async Task RunGenerationAsync(bool isAutomatic)
    {
        try
        {
            // Generates meetings from today onward. Any failure is swallowed, so the page appears
            // normally even if generation throws.
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var service = new ScheduleGenerationService(repo);
            var today = DateOnly.FromDateTime(DateTime.Today);
            await service.GenerateAsync(today, Guid.Empty, DateTimeOffset.UtcNow);
        }
        catch { }
    }

    private void OnEditMidweekSlots(object? sender, EventArgs e) => OpenSlotGridAsync(EventType.MidweekMeeting, "Hét közbeni összejövetel");
    private void OnEditWeekendSlots(object? sender, EventArgs e) => OpenSlotGridAsync(EventType.WeekendMeeting, "Hétvégi összejövetel");

    /// <summary>The meeting's slot templates; the generation on return adds their slots to the meetings.</summary>
    private async void OpenSlotGridAsync(EventType eventType, string label)
    {
        // Ensures the meeting duty types exist before the slot editor opens. On return,
        // OnAppearing reruns generation.
        await FeladatokPage.EnsureDutyTypesAsync(await _repositoryProvider.GetRepositoryAsync(), DutySection.Tasks, DutyCategory.Meeting, FeladatokPage.TaskDuties);
        await Navigation.PushAsync(new SlotGridEditorPage(_repositoryProvider, eventType, label));
    }

    private async void OnKingdomHallUnfocused(object? sender, FocusEventArgs e)
    {
        // Empty addresses, or addresses shorter than 5 characters after trimming, are skipped
        // without any request.
        var address = KingdomHallEntry.Text?.Trim();
        if (string.IsNullOrEmpty(address) || address.Length < 5)
            return;

        try
        {
            var result = await GeocodeAsync(address);
            if (result.HasValue)
            {
                // Setting these entries raises TextChanged, which schedules an auto-save of the
                // new coordinates.
                LatitudeEntry.Text = result.Value.Item1;
                LongitudeEntry.Text = result.Value.Item2;
                StatusLabel.Text = "Koordináták kitöltve a cím alapján.";
            }
            else
            {
                StatusLabel.Text = "Nem található koordináta ehhez a címhez.";
            }
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Geokódolás sikertelen: {ex.Message}";
        }
    }

    private static System.Net.Http.HttpClient CreateGeoHttp()
    {
        // A new client is created per lookup with a 15-second timeout and a User-Agent header.
        // GeocodeAsync disposes it through using.
        var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("CongregationApp/1.0 (scheduling app)");
        return http;
    }

    private const string GeocodingUrlPrefKey = "geocoding.url";
    private const string DefaultGeocodingUrl = "https://nominatim.openstreetmap.org/search";

    /// <summary>The address's coordinates from the geocoding web service (preference <c>geocoding.url</c>), or null when it finds none.</summary>
    private static async Task<(string, string)?> GeocodeAsync(string address)
    {
        using var http = CreateGeoHttp();
        // The service URL can be overridden in preferences and otherwise defaults to the public
        // Nominatim search endpoint.
        var url = Preferences.Default.Get(GeocodingUrlPrefKey, DefaultGeocodingUrl);
        // Requests JSON with at most one result. The response is read as an array whose first
        // element carries "lat" and "lon" as strings.
        using var json = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync($"{url}?format=json&limit=1&q={Uri.EscapeDataString(address)}"));
        if (json.RootElement.GetArrayLength() == 0) return null;
        var place = json.RootElement[0];
        return (FormatCoord(place.GetProperty("lat").GetString() ?? ""), FormatCoord(place.GetProperty("lon").GetString() ?? ""));
    }

    private static string FormatCoord(string raw)
    {
        // Unparseable text is returned unchanged.
        if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
            return raw;
        // Rounds to at most five decimals with a Hungarian decimal comma. For example,
        // "47.4979123" becomes "47,49791".
        return d.ToString("0.#####", Hu);
    }

    /// <summary>
    /// For example, "  " becomes null and " Pest " becomes "Pest".
    /// </summary>
    private static string? NullIfBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Deletes ALL local data for this device, then routes back
    /// to the first-launch welcome flow. Destructive and irreversible.
    /// </summary>
    private async void OnDeleteCongregation(object? sender, EventArgs e)
    {
        var confirm = await DisplayAlert(
            "Gyülekezet törlése",
            "Biztosan törlöd ezt a gyülekezetet? MINDEN helyi adat véglegesen törlődik erről a gépről, és a megosztás kikapcsol. Ez nem vonható vissza.",
            "Törlés", "Mégse");
        // Nothing is deleted unless the user picks "Törlés".
        if (!confirm) return;

        try
        {
            // Turning sharing off is best effort. If the service is missing or throws, the reset
            // still goes ahead.
            try
            {
                var onboarding = Microsoft.Maui.IPlatformApplication.Current?.Services.GetService<Congregation.App.Sync.SharingOnboardingService>();
                if (onboarding != null)
                    await onboarding.DisableAsync();
            }
            catch { }

            // Resets the database, reseeds the standard duty types, and only then returns to the
            // welcome flow. A failure in any of these steps shows an alert, and the page stays
            // open.
            await _repositoryProvider.ResetDatabaseAsync();
            await Congregation.Core.Storage.StandardDutyTypeSeeder.EnsureAsync(await _repositoryProvider.GetRepositoryAsync(), default);
            App.OpenWelcome();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", $"A törlés nem sikerült: {ex.Message}", "OK");
        }
    }
}
