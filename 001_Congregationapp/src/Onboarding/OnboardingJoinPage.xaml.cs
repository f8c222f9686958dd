using Congregation.App.Sync;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Congregation.App.Onboarding;

/// <summary>
/// Household joins an existing shared congregation.
///
/// The congregation's name lies in the shared database, so deriving the congregation ID from a
/// typed name would be guesswork — a second person could have typed it differently and landed in
/// a different, empty household. Instead: pick the sharing region → type the ID (3-3-3, as shown
/// by the administrator) → type the sharing password → see whether it was accepted. A wrong
/// entry is rejected by the sync server.
/// </summary>
public partial class OnboardingJoinPage : ContentPage
{
    private const string RelayUrlPrefKey = "sync-relay-url";

    private static readonly string[] Regions =
        ["Európa", "Észak-Amerika", "Dél-Amerika", "Ázsia", "Afrika", "Óceánia"];
    private readonly SharingOnboardingService _onboarding;
    private readonly SyncCoordinator _syncCoordinator;
    private bool _formattingCode;

    public OnboardingJoinPage()
    {
        InitializeComponent();

        var services = IPlatformApplication.Current!.Services;
        _onboarding = services.GetRequiredService<SharingOnboardingService>();
        _syncCoordinator = services.GetRequiredService<SyncCoordinator>();

        RegionPicker.ItemsSource = Regions;
        RegionPicker.SelectedIndex = 0;
        RelayUrlEntry.Text = RelayDirectory.UrlForRegion(Regions[0]);
        // Changing the region overwrites any URL typed in the relay field.
        RegionPicker.SelectedIndexChanged += (_, _) =>
        {
            if (RegionPicker.SelectedItem is string region)
                RelayUrlEntry.Text = RelayDirectory.UrlForRegion(region);
        };
    }

    /// <summary>The ID field auto-dashes as it's typed: only digits are kept (up to 9), and a
    /// hyphen goes in after every 3 — so "697255891" becomes "697-255-891". Digits-only also
    /// means a paste can't carry in stray spaces or quotes.</summary>
    private void OnCodeChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged fires again when the handler assigns CodeEntry.Text below, so this flag
        // stops the nested call from reformatting the text it just wrote.
        if (_formattingCode) return;
        var digits = new System.Text.StringBuilder(9);
        foreach (var ch in e.NewTextValue ?? string.Empty)
            if (char.IsDigit(ch) && digits.Length < 9) digits.Append(ch);

        var raw = digits.ToString();
        // With 4 to 6 digits there is only one hyphen, so "6972" becomes "697-2". The XAML
        // MaxLength of 11 is 9 digits plus 2 hyphens.
        var formatted = raw.Length <= 3 ? raw
            : raw.Length <= 6 ? raw[..3] + "-" + raw[3..]
            : $"{raw[..3]}-{raw[3..6]}-{raw[6..]}";

        // The flag has to be set before Text is assigned, because the assignment raises
        // TextChanged synchronously. Keep the cursor at the end so that digits typed next append
        // after the hyphen.
        _formattingCode = true;
        CodeEntry.Text = formatted;
        CodeEntry.CursorPosition = formatted.Length;
        _formattingCode = false;
    }

    /// <summary>Connects and pulls the snapshot. <see cref="SharingOnboardingService.EnableAsync"/>
    /// checks the password against the server while the snapshot is being downloaded, so
    /// "no such congregation" and "wrong password" surface here.</summary>
    private async void OnConnect(object sender, EventArgs e)
    {
        var region = RegionPicker.SelectedItem as string ?? "";
        var rawCode = CodeEntry.Text?.Trim() ?? "";
        var password = PasswordEntry.Text ?? "";
        // The relay field wins when it has text. When it is blank, the region's default URL is
        // used and written back so the user can see which server was tried.
        var typedUrl = NormalizeUrl(RelayUrlEntry.Text);
        var url = typedUrl.Length > 0 ? typedUrl : RelayDirectory.UrlForRegion(region);
        RelayUrlEntry.Text = url;

        if (string.IsNullOrWhiteSpace(region)) { Status("Válassz megosztási régiót."); return; }
        if (string.IsNullOrWhiteSpace(rawCode)) { Status("Add meg a gyülekezet ID-t."); return; }
        if (password.Length < 1) { Status("Add meg a megosztási jelszót."); return; }
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        { Status("Add meg a szerver (relay) címét a Speciális mezőben."); return; }

        SetBusy(true, "Csatlakozás és adatok letöltése…");
        try
        {
            await _onboarding.EnableAsync(rawCode, region, url, password, createIfMissing: false);
            // The password is cleared only after EnableAsync accepts it, so after a rejection the
            // user can correct it without retyping.
            PasswordEntry.Text = string.Empty;
            await _syncCoordinator.SyncIfConfiguredAsync();

            // There's no e-mail verification step yet, so the flow ends here with a notice
            // instead of a code box.
            ConnectPanel.IsVisible = false;
            VerifyPanel.IsVisible = true;
            Step1Label.TextColor = Color.FromArgb("#2C9CB8");
            Step1Label.Text = "①  Csatlakozás ✓";
            Step2Label.TextColor = Color.FromArgb("#2C9CB8");
            Step2Label.Text = "②  Azonosítás ✓";
            Step3Label.TextColor = Color.FromArgb("#C0392B");
            VerifyInfoLabel.Text = $"Régió: {region}   ·   E-mail: {OnboardingState.Email}";
            Status("");
        }
        catch (UnknownCongregationException ex)
        {
            await DisplayAlert("Nincs ilyen gyülekezet", ex.Message, "OK");
            Status(ex.Message);
        }
        catch (SharingPasswordException ex)
        {
            await DisplayAlert("Hibás jelszó", ex.Message, "OK");
            Status(ex.Message);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", $"A csatlakozás nem sikerült: {ex.Message}", "OK");
            Status($"A csatlakozás nem sikerült: {ex.Message}");
        }
        finally
        {
            // This runs on every path, so the spinner always stops even after a failure.
            SetBusy(false);
        }
    }

    private void OnFinishJoin(object sender, EventArgs e)
    {
        // The local user is created before the main app opens, which relies on it.
        OnboardingState.EnsureLocalUser();
        // Joining someone else's congregation never makes this device its administrator.
        OnboardingState.IsAdministrator = false;
        App.OpenMainApp(null);
    }

    private async void OnBack(object sender, EventArgs e)
        => await Navigation.PopAsync();

    private void Status(string message) => StatusLabel.Text = message;

    private void SetBusy(bool busy, string message = "")
    {
        Busy.IsRunning = Busy.IsVisible = busy;
        if (message.Length > 0) StatusLabel.Text = message;
    }

    private static string NormalizeUrl(string? raw)
    {
        // Zero-width spaces and BOMs often come along with pasted addresses, and Trim() alone does
        // not remove them.
        var s = (raw ?? string.Empty).Trim().Trim('\u200b', '\uFEFF');
        if (s.Length > 0 && !s.Contains("://", StringComparison.Ordinal)) s = "https://" + s;
        return s.TrimEnd('/');
    }
}
