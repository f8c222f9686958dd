namespace Congregation.App;

/// <summary>
/// HTML → PDF. Off the Apple target there is no renderer (DESIGN.md): it makes no PDF and returns
/// false, and the caller goes on through <see cref="Printing.IHtmlPrinter"/> or opens the HTML.
/// </summary>
public static class PdfExporter
{
    public static Task<bool> HtmlToPdfAsync(string htmlPath, string pdfPath) => Task.FromResult(false);
}
