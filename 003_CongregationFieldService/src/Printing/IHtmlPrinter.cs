namespace Congregation.FieldService.Printing;

/// <summary>
/// Prints or previews an HTML document as a named job, optionally in landscape.
/// </summary>
public interface IHtmlPrinter
{
    bool CanPrint { get; }

    bool CanPreview { get; }

    /// <summary>
    /// Returns whether the job was printed; landscape defaults to portrait when omitted.
    /// </summary>
    Task<bool> PrintAsync(string html, string jobName, bool landscape = false);

    Task<bool> PreviewAsync(string html, string jobName, bool landscape = false);
}
