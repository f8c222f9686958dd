using System;
using System.Net.Sockets;
using System.Linq;
using System.Threading.Tasks;
using Congregation.App.Onboarding;
using Congregation.App.Permissions;
using Congregation.App.Storage;
using Congregation.App.Sync;
using Congregation.Core.Entities;
using Congregation.Core.MeetingWorkbook;
using Congregation.Core.Storage;
using Congregation.FieldService;
using Microsoft.Maui.ApplicationModel;

namespace Congregation.App;

public partial class App : Application
{
    private readonly SyncCoordinator _syncCoordinator;
    private readonly PresenceService _presenceService;
    private readonly IdentityService _identityService;
    private readonly UpdateChecker _updateChecker;
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly SyncReupload _syncReupload;
    private readonly LocalBackupService _backupService;
    private readonly EmailService _emailSender;

    // One-time migration flag: when the user still has the old Render relay URL
    // saved under `sync-relay-url`, we swap the URL to the Cloudflare relay, reset
    // `last_pull_seq` and trigger a re-upload of every local entity through the new path.
    private const string RelayMigratedFlagKey = "relay-migrated-cloudflare-v1";

    /// <summary>The app's services (MauiProgram's).</summary>
    public static IServiceProvider Services => MauiProgram.Services;

    public App(
        PublicTalkOutlineWebSync outlineSync,
        MeetingWorkbookWebImporter workbookImporter,
        CongregationRepositoryProvider repositoryProvider,
        SyncCoordinator syncCoordinator,
        PresenceService presenceService,
        IdentityService identityService,
        UpdateChecker updateChecker,
        SyncReupload syncReupload,
        LocalBackupService backupService,
        EmailService emailSender)
    {
        InitializeComponent();
        FontScale.Initialize();
        _syncCoordinator = syncCoordinator;
        _presenceService = presenceService;
        _identityService = identityService;
        _updateChecker = updateChecker;
        _repositoryProvider = repositoryProvider;
        _syncReupload = syncReupload;
        _backupService = backupService;
        _emailSender = emailSender;
        StartBackgroundOutlineSync(outlineSync);
        StartBackgroundWorkbookImport(workbookImporter, repositoryProvider);
        StartBackgroundUpdateCheck();
    }

