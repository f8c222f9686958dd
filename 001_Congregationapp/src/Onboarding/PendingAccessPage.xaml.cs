/*
 * Lets a user whose access is still pending check it again, and change the identity used for that
 * check. The constructor gets the sync coordinator and identity service from the app's service
 * container and fills the form from the shared OnboardingState. Each check first copies the form
 * into OnboardingState, then optionally syncs, then asks the identity service. If access is
 * granted the main app opens; otherwise the status label shows the pending description or the
 * exception message.
 */
using Microsoft.Extensions.DependencyInjection;
using Congregation.App.Permissions;
using Congregation.App.Sync;

namespace Congregation.App.Onboarding;

/// <summary>
/// Megerősített e-mail + profil, de nincs aktív szerepkör — kérj jogosultságot.
/// </summary>
public partial class PendingAccessPage : ContentPage
{
    private readonly SyncCoordinator _syncCoordinator;
    private readonly IdentityService _identity;

    public PendingAccessPage()
    {
        InitializeComponent();

        var services = IPlatformApplication.Current!.Services;
        _syncCoordinator = services.GetRequiredService<SyncCoordinator>();
        _identity = services.GetRequiredService<IdentityService>();

        ConnectedLabel.Text = $"Felhasználó: {OnboardingState.FirstName}  ·  {OnboardingState.Email}";
        FirstNameEntry.Text = OnboardingState.FirstName;
        EmailEntry.Text = OnboardingState.Email;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Appearing checks without syncing; only Refresh and Switch user sync first.
        await CheckAccessAsync(false);
    }

    private async void OnRefresh(object? sender, EventArgs e) => await CheckAccessAsync(true);

    private async Task CheckAccessAsync(bool sync)
    {
        // Runs before the sync, so the check uses the identity currently typed into the form.
        ApplyIdentityFromForm();
        StatusLabel.Text = sync ? "Szinkronizálás és hozzáférés ellenőrzése…" : "Hozzáférés ellenőrzése…";
        try
        {
            if (sync)
                await _syncCoordinator.SyncIfConfiguredAsync();

            if (await _identity.RefreshAccessAsync())
            {
                App.OpenMainApp();
                return;
            }

            StatusLabel.Text = await _identity.DescribePendingAsync();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Hiba az ellenőrzéskor: {ex.Message}";
        }
    }

    /// <summary>Az űrlapon megadott e-mail-címet és keresztnevet veszi át, ha az e-mail ki van töltve.</summary>
    private void ApplyIdentityFromForm()
    {
        var email = EmailEntry.Text?.Trim() ?? string.Empty;
        var first = FirstNameEntry.Text?.Trim() ?? string.Empty;
        // A blank email leaves OnboardingState unchanged, so the previously stored identity is
        // checked instead.
        if (string.IsNullOrEmpty(email)) return;

        OnboardingState.Email = email;
        // Cleared on every check that has an email, even when the email is unchanged.
        OnboardingState.MyPersonId = Guid.Empty;
        if (!string.IsNullOrEmpty(first))
            OnboardingState.FirstName = first;

        ConnectedLabel.Text = $"Felhasználó: {(first.Length > 0 ? first : OnboardingState.FirstName)}  ·  {email}";
    }

    private async void OnSwitchUser(object? sender, EventArgs e)
    {
        var email = EmailEntry.Text?.Trim() ?? string.Empty;
        if (email.Length == 0)
        {
            StatusLabel.Text = "Add meg az e-mail-címet, amivel a mobil appba beléptél.";
            return;
        }

        // Only a null Text keeps the old name; a blank entry stores an empty string, unlike
        // ApplyIdentityFromForm.
        OnboardingState.FirstName = FirstNameEntry.Text?.Trim() ?? OnboardingState.FirstName;
        OnboardingState.Email = email;
        OnboardingState.MyPersonId = Guid.Empty;
        OnboardingState.AccessGranted = false;

        ConnectedLabel.Text = $"Felhasználó: {OnboardingState.FirstName}  ·  {email}";
        // CheckAccessAsync copies the form into OnboardingState again before it checks.
        await CheckAccessAsync(sync: true);
    }

    private void OnSignOut(object? sender, EventArgs e)
        => App.OpenWelcome();
}
