namespace Congregation.FieldService.Printing;

/// <summary>No-op implementation of <see cref="IHtmlPrinter"/>.</summary>
public sealed class NoHtmlPrinter : IHtmlPrinter
{
    /// <summary>Always reports printing is unavailable.</summary>
    public bool CanPrint => false;

    /// <summary>Always reports preview is unavailable.</summary>
    public bool CanPreview => false;

    public Task<bool> PrintAsync(string html, string jobName, bool landscape = false) => Task.FromResult(false);

    public Task<bool> PreviewAsync(string html, string jobName, bool landscape = false) => Task.FromResult(false);
}
