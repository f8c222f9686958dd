/*
 * Shows a summary of the congregation's mobile app setup and lets the user jump to related pages
 * or change the congregation PIN. The summary covers people, PIN holders, delegates, installs and
 * which features the settings switch on. Data is read from the repository the first time the page
 * appears, through RefreshAsync, which rebuilds both summary containers from scratch. Changing the
 * PIN reloads the settings, saves the new value and calls RefreshAsync again so the page matches
 * storage. Quick-step links are built once in the constructor and do not depend on loaded data.
 */
using System.Security.Cryptography;
using Congregation.App.Storage;
using Congregation.Core.Entities;

namespace Congregation.App;

public partial class MobileAppPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private MobileAppSettings _settings = new();
    /// <summary>
    /// Makes OnAppearing load only once per page instance; it is set back to false after a failed
    /// load so the next appearance tries again.
    /// </summary>
    private bool _loaded;

    public MobileAppPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        BuildQuickSteps();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_loaded) return;
        _loaded = true;
        // Errors are caught and shown as an alert here because an exception leaving an async void
        // method has no caller that could await and handle it.
        try { await RefreshAsync(); }
        catch (Exception ex) { _loaded = false; await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async Task RefreshAsync()
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var profile = await repo.GetCongregationProfileAsync();
        var settings = await repo.GetMobileAppSettingsAsync();
        // Kept so the PIN dialog can prefill the current value.
        _settings = settings ??= new MobileAppSettings();

        var allPeople = await repo.GetAllPeopleAsync();
        // People with status Moved are left out of every count that uses visiblePeople.
        var visiblePeople = allPeople.Where(p => p.Status != PersonStatus.Moved).ToList();
        var allMobileUsers = await repo.GetAllMobileAppUsersAsync();

        var hirnokCount = visiblePeople.Count;
        // A user counts only when the PIN is non-blank and its PersonId matches a visible person,
        // so a user with PIN "1234" linked to a moved person is not counted.
        var pinCount = allMobileUsers.Count(u => !string.IsNullOrWhiteSpace(u.Pin) && visiblePeople.Any(p => p.Id == u.PersonId));
        // Unlike pinCount, this counts every mobile user flagged Delegate, without the
        // visible-person filter.
        var delegateCount = allMobileUsers.Count(u => u.Delegate);
        // For example, 10 visible people with 7 counted PIN holders gives 3.
        var noPinCount = hirnokCount - pinCount;

        // Clearing first matters because RefreshAsync runs again after each PIN change and would
        // otherwise append a second set of rows.
        SummaryContainer.Children.Clear();
        AddStat("Gyülekezeti azonosító", profile?.Code ?? "—");
        // A blank or whitespace-only PIN is shown as a placeholder instead of an empty value.
        AddStat("Gyülekezeti PIN-kód", string.IsNullOrWhiteSpace(settings.CongregationPin) ? "— (nincs megadva)" : settings.CongregationPin);
        AddStat("NWP app felhasználók", hirnokCount.ToString(), bold: true);
        AddStat("PIN-kóddal", pinCount.ToString());
        AddStat("Delegate", delegateCount.ToString());
        AddStat("Nincs PIN-kód", noPinCount.ToString());
        AddStat("Eszközök", (await repo.GetAllMobileAppInstallsAsync()).Count.ToString());

        AccessContainer.Children.Clear();
        AddAccess("Hírnök jelentések", settings.AllowReportSending);
        AddAccess("Területek", settings.ShowTerritories);
        AddAccess("Személyes adatok", settings.ShowPublisherData);
        AddAccess("Összejöveteli létszám", settings.AllowAttendanceSending);
        AddAccess("Vendéglátó", settings.AllowHospitalityRequests);
        AddAccess("Irodalom", settings.AllowLiteratureRequests);
        AddAccess("Szántóföldi program", settings.ShowFieldServiceSchedule);
    }

    private void AddStat(string label, string value, bool bold = false)
    {
        // The label column is sized to its text and the value takes the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10,
            Padding = new Thickness(0, 3)
        };
        var labelView = new Label { Text = label, FontSize = FontScale.Get(13), VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.NoWrap };
        var valueView = new Label { Text = value, FontSize = FontScale.Get(13), FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#2C7EC2"), VerticalOptions = LayoutOptions.Center };
        // Only the label's weight varies; the value label is always bold.
        if (bold) labelView.FontAttributes = FontAttributes.Bold;
        Grid.SetColumn(valueView, 1);
        grid.Children.Add(labelView);
        grid.Children.Add(valueView);

        SummaryContainer.Children.Add(grid);
    }

    private void AddAccess(string label, bool on)
    {
        AccessContainer.Children.Add(new Label
        {
            Text = (on ? "✔ " : "✗ ") + label,
            FontSize = FontScale.Get(13),
            TextColor = on ? Color.FromArgb("#2E8B57") : Colors.Gray
        });
    }

    private void BuildQuickSteps()
    {
        QuickSteps.Children.Clear();
        AddQuickStep("App felhasználók megnyitása", "MobileAppUsers");
        AddQuickStep("Alkalmazáseszközök megnyitása", "MobileAppDevices");
        AddQuickStep("Alkalmazásbeállítások megnyitása", "MobileAppSettings");
        AddQuickStep("PIN-kódok kiosztása a hírnököknek", "MobileAppUsers");
    }

    private void AddQuickStep(string text, string route)
    {
        var lbl = new Label
        {
            Text = "• " + text,
            FontSize = FontScale.Get(13),
            TextColor = Color.FromArgb("#1565C0"),
            LineBreakMode = LineBreakMode.WordWrap
        };
        var tap = new TapGestureRecognizer();
        // Routes are absolute ("//" prefix); a route the Shell does not know throws, and the empty
        // catch swallows it so the tap simply does nothing.
        tap.Tapped += async (_, _) =>
        {
            try
            {
                await Shell.Current.GoToAsync("//" + route);
            }
            catch
            {
                // Ignore navigation errors for unavailable routes
            }
        };
        lbl.GestureRecognizers.Add(tap);

        QuickSteps.Children.Add(lbl);
    }

    private async void OnOpenSettings(object sender, EventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync("//MobileAppSettings");
        }
        catch
        {
            // Ignore navigation errors for unavailable routes
        }
    }

    private async void OnChangePin(object sender, EventArgs e)
    {
        var newPin = await DisplayPromptAsync("Gyülekezeti PIN-kód", "Add meg az új PIN-kódot (vagy hagyd üresen a véletlenszerűhöz):", "Mentés", "Mégse", initialValue: _settings.CongregationPin);
        // Null means the dialog was cancelled and nothing is saved, while an empty or whitespace
        // entry leads to a random PIN.
        if (newPin == null) return;

        var final = string.IsNullOrWhiteSpace(newPin) ? RandomPin() : newPin.Trim();
        var repo = await _repositoryProvider.GetRepositoryAsync();
        // Settings are read again before editing so the save starts from the stored record rather
        // than the copy from the last refresh; if storage returns null, the cached object is used.
        _settings = await repo.GetMobileAppSettingsAsync() ?? _settings;
        _settings.CongregationPin = final;
        _settings.UpdatedAt = DateTimeOffset.UtcNow;

        await repo.SaveMobileAppSettingsAsync(_settings);
        await RefreshAsync();
    }

    private static string RandomPin()
    {
        // Two four-digit groups, e.g. "4801-1366".
        var a = RandomNumberGenerator.GetInt32(1000, 10000);
        // GetInt32's upper bound is exclusive, so each group falls in 1000 to 9999 and always has
        // exactly four digits with no leading zero.
        var b = RandomNumberGenerator.GetInt32(1000, 10000);
        return $"{a}-{b}";
    }
}
