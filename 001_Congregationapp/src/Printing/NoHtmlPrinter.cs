namespace Congregation.App.Printing;

/// <summary>
/// The printer off the Apple platforms: writes the HTML into the cache folder and opens it with
/// the system's viewer (which prints it).
/// </summary>
public sealed class NoHtmlPrinter : IHtmlPrinter
{
    public bool CanPrint => true;
    public bool CanPreview => true;

    public Task PrintAsync(string html, string jobName, bool landscape = false) => OpenAsync(html, jobName);
    public Task PreviewAsync(string html, string jobName, bool landscape = false) => OpenAsync(html, jobName);

    private static async Task OpenAsync(string html, string jobName)
    {
        var name = string.Concat(jobName.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '-' : c));
        var path = Path.Combine(FileSystem.CacheDirectory, name + ".html");
        await File.WriteAllTextAsync(path, html);
        await Launcher.Default.OpenAsync(new OpenFileRequest(jobName, new ReadOnlyFile(path)));
    }
}
