namespace Congregation.App.Printing;

/// <summary>
/// Used on platforms that have no HTML printing support. Does nothing;
/// <see cref="CanPrint"/>/<see cref="CanPreview"/> both report false so
/// callers just show a "not available on this platform" message instead of
/// failing silently.
/// </summary>
public sealed class NoHtmlPrinter : IHtmlPrinter
{
    public bool CanPrint => false;
    public bool CanPreview => false;

    /// <summary>
    /// Both calls complete at once without doing anything, so callers must check CanPrint or
    /// CanPreview to tell the user nothing happened.
    /// </summary>
    public Task PrintAsync(string html, string jobName, bool landscape = false) => Task.CompletedTask;
    public Task PreviewAsync(string html, string jobName, bool landscape = false) => Task.CompletedTask;
}
