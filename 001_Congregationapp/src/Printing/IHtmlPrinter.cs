/*
 * Prints or previews an HTML string under a job name; CanPrint and CanPreview report which
 * operation can be used.
 */
namespace Congregation.App.Printing;

/// <summary>
/// HTML-kimenet nyomtatása / előnézete.
/// </summary>
public interface IHtmlPrinter
{
    bool CanPrint { get; }
    bool CanPreview { get; }
    Task PrintAsync(string html, string jobName, bool landscape = false);
    Task PreviewAsync(string html, string jobName, bool landscape = false);
}
