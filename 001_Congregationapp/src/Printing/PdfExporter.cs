namespace Congregation.App.Printing;

/// <summary>
/// HTML file → PDF file. Only the Apple target has a renderer (WebKit); elsewhere no PDF is made and
/// the call returns false, so callers go on with the HTML itself.
/// </summary>
public static class PdfExporter
{
    public static Task<bool> HtmlToPdfAsync(string htmlPath, string pdfPath)
    {
#if IOS || MACCATALYST
        return MainThread.InvokeOnMainThreadAsync(() => RenderAsync(htmlPath, pdfPath));
#else
        return Task.FromResult(false);
#endif
    }

#if IOS || MACCATALYST
    private static async Task<bool> RenderAsync(string htmlPath, string pdfPath)
    {
        try
        {
            var loaded = new TaskCompletionSource<bool>();
            var waiter = new LoadWaiter(loaded);
            var webView = new WebKit.WKWebView(new CoreGraphics.CGRect(0, 0, 794, 1123), new WebKit.WKWebViewConfiguration())
            {
                NavigationDelegate = waiter
            };
            var url = Foundation.NSUrl.FromFilename(htmlPath);
            webView.LoadFileUrl(url, url.RemoveLastPathComponent());
            if (!await loaded.Task)
                return false;
            var data = await webView.CreatePdfAsync(new WebKit.WKPdfConfiguration());
            GC.KeepAlive(waiter);
            return data.Save(Foundation.NSUrl.FromFilename(pdfPath), true, out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Completes when the page has loaded (true) or failed (false).</summary>
    private sealed class LoadWaiter(TaskCompletionSource<bool> done) : WebKit.WKNavigationDelegate
    {
        public override void DidFinishNavigation(WebKit.WKWebView webView, WebKit.WKNavigation navigation) => done.TrySetResult(true);

        public override void DidFailNavigation(WebKit.WKWebView webView, WebKit.WKNavigation navigation, Foundation.NSError error) =>
            done.TrySetResult(false);
    }
#endif
}
