/*
 * Shows and toggles a congregation-wide setting that requires assignment confirmations. Each time
 * the page appears, it checks menu access, loads the congregation profile from the repository and
 * shows the flag as a colored pill. Tapping the pill flips the flag, stamps the update time and
 * person, and saves the profile. It then clears pending confirmations when the flag is turned off
 * and attempts a sync push.
 */
using Congregation.App.Permissions;
using Congregation.App.Storage;
using Congregation.App.Sync;
using Congregation.Core.Entities;
using Congregation.Core.Permissions;
using Congregation.Core.Scheduling;
using Congregation.Core.Storage;
using System;

namespace Congregation.App;

public partial class ProgramtervSettingsPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly MenuAccessService _accessService;
    private readonly SyncCoordinator _sync;
    private readonly IdentityService _identity;
    private CongregationProfile _profile;
    /// <summary>
    /// Set to false at the start of each load and to true in finally, so taps that arrive mid-load
    /// are ignored even when loading throws.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Local copy of the flag that drives the pill; it is flipped before saving, so the pill shows
    /// the new state even if the save later fails.
    /// </summary>
    private bool _requireConfirmOn;

    public ProgramtervSettingsPage(CongregationRepositoryProvider repositoryProvider,
        MenuAccessService accessService, SyncCoordinator sync, IdentityService identity)
    {
        InitializeComponent();
        RequireConfirmShortLabel.Text = "Bekapcsolva: a beosztott előbb visszajelzést ad az Értesítésekben; kikapcsolva: a neve azonnal megjelenik publikáláskor.";
        AssignmentConfirmationUi.WireExpandable(RequireConfirmHowItWorksLink, RequireConfirmFullLabel);
        _repositoryProvider = repositoryProvider;
        _accessService = accessService;
        _sync = sync;
        _identity = identity;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _loaded = false;
            MenuAccess access = await _accessService.LoadCurrentAsync();
            // Admins pass regardless; others need edit rights on "CongregationInfo". Returning
            // here hides the pill, and on a first load it leaves _profile null, so taps do
            // nothing.
            if (!access.IsAdmin && !access.CanEdit("CongregationInfo"))
            {
                StatusLabel.Text = "Nincs jogosultságod ehhez az oldalhoz.";
                RequireConfirmPill.IsVisible = false;
                return;
            }

            RequireConfirmPill.IsVisible = true;
            ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync();
            _profile = await repo.GetCongregationProfileAsync();
            // A missing profile counts as off.
            _requireConfirmOn = _profile?.RequireAssignmentConfirmations ?? false;
            UpdateRequireConfirmPill();
            StatusLabel.Text = "";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba: " + ex.Message;
        }
        finally
        {
            _loaded = true;
        }
    }

    private void UpdateRequireConfirmPill()
    {
        // The colors are looked up by key in the application resources; a cast or missing key
        // would throw here.
        RequireConfirmPill.BackgroundColor = _requireConfirmOn
            ? (Color)Application.Current!.Resources["Success"]
            : (Color)Application.Current!.Resources["Gray500"];
        RequireConfirmPillLabel.Text = _requireConfirmOn ? "✓ Bekapcsolva" : "✕ Kikapcsolva";
    }

    private async void OnRequireConfirmToggled(object sender, TappedEventArgs e)
    {
        if (!_loaded || _profile == null) return;
        _requireConfirmOn = !_requireConfirmOn;
        UpdateRequireConfirmPill();
        _profile.RequireAssignmentConfirmations = _requireConfirmOn;
        _profile.UpdatedAt = DateTimeOffset.UtcNow;
        // When no person id resolves, Guid.Empty is recorded as the updater.
        _profile.UpdatedBy = await _identity.ResolveMyPersonIdAsync() ?? Guid.Empty;
        try
        {
            ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveCongregationProfileAsync(_profile);
            // Pending confirmations are cleared only when the flag goes off, and only after the
            // profile save succeeded.
            if (!_requireConfirmOn)
            {
                await AssignmentConfirmations.ClearAllPendingAsync(repo);
            }

            try
            {
                // The push runs only after the local save and clearing succeed; its exceptions are
                // swallowed so the status still reports the save.
                await _sync.PushIfConfiguredAsync();
            }
            catch
            {
                // Sync hiba nem blokkolja a helyi mentést.
            }

            StatusLabel.Text = "Beállítás mentve.";
        }
        catch (Exception ex)
        {
            // On a save or clear failure, the in-memory profile, flag and pill keep the toggled
            // value.
            StatusLabel.Text = "Hiba: " + ex.Message;
        }
    }
}
