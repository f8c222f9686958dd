using Congregation.FieldService.Storage;

namespace Congregation.FieldService.Pages;

public partial class BackupPage : ContentPage
{
    private readonly FieldServiceRepositoryProvider _repositoryProvider;

    /// <summary>
    /// The repository provider is taken for export and import; the constructor only builds the XAML
    /// layout.
    /// </summary>
    public BackupPage(FieldServiceRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        InitializeComponent();
    }

    /// <summary>
    /// Writes the backup into the cache folder and offers it for saving.
    /// </summary>
    private async void OnExportClicked(object sender, EventArgs e)
    {
        try
        {
            var data = await BackupService.ExportAsync(await _repositoryProvider.GetRepositoryAsync());
            var path = Path.Combine(FileSystem.CacheDirectory, $"szolgalat-mentes-{DateTime.Now:yyyyMMdd-HHmm}.json");
            await File.WriteAllTextAsync(path, BackupService.ToJson(data));
#if IOS || MACCATALYST
            MacFileSaver.Present(path);
#else
            await Share.Default.RequestAsync(new ShareFileRequest("Biztonsági mentés", new ShareFile(path)));
#endif
            StatusLabel.Text = $"Mentve: {data.People.Count} személy, {data.Groups.Count} csoport, {data.Assignments.Count} beosztás.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = ex.Message;
        }
    }

    /// <summary>
    /// Picks a backup, asks before wiping, then restores it. A file that is not a backup is
    /// refused before anything is deleted.
    /// </summary>
    private async void OnImportClicked(object sender, EventArgs e)
    {
        try
        {
            var file = await FileUpload.PickFileAsync("json");
            if (file is null)
                return;
            var data = BackupService.FromJson(await File.ReadAllTextAsync(file.FullPath));
            if (!await DisplayAlert("Visszaállítás",
                    $"Minden jelenlegi adat törlődik, és a {data.CreatedAt.ToLocalTime():yyyy.MM.dd HH:mm} mentés kerül a helyére. Folytatod?",
                    "Visszaállítás", "Mégse"))
                return;
            await BackupService.ImportAsync(await _repositoryProvider.GetRepositoryAsync(), data);
            StatusLabel.Text = $"Visszaállítva: {data.People.Count} személy, {data.Groups.Count} csoport, {data.Assignments.Count} beosztás.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = ex.Message;
        }
    }
}