    private void StartBackgroundUpdateCheck()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // Give the app a moment to settle before phoning home.
                await Task.Delay(TimeSpan.FromSeconds(8)).ConfigureAwait(false);
                var info = await _updateChecker.CheckAsync(true).ConfigureAwait(false);
                if (info is null || !info.IsNewer) return;
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var page = Current?.Windows.FirstOrDefault()?.Page;
                    if (page is null || string.IsNullOrWhiteSpace(info.Url)
                        || !Uri.TryCreate(info.Url, UriKind.Absolute, out var uri)) return;
                    var installable = UpdateInstaller.IsSupported;
                    var upgrade = await page.DisplayAlert(
                        "Új verzió elérhető",
                        $"Elérhető a(z) {info.LatestVersion} verzió (jelenlegi: {info.CurrentVersion}).",
                        installable ? "Frissítés most" : "Letöltés",
                        "Később");
                    if (!upgrade) return;
                    // Install in place where the platform supports it.
                    if (installable)
                    {
                        try { await UpdateInstaller.DownloadAndInstallAsync(uri.ToString()); }
                        catch (Exception ex) { try { await page.DisplayAlert("Frissítés", $"Nem sikerült: {ex.Message}", "OK"); } catch { } }
                        return;
                    }
                    try { await Launcher.Default.OpenAsync(uri); } catch { }
                }).ConfigureAwait(false);
            }
            catch { }
        });
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        Page rootPage = OnboardingState.IsComplete
            ? new AppShell()
            : new NavigationPage(new OnboardingWelcomePage());

        var window = new Window(rootPage);
        // Comfortable minimum window size for desktop: keeps the navbar and
        // primary controls visible on small screens.
        window.MinimumWidth = 1200;
        window.MinimumHeight = 640;
        window.Created += (_, _) =>
        {
            EnforceMinimumWindowSize(window);
            RunInBackground(EnterAsync);
            StartPeriodicSync();
            // Start the presence heartbeat.
            _presenceService.Start();
        };
        window.Resumed += (_, _) => RunInBackground(EnterAsync);
        window.Stopped += (_, _) => RunInBackground(ExitAsync);
        window.Destroying += (_, _) => RunInBackground(ExitAsync);
        return window;
    }

    /// <summary>
    /// Applies the window's <see cref="Window.MinimumWidth"/> / <see cref="Window.MinimumHeight"/>
    /// on Mac Catalyst through the window scene's size restrictions.
    /// </summary>
    private static void EnforceMinimumWindowSize(Window window)
    {
        Action applyMinimumWindowSize = () =>
        {
#if MACCATALYST
            if (window.Handler?.PlatformView is UIKit.UIWindow uiWindow)
            {
                var scene = uiWindow.WindowScene;
                if (scene?.SizeRestrictions is UIKit.UISceneSizeRestrictions restrictions)
                {
                    restrictions.MinimumSize = new CoreGraphics.CGSize(window.MinimumWidth, window.MinimumHeight);
                }
            }
#endif
        };
        applyMinimumWindowSize();
        // The handler might not be fully wired when Created fires;
        // re-apply on the main thread to be safe.
        window.Dispatcher.Dispatch(applyMinimumWindowSize);
    }

    private async Task EnterAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(2.5)).ConfigureAwait(false);
        await MigrateRelayIfNeededAsync().ConfigureAwait(false);
        // Remove leftover sample rows once on launch — a no-op when none are present.
        await RepairSampleDataPollutionAsync().ConfigureAwait(false);
        try { await _syncCoordinator.PushIfConfiguredAsync().ConfigureAwait(false); } catch { }
        try { await _syncCoordinator.PullIfConfiguredAsync().ConfigureAwait(false); } catch { }

        // Make sure an administrator exists for this device's administrator.
        if (OnboardingState.IsAdministrator)
        {
            try { await _identityService.EnsureAdminSeededAsync().ConfigureAwait(false); } catch { }
            // The duty types that the field-service and speaker pages look up by name.
            try
            {
                var repository = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
                await FeladatokPage.EnsureDutyTypesAsync(repository, DutySection.Tasks, DutyCategory.FieldService,
                    [SzantofoldiPage.ConductorDutyName, SzantofoldiPage.TechnicianDutyName]).ConfigureAwait(false);
                await FeladatokPage.EnsureDutyTypesAsync(repository, DutySection.Weekend, DutyCategory.Meeting,
                    [LocalSpeakerSync.LocalSpeakerDutyName]).ConfigureAwait(false);
            }
            catch { }
        }

        // Heartbeat: stamp the user's row with their platform on every launch.
        try
        {
            var myPersonId = OnboardingState.IsAdministrator
                ? await _identityService.EnsureAdminSeededAsync().ConfigureAwait(false)
                : await _identityService.ResolveMyPersonIdAsync().ConfigureAwait(false);
            if (myPersonId is Guid id)
            {
                await _identityService.StampActivityAsync(id, DeviceInfo.Current.Platform.ToString()).ConfigureAwait(false);
            }
        }
        catch { }

        // Refresh the current user's access.
        try { await _identityService.RefreshAccessAsync().ConfigureAwait(false); } catch { }
        if (OnboardingState.IsComplete && !OnboardingState.HasAppAccess)
        {
            // No app access yet after onboarding: show the pending-access screen.
            await MainThread.InvokeOnMainThreadAsync(() => OpenPendingAccess());
        }
        else
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (Current?.Windows.FirstOrDefault()?.Page is AppShell shell)
                {
                    // Apply the current user's access to the shell.
                    try { await shell.ApplyAccessAsync().ConfigureAwait(false); } catch { }
                }
            });
        }

        // Make sure the meeting-weekday arrangements exist. Administrators only.
        if (OnboardingState.IsAdministrator)
        {
            try
            {
                var repository = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
                await WeekPublishSeeder.SeedExistingAsync(repository, OnboardingState.MyPersonId).ConfigureAwait(false);
            }
            catch { }
        }

        // Notification scan for today.
        try
        {
            var scanner = new Notifications.AutoNotificationScanner(_repositoryProvider, _syncCoordinator, _emailSender);
            await scanner.ScanAsync(DateOnly.FromDateTime(DateTime.Today)).ConfigureAwait(false);
        }
        catch { }
    }

    private async Task RepairSampleDataPollutionAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
            if (repo is not SqliteCongregationRepository sqlite) return;

            var profile = await sqlite.GetCongregationProfileAsync().ConfigureAwait(false);
            var polluted = profile is not null
                && (profile.Name == SampleDataSeeder.CongregationName || SampleDataSeeder.IsSampleRowId(profile.Id));
            if (!polluted)
            {
                var people = await sqlite.GetAllPeopleAsync().ConfigureAwait(false);
                polluted = people.Any(p => SampleDataSeeder.IsSampleRowId(p.Id));
            }
            if (!polluted)
            {
                var times = await sqlite.GetAllFieldServiceMeetingTimesAsync().ConfigureAwait(false);
                polluted = times.Any(t => SampleDataSeeder.IsSampleRowId(t.Id));
                if (!polluted)
                {
                    var today = DateOnly.FromDateTime(DateTime.Today);
                    var assignments = await sqlite.GetFieldServiceAssignmentsInRangeAsync(today.AddDays(-40), today.AddDays(130)).ConfigureAwait(false);
                    polluted = assignments.Any(a => SampleDataSeeder.IsLeftoverSampleFieldServiceSlot(a.Date, a.StartTime, times));
                }
            }
            if (!polluted)
            {
                var speakers = await sqlite.GetAllSpeakersAsync().ConfigureAwait(false);
                polluted = speakers.Any(s => SampleDataSeeder.IsSampleRowId(s.Id));
            }
            if (!polluted) return;

            await sqlite.PurgeSampleDataAsync().ConfigureAwait(false);
            await sqlite.SetSyncCursorAsync("last_pull_seq", 0L).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// Detects users who still have the old Render relay URL saved. When that's the
    /// case we switch them onto the Cloudflare relay, reset the pull cursor and
    /// re-upload every local entity. Runs once.
    /// </summary>
    private async Task MigrateRelayIfNeededAsync()
    {
        if (Preferences.Get(RelayMigratedFlagKey, false)) return;
        var currentUrl = Preferences.Get("sync-relay-url", string.Empty);
        if (!string.Equals(currentUrl, "https://relay-legacy.example", StringComparison.OrdinalIgnoreCase))
        {
            Preferences.Set(RelayMigratedFlagKey, true);
            return;
        }
        Preferences.Set("sync-relay-url", "https://relay.example");
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
            if (repo is SqliteCongregationRepository sqlite)
            {
                await sqlite.SetSyncCursorAsync("last_pull_seq", 0L).ConfigureAwait(false);
            }
            await _syncReupload.ReuploadAllAsync().ConfigureAwait(false);
        }
        catch
        {
            // Keep the old URL so the migration runs again on the next launch.
            Preferences.Set("sync-relay-url", currentUrl);
            return;
        }
        Preferences.Set(RelayMigratedFlagKey, true);
    }

    private bool _periodicSyncStarted;

    private void StartPeriodicSync()
    {
        if (_periodicSyncStarted) return;
        _periodicSyncStarted = true;
        _ = Task.Run(async () =>
        {
            var tick = 0;
            while (true)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
                    await _syncCoordinator.SyncIfConfiguredAsync().ConfigureAwait(false);
                    // Every ~5 min, run the notification scanner.
                    if (++tick % 15 == 0)
                    {
                        var scanner = new Notifications.AutoNotificationScanner(_repositoryProvider, _syncCoordinator, _emailSender);
                        await scanner.ScanAsync(DateOnly.FromDateTime(DateTime.Today)).ConfigureAwait(false);
                    }
                }
                catch { }
            }
        });
    }

    private async Task ExitAsync()
    {
        await _syncCoordinator.PushIfConfiguredAsync().ConfigureAwait(false);
        // User-scheduled local copy of the database, at most once per the configured interval.
        await _backupService.BackupIfDueAsync().ConfigureAwait(false);
    }

    public static void OpenMainApp(string? route = null)
    {
        OnboardingState.IsComplete = true;
        var window = Current?.Windows.FirstOrDefault();
        if (window is null) return;
        var shell = new AppShell();
        window.Page = shell;
        // Apply the user's access to the new shell right away.
        _ = shell.ApplyAccessAsync();
        if (!string.IsNullOrEmpty(route))
        {
            // Defer navigation until the new page is live.
            shell.Dispatcher.Dispatch(async () =>
            {
                try { await shell.GoToAsync(route); } catch { }
            });
        }
    }

    /// <summary>
    /// Swaps the main window back to the Welcome page and clears the
    /// onboarded identity state.
    /// </summary>
    public static void OpenWelcome()
    {
        OnboardingState.ClearIdentity();
        var window = Current?.Windows.FirstOrDefault();
        if (window is null) return;
        window.Page = new NavigationPage(new OnboardingWelcomePage());
    }

    /// <summary>
    /// Show the pending-access page instead of the main app.
    /// </summary>
    public static void OpenPendingAccess()
    {
        var window = Current?.Windows.FirstOrDefault();
        if (window is null || window.Page is PendingAccessPage) return;
        window.Page = new PendingAccessPage();
    }

    private static void RunInBackground(Func<Task> action)
    {
        _ = Task.Run(async () =>
        {
            try { await action().ConfigureAwait(false); } catch { }
        });
    }

    private static void StartBackgroundOutlineSync(PublicTalkOutlineWebSync outlineSync)
    {
        if (string.IsNullOrWhiteSpace(PublicTalkOutlineWebSync.SourceUrl))
        {
            PublicTalkOutlineWebSync.SourceUrl = PublicTalkOutlineWebSync.DefaultSourceUrl;
        }

        _ = Task.Run(() => outlineSync.SyncAsync(force: false));
    }

    // Auto-import meeting workbooks into the congregation DB when the import is due.
    // Administrators only, slightly after launch.
    private static void StartBackgroundWorkbookImport(MeetingWorkbookWebImporter importer, CongregationRepositoryProvider repositoryProvider)
    {
        if (!OnboardingState.IsAdministrator) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                var repo = await repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
                var today = DateOnly.FromDateTime(DateTime.Today);
                // Run when the import is due, OR when there are no meetings in the next
                // 60 days so the first launch seeds immediately.
                bool due = importer.IsAutoImportDue(DateTimeOffset.UtcNow);
                bool hasAny = (await repo.GetLifeAndMinistryMeetingsInRangeAsync(today, today.AddDays(60)).ConfigureAwait(false)).Count > 0;
                if (due || !hasAny)
                    await importer.AutoImportIfDueAsync(repo, today, force: !hasAny).ConfigureAwait(false);
            }
            catch { }
        });
    }
}
