/*
 * Runs the onboarding screen where the user picks how to start: a new congregation, a sample one
 * filled with seeded data, joining via sharing, opening an exported database file, CSV import, or
 * restoring a local backup. Most handlers first seed the creator identity from the name and email
 * held in OnboardingState, then hand control to the main app at a shell route through
 * App.OpenMainApp. Each path catches any exception, shows an alert with its message and returns,
 * so the main app opens only after every step of that path has succeeded. Longer handlers disable
 * their button and swap its label while working, and put both back on failure.
 */
using Congregation.App.Permissions;
using Congregation.App.Storage;
using Congregation.Core.Storage;
using Congregation.Core.MeetingWorkbook;

namespace Congregation.App.Onboarding;

public partial class OnboardingChoicePage : ContentPage
{
    public OnboardingChoicePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The creator identity is the only step here before the main app opens on the congregation
    /// info route.
    /// </summary>
    private async void OnNewCongregation(object? sender, EventArgs e)
    {
        try
        {
            var services = IPlatformApplication.Current!.Services;
            var identity = services.GetRequiredService<IdentityService>();
            await identity.SeedCreatorAsync(OnboardingState.FirstName, OnboardingState.Email);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", "A gyülekezet létrehozása nem sikerült: " + ex.Message, "OK");
            return;
        }
        App.OpenMainApp("//CongregationInfo");
    }

    private async void OnSampleCongregation(object? sender, EventArgs e)
    {
        // The sender is cast with as, so if it is not a Button the null checks simply skip the
        // button feedback and the work still runs.
        var btn = sender as Button;
        try
        {
            if (btn is not null) { btn.IsEnabled = false; btn.Text = "Betöltés…"; }
            var services = IPlatformApplication.Current!.Services;
            var identity = services.GetRequiredService<IdentityService>();
            await identity.SeedCreatorAsync(OnboardingState.FirstName, OnboardingState.Email);
            // The repository is fetched after the creator is seeded, and the sample seeder fills
            // it using the workbook importer; a failure in any of the three steps re-enables the
            // button and restores its original label.
            var repo = await services.GetRequiredService<CongregationRepositoryProvider>().GetRepositoryAsync();
            await SampleDataSeeder.SeedAsync(repo, services.GetRequiredService<MeetingWorkbookWebImporter>());
        }
        catch (Exception ex)
        {
            if (btn is not null) { btn.IsEnabled = true; btn.Text = "🧩 Minta gyülekezet"; }
            await DisplayAlert("Hiba", "A minta gyülekezet létrehozása nem sikerült: " + ex.Message, "OK");
            return;
        }
        App.OpenMainApp("//CongregationInfo");
    }

    private async void OnOpenFromSharing(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new OnboardingJoinPage());
    }

    private async void OnOpenFromFile(object? sender, EventArgs e)
    {
        var btn = sender as Button;
        // Picking has its own try block, so a picker error gets its own alert title; a cancelled
        // pick returns null and leaves the button untouched.
        FileResult? file;
        try
        {
            file = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Válaszd ki a másik gépről áthozott congregation-export.db fájlt"
            });
        }
        catch (Exception ex)
        {
            await DisplayAlert("Megnyitás fájlból", "A fájl kiválasztása nem sikerült: " + ex.Message, "OK");
            return;
        }
        if (file is null) return;
        try
        {
            if (btn is not null) { btn.IsEnabled = false; btn.Text = "Megnyitás…"; }
            var services = IPlatformApplication.Current!.Services;
            // The chosen file is imported using the secure key store, then the repository provider
            // is reopened before the main app is shown.
            await DatabaseMigrator.ImportPlaintextAsync(services.GetRequiredService<Congregation.Crypto.ISecureKeyStore>(), file.FullPath);
            await services.GetRequiredService<CongregationRepositoryProvider>().ReopenAsync();
        }
        catch (Exception ex)
        {
            if (btn is not null) { btn.IsEnabled = true; btn.Text = "📂 Fájlból"; }
            await DisplayAlert("Hiba", "A gyülekezet megnyitása a fájlból nem sikerült: " + ex.Message, "OK");
            return;
        }
        App.OpenMainApp("//CongregationInfo");
    }

    /// <summary>
    /// Seeds the creator like a new congregation but opens the import/export route, where the CSV
    /// import itself happens.
    /// </summary>
    private async void OnImportFromCsv(object? sender, EventArgs e)
    {
        try
        {
            var identity = IPlatformApplication.Current!.Services.GetRequiredService<IdentityService>();
            await identity.SeedCreatorAsync(OnboardingState.FirstName, OnboardingState.Email);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", "A gyülekezet létrehozása nem sikerült: " + ex.Message, "OK");
            return;
        }
        App.OpenMainApp("//ImportExport");
    }

    private async void OnRestoreFromBackup(object? sender, EventArgs e)
    {
        // With no backups the handler explains why and stops, rather than showing an empty action
        // sheet.
        var backups = LocalBackupService.List();
        if (backups.Count == 0)
        {
            await DisplayAlert("Nincs mentés", "Ezen a gépen még nincs elérhető automatikus mentés. Az app kilépéskor készít egyet — ha most telepítetted, előbb hozz létre vagy nyiss meg egy gyülekezetet.", "OK");
            return;
        }
        // Each label joins the timestamp with the size in MB; for example, 1,572,864 bytes gives
        // 1.5 MB. The chosen label is mapped back by index, so cancel or dismissal yields -1 and
        // returns, and two identical labels would resolve to the first.
        var labels = backups.Select(b => $"{b.Timestamp:yyyy. MM. dd. HH:mm} · {b.SizeBytes / 1024.0 / 1024:0.#} MB").ToArray();
        var pick = await DisplayActionSheet("Melyik mentésből állítsunk vissza?", "Mégse", null, labels);
        var i = Array.IndexOf(labels, pick);
        if (i < 0) return;

        try
        {
            var services = IPlatformApplication.Current!.Services;
            await services.GetRequiredService<LocalBackupService>().RestoreAsync(backups[i].Path);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", "A visszaállítás nem sikerült: " + ex.Message, "OK");
            return;
        }
        App.OpenMainApp("//CongregationInfo");
    }

    /// <summary>
    /// Only shows an informational alert and changes nothing.
    /// </summary>
    private async void OnComingSoon(object? sender, EventArgs e)
    {
        await DisplayAlert("Hamarosan", "Ezt a lépést a következő körben kötjük be.", "OK");
    }
}
