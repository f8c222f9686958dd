using System;
using System.Threading.Tasks;
using Congregation.App.Permissions;
using Congregation.App.Sync;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Congregation.App.Onboarding;

/// <summary>
/// Az onboarding első oldala: nyelv + keresztnév + e-mail, majd meghívó vagy
/// új közösség döntés.
/// </summary>
public partial class OnboardingWelcomePage : ContentPage
{
    private static readonly string[] Languages = { "Magyar", "English" };

    public OnboardingWelcomePage()
    {
        InitializeComponent();
        // Az előzőleg megadott nyelvet töltjük elő, ha szerepel a listában; egyébként Magyar.
        LanguagePicker.ItemsSource = Languages;
        // A stored language that is not in the list falls back to the first entry, so the picker
        // never starts with no selection.
        LanguagePicker.SelectedItem = Array.Exists(Languages,
            l => l == OnboardingState.Language) ? OnboardingState.Language : Languages[0];
        FirstNameEntry.Text = OnboardingState.FirstName;
        EmailEntry.Text = OnboardingState.Email;
    }

    private async void OnGetStarted(object sender, EventArgs e)
    {
        // The trimmed values are both checked and stored, so spaces around the input never reach
        // the state.
        var firstName = FirstNameEntry.Text?.Trim() ?? "";
        var email = EmailEntry.Text?.Trim() ?? "";

        if (firstName.Length == 0)
        {
            ShowError("Add meg a keresztneved.");
            return;
        }
        if (!IsValidEmail(email))
        {
            ShowError("Adj meg egy érvényes e-mail-címet.");
            return;
        }
        // Clears an error left from an earlier attempt once both checks pass.
        ErrorLabel.IsVisible = false;

        // Megerősítő kérdés, mielőtt bármit folytatnánk: "Nem" = vissza a formhoz, "Igen" folytatja.
        if (!await DisplayAlert("Kérdés",
                "Keresztnév: " + firstName + "\n" +
                "E-mail: " + email + "\n\n" +
                "Kérjük, gondosan ellenőrizd és erősítsd meg ezeket az információkat. Ez helyes?",
                "Igen", "Nem"))
        {
            return;
        }

        // The state is written only after the user confirms; answering "Nem" leaves the earlier
        // values untouched. A null selection falls back to "Magyar".
        OnboardingState.Language = LanguagePicker.SelectedItem as string ?? "Magyar";
        OnboardingState.FirstName = firstName;
        OnboardingState.Email = email;

        // Ha ez az eszköz már egy létező közösség tagja, próbáljuk csendben folytatni;
        // különben a meghívó / új közösség választó oldal következik.
        await TryContinueExistingCongregationAsync();
    }

    /// <summary>
    /// Ha a sync engedélyezve van az eszközön, a <see cref="IdentityService.RefreshAccessAsync"/>
    /// alapján folytatja a főalkalmazással vagy a függő hozzáférés oldalával. Különben
    /// (új telepítés, vagy hiba esetén) a <see cref="OnboardingChoicePage"/> következik.
    /// </summary>
    private async Task TryContinueExistingCongregationAsync()
    {
        try
        {
            var services = Microsoft.Maui.IPlatformApplication.Current?.Services;
            if (services is null)
            {
                // Nem tudjuk ellenőrizni — az első-indítás útja.
                await Navigation.PushAsync(new OnboardingChoicePage());
                return;
            }

            var onboardingStatus = await services.GetRequiredService<SharingOnboardingService>().GetStatusAsync();
            if (!onboardingStatus.Enabled)
            {
                // Első indítás ezen a telepítésen.
                await Navigation.PushAsync(new OnboardingChoicePage());
                return;
            }

            // Nem első indítás: az azonosítót a hozzáférés-frissítés állítja be.
            OnboardingState.MyPersonId = System.Guid.Empty;
            // RefreshAccessAsync is expected to set MyPersonId again, so clearing it first keeps
            // an identity left from an earlier run from surviving a refresh that grants nothing.
            var accessGranted = await services.GetRequiredService<IdentityService>().RefreshAccessAsync();
            if (accessGranted)
            {
                // Van hozzáférés — folytatás a főalkalmazással.
                App.OpenMainApp();
                return;
            }
            // Nincs hozzáférés — a függő hozzáférés oldala következik.
            App.OpenPendingAccess();
        }
        catch
        {
            // Hiba esetén az első-indítás útjára esünk.
            await Navigation.PushAsync(new OnboardingChoicePage());
        }
    }

    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

    private static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }
        var at = email.IndexOf('@');
        var lastDot = email.LastIndexOf('.');
        return at > 0 && lastDot > at + 1 && lastDot < email.Length - 1;
    }
}
