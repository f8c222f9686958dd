namespace Congregation.FieldService.Printing;

/// <summary>
/// The printer off the Apple platforms: writes the HTML into the cache folder and opens it with
/// the system's viewer (which prints it).
/// </summary>
public sealed class NoHtmlPrinter : IHtmlPrinter
{
    public bool CanPrint => true;

    public bool CanPreview => true;

    public Task<bool> PrintAsync(string html, string jobName, bool landscape = false) => OpenAsync(html, jobName);

    public Task<bool> PreviewAsync(string html, string jobName, bool landscape = false) => OpenAsync(html, jobName);

    private static async Task<bool> OpenAsync(string html, string jobName)
    {
        var name = string.Concat(jobName.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '-' : c));
        var path = Path.Combine(FileSystem.CacheDirectory, name + ".html");
        await File.WriteAllTextAsync(path, html);
        return await Launcher.Default.OpenAsync(new OpenFileRequest(jobName, new ReadOnlyFile(path)));
    }
}
