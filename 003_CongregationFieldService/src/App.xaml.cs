using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Congregation.FieldService;

public partial class App : Application
{
    private readonly UpdateChecker _updateChecker;

    public App(UpdateChecker updateChecker)
    {
        InitializeComponent();

        _updateChecker = updateChecker;

        // ExceptionObject is not always an Exception, so the cast can yield null, which
        // TryLogCrash ignores.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            TryLogCrash(e.ExceptionObject as Exception, "AppDomain.UnhandledException");

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            TryLogCrash(e.Exception, "TaskScheduler.UnobservedTaskException");
            // Marking the exception observed stops the runtime from escalating it after it has
            // been logged.
            e.SetObserved();
        };

        AppSwitches.ApplyServices();

        // Check for updates in the background unless the kill switch is set
        StartBackgroundUpdateCheck();
    }

    private void StartBackgroundUpdateCheck()
    {
        // Only the exact value "1" disables the check; any other value or an unset variable lets
        // it run.
        if (Environment.GetEnvironmentVariable("GF_DISABLE_UPDATE_CHECK") == "1")
            return;

        // Fire-and-forget by design — ctor must not block on network, and the
        // rest of the UI is already up by the time this resolves
        _ = Task.Run(async () =>
        {
            try
            {
                var info = await _updateChecker.CheckAsync();
                // Fetch, parse and missing-URL failures all come back with IsNewer false, so no
                // prompt is shown for them.
                if (!info.IsNewer) return;

                // The alert must be raised on the main thread, since this continuation runs on a
                // pool thread.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var window = Application.Current?.Windows.Count > 0
                        ? Application.Current.Windows[0]
                        : null;
                    var page = window?.Page;
                    // With no window or page yet, the offer is dropped silently and is not
                    // retried.
                    if (page is null) return;

                    var download = await page.DisplayAlertAsync(
                        Localization.GetText(LocalizationKeys.UpdateAvailableTitle),
                        string.Format(
                            Localization.GetText(LocalizationKeys.UpdateAvailableMessage),
                            info.LatestVersion,
                            info.CurrentVersion),
                        Localization.GetText(LocalizationKeys.UpdateDownload),
                        Localization.GetText(LocalizationKeys.UpdateSkip));

                    // info.Url comes from the remote file; an empty or malformed value makes the
                    // Uri constructor throw, which the outer catch logs.
                    if (download)
                        await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Uri(info.Url));
                });
            }
            catch (Exception ex)
            {
                // Any failure here, including in the alert or launcher, is only logged so the
                // background task never faults unobserved.
                TryLogCrash(ex, "BackgroundUpdateCheck");
            }
        });
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new AppShell());
        EnforceMinimumWindowSize(window);
        return window;
    }

    // Enforce a sane starting window size on desktop so the app doesn't pop up
    // full-screen on large displays.
    private static void EnforceMinimumWindowSize(Window window)
    {
        const double minW = 1100;
        const double minH = 750;
        const double defaultW = 1300;
        const double defaultH = 800;

        window.MinimumWidth = minW;
        window.MinimumHeight = minH;

        // Only override the window's starting size if it's smaller than our
        // minimum — don't deflate a window that the user already resized.
        if (window.Width < minW)  window.Width  = defaultW;
        if (window.Height < minH) window.Height = defaultH;
    }

    /// <summary>
    /// Swallows every failure so that logging can never throw out of a crash handler.
    /// </summary>
    private static void TryLogCrash(Exception exception, string source)
    {
        if (exception is null) return;

        try
        {
            Debug.WriteLine($"[{source}] {exception}");
        }
        catch { }
    }
}
