namespace Congregation.App;

using Congregation.App.Sync;

/// <summary>Onboarding UI for encrypted congregation sharing.</summary>
public partial class SharingPage : ContentPage
{
    private static readonly string[] Regions =
    {
        "Európa",
        "Észak-Amerika",
        "Dél-Amerika",
        "Ázsia",
        "Afrika",
        "Óceánia",
    };

    private readonly SharingOnboardingService _onboarding;
    private readonly SyncCoordinator _syncCoordinator;
    private readonly SyncReupload _reupload;
    private SharingStatusInfo? _status;

    /// <summary>Create a page.</summary>
    public SharingPage(SharingOnboardingService onboarding, SyncCoordinator syncCoordinator, SyncReupload reupload)
    {
        InitializeComponent();
        _onboarding = onboarding;
        _syncCoordinator = syncCoordinator;
        _reupload = reupload;
    }

    /// <inheritdoc />
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await RefreshStatusAsync();
    }

    /// <summary>
    /// Shows either the active panel or the onboarding panel from GetStatusAsync, and keeps the
    /// status in _status for OnRestoreKeyClicked.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        try
        {
            var st = await _onboarding.GetStatusAsync();
            _status = st;
            StatusLabel.Text = st.Enabled
                ? "A megosztás aktív ezen az eszközön."
                : "A megosztás jelenleg kikapcsolva ezen az eszközön.";
            ActivePanel.IsVisible = st.Enabled;
            OnboardingPanel.IsVisible = !st.Enabled;
            KeyMissingPanel.IsVisible = false;

            if (st.Enabled)
            {
                ActiveDetailLabel.Text =
                    $"Gyülekezet: {st.Code}   ·   Régió: {st.Region}   ·   Relay: {st.RelayUrl}";
                RelayUrlEntry.Text = st.RelayUrl;

                var hasKey = await _onboarding.HasEncryptionKeyAsync();
                // The restore panel is shown even when a key exists, so a device with a wrong key
                // can repair itself without turning sharing off.
                KeyMissingPanel.IsVisible = true;
                if (!hasKey)
                {
                    StatusLabel.Text = "A megosztás be van kapcsolva, de a titkosító kulcs hiányzik. Add meg újra a jelszót alább — ne kapcsold ki a megosztást.";
                    RestoreHelpLabel.Text = "A szinkron nem fut: ezen a gépen hiányzik a titkosító kulcs. Add meg újra a megosztási jelszót. Ne kapcsold ki a megosztást.";
                    SyncHintLabel.Text = string.Empty;
                    // Returning here skips the sync attempt, since syncing cannot run without a
                    // key.
                    return;
                }

                RestoreHelpLabel.Text =
                    "Ha a szinkron nem frissül, add meg újra ugyanazt a megosztási jelszót. Ne kapcsold ki a megosztást.";
                try
                {
                    // A failed sync must not surface as a status error; LastSkipReason or the
                    // default text below still fills the hint.
                    await _syncCoordinator.SyncIfConfiguredAsync();
                }
                catch
                {
                    // Ignored: the hint below is shown either way.
                }

                SyncHintLabel.Text = _syncCoordinator.LastSkipReason
                    ?? "A szinkron lefutott ezen a gépen.";
                return;
            }

            // Prefill the congregation code from local settings and the relay URL
            // from the relay directory.
            if (string.IsNullOrWhiteSpace(CodeEntry.Text))
            {
                var localCode = await _onboarding.GetLocalCongregationCodeAsync();
                if (!string.IsNullOrWhiteSpace(localCode))
                {
                    CodeEntry.Text = localCode;
                }
            }

            if (string.IsNullOrWhiteSpace(RelayUrlEntry.Text))
            {
                RelayUrlEntry.Text = RelayDirectory.UrlForRegion(RegionButton.Text);
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading status or filling the fields ends up here, so one failure
            // leaves the remaining fields as they were.
            StatusLabel.Text = "Hiba az állapot lekérdezésekor: " + ex.Message;
        }
    }

    private async void OnPickRegionClicked(object? sender, EventArgs e)
    {
        var r = await DisplayActionSheet("Válassz régiót", "Mégse", null, Regions);
        // The result is checked against the Regions list, so Cancel or any other text leaves the
        // region and relay URL unchanged.
        if (!string.IsNullOrEmpty(r) && Array.IndexOf(Regions, r) >= 0)
        {
            RegionButton.Text = r;
            RelayUrlEntry.Text = RelayDirectory.UrlForRegion(r);
        }
    }

    private async void OnEnableClicked(object? sender, EventArgs e)
    {
        // Canonicalize first, so ValidateBasics checks the value that will
        // actually be stored instead of validating one thing and saving
        // another. A blank field falls back to the region's URL.
        var relay = NormalizeUrl(RelayUrlEntry.Text ?? string.Empty);
        if (relay.Length == 0) relay = RelayDirectory.UrlForRegion(RegionButton.Text);
        RelayUrlEntry.Text = relay;
        if (!ValidateBasics(relay))
        {
            return;
        }

        var code = CodeEntry.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(code))
        {
            await DisplayAlert("Hiányzó adat", "Add meg a gyülekezeti azonosítót (a „Gyülekezet” menüből).", "OK");
            return;
        }

        try
        {
            // isAdmin: true — this is the device creating/joining the code on the
            // relay.
            await _onboarding.EnableAsync(code, RegionButton.Text, relay, PasswordEntry.Text, true);
            // The password field is cleared only after EnableAsync returns; if it throws, the
            // typed password stays in the field for another try.
            PasswordEntry.Text = string.Empty;

            // Re-upload everything so the newly configured relay receives all
            // existing data, not only changes made from now on.
            await _reupload.ReuploadAllAsync();
            await SyncNowAsync("Megosztás bekapcsolva. Az adatok feltöltése folyamatban.");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", "A megosztás bekapcsolása nem sikerült: " + ex.Message, "OK");
        }
    }

    private async void OnRestoreKeyClicked(object? sender, EventArgs e)
    {
        // Capture the snapshot once: the status the key is restored against and the
        // code/relay derived from it, so restore uses one consistent congregation
        // context. If the snapshot has no code, fall back to the locally saved one.
        var status = _status;
        var code = status?.Code ?? string.Empty;
        if (string.IsNullOrWhiteSpace(code))
        {
            // Fall back to the locally saved code; still require the page to have
            // actually fetched a status (status == null would otherwise NRE on status.Enabled).
            code = await _onboarding.GetLocalCongregationCodeAsync() ?? string.Empty;
        }
        if (status == null || !status.Enabled || string.IsNullOrWhiteSpace(code))
        {
            await DisplayAlert("Hiányzó adat",
                "Nincs gyülekezeti azonosító. Add meg a Gyülekezet lapon, majd próbáld újra.", "OK");
            return;
        }

        // Require a password.
        if (string.IsNullOrWhiteSpace(RestorePasswordEntry.Text))
        {
            await DisplayAlert("Hiányzó adat", "Add meg a megosztási jelszót.", "OK");
            return;
        }

        // A snapshot with no stored relay URL falls back to the canonical URL of its region.
        var relay = string.IsNullOrWhiteSpace(status.RelayUrl)
            ? RelayDirectory.UrlForRegion(status.Region)
            : status.RelayUrl;

        try
        {
            // isAdmin: false — restoring an existing code on a second/replacement
            // device; do not ask the relay to register/list this code as a new
            // congregation solely because the key file was restored.
            await _onboarding.EnableAsync(code, status.Region, relay, RestorePasswordEntry.Text, false);
            RestorePasswordEntry.Text = string.Empty;
            await SyncNowAsync("Kulcs helyreállítva.");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", "A kulcs helyreállítása nem sikerült: " + ex.Message, "OK");
        }
    }

    private async void OnSyncNowClicked(object? sender, EventArgs e)
    {
        await SyncNowAsync("Szinkron.");
    }

    private async void OnDisableClicked(object? sender, EventArgs e)
    {
        var ok = await DisplayAlert("Megosztás kikapcsolása",
            "Biztosan kikapcsolod a megosztást ezen az eszközön? A titkosító kulcs törlődik innen (a helyi adatok megmaradnak). Ha csak a szinkron nem megy, ne ezt tedd: add meg újra a jelszót fent.",
            "Kikapcsolás", "Mégse");
        if (!ok)
        {
            return;
        }

        try
        {
            await _onboarding.DisableAsync();
            // Refreshing after disabling switches the page back to the onboarding panel.
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    private bool ValidateBasics(string relayUrl)
    {
        // Only https is accepted, except plain http on a loopback host; both bracketed and
        // unbracketed IPv6 loopback forms are listed because the host string may carry brackets.
        if (!Uri.TryCreate(relayUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps
                && !(uri.Scheme == Uri.UriSchemeHttp
                     && (uri.Host is "localhost" or "127.0.0.1" or "::1" or "[::1]"))))
        {
            // The alert is not awaited, so the method returns false while the dialog is still
            // showing.
            DisplayAlert(
                "Érvénytelen relay URL",
                "Adj meg egy érvényes HTTPS relay URL-t (https:// kezdettel). Titkosítatlan http:// csak localhoston engedett fejlesztéshez.\n\nAmit kaptam: „" + relayUrl + "”",
                "OK");
            return false;
        }

        if (string.IsNullOrWhiteSpace(PasswordEntry.Text))
        {
            DisplayAlert("Hiányzó adat", "Adj meg egy megosztási jelszót.", "OK");
            return false;
        }

        return true;
    }

    // Conservative about everything a typo can break — stray whitespace,
    // any Unicode formatting character (zero-width space, BOM, U+2028,
    // word joiner...), a missing scheme — while leaving the typed URL
    // otherwise untouched (no host/port/path rewriting).
    private static string NormalizeUrl(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var c in raw)
        {
            if (!char.IsWhiteSpace(c)
                && !char.IsControl(c)
                && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format)
            {
                sb.Append(c);
            }
        }

        var s = sb.ToString();
        if (s.Length == 0)
        {
            return string.Empty;
        }

        // No scheme at all -> assume https. Anything already present
        // (https, http, anything else) is left alone and gets validated as
        // typed.
        if (!s.Contains("://", StringComparison.Ordinal))
        {
            s = "https://" + s;
        }

        return s;
    }

    /// <summary>
    /// RefreshStatusAsync runs before the alert, so the panels already show the new state when the
    /// message appears; ok only reflects the return value of SyncIfConfiguredAsync.
    /// </summary>
    private async Task SyncNowAsync(string prefix)
    {
        var ok = await _syncCoordinator.SyncIfConfiguredAsync();
        await RefreshStatusAsync();
        await DisplayAlert(
            "Megosztás",
            ok
                ? prefix + " Az első szinkron lefutott."
                : prefix + " (A szinkron még nem futott le — ellenőrizd a relay URL-t és a kapcsolatot.)",
            "OK");
    }
}
