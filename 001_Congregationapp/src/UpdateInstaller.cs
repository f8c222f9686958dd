namespace Congregation.App;

/// <summary>
/// In-place update on the desktop: downloads the published package into the cache folder and
/// opens it, so that the system's installer takes over.
/// </summary>
public static class UpdateInstaller
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static bool IsSupported => DeviceInfo.Current.Idiom == DeviceIdiom.Desktop;

    public static async Task DownloadAndInstallAsync(string url)
    {
        var name = Path.GetFileName(new Uri(url).LocalPath);
        var path = Path.Combine(FileSystem.CacheDirectory, string.IsNullOrEmpty(name) ? "update.bin" : name);
        await using (var file = File.Create(path))
        await using (var body = await Http.GetStreamAsync(url).ConfigureAwait(false))
            await body.CopyToAsync(file).ConfigureAwait(false);
        await Launcher.Default.OpenAsync(new OpenFileRequest("Frissítés", new ReadOnlyFile(path))).ConfigureAwait(false);
    }
}
