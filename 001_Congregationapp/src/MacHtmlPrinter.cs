/*
 * Renders an HTML string into an A4 PDF in the cache directory, then either hands it to a document
 * picker for export or shows it in a QuickLook preview. RenderAsync loads the HTML into an
 * off-screen WKWebView whose navigation delegate is a PdfJob; when loading finishes, the job draws
 * the pages into PDF data, saves the file, runs the chosen presenter and completes the task. The
 * _alive list holds strong references to the native-backed objects until their callbacks release
 * them. Printing and previewing differ only in the callback passed to RenderAsync.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Congregation.App.Printing;
using CoreGraphics;
using Foundation;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using QuickLook;
using UIKit;
using WebKit;

namespace Congregation.App;

public sealed class MacHtmlPrinter : IHtmlPrinter
{
    public bool CanPrint => true;
    public bool CanPreview => true;

    /// <summary>Exports the HTML to a PDF, offers it for saving, and keeps it cached.</summary>
    public async Task PrintAsync(string html, string jobName, bool landscape = false)
    {
        // The task's success flag is not inspected here.
        await RenderAsync(html, jobName, landscape, PresentSaveDialog);
    }

    /// <summary>Exports the HTML to a PDF and shows it in QuickLook.</summary>
    public async Task PreviewAsync(string html, string jobName, bool landscape = false)
    {
        await RenderAsync(html, jobName, landscape, PresentPreview);
    }

    // Objects that must stay alive while a render/preview is in flight.
    private readonly List<NSObject> _alive = new();

    /// <summary>
    /// Returns a task that only completes once a PdfJob callback calls Complete; a page that never
    /// finishes or fails navigation leaves it pending. The landscape frame swaps width and height.
    /// </summary>
    private Task<bool> RenderAsync(string html, string fileName, bool landscape, System.Action<string> onReady)
    {
        var tcs = new TaskCompletionSource<bool>();
        var size = landscape ? new CGRect(0, 0, 1123, 794) : new CGRect(0, 0, 794, 1123);
        var webView = new WKWebView(size, new WKWebViewConfiguration());
        var job = new PdfJob(this, SafeFile(fileName), landscape, onReady, tcs);

        // Both the job and the web view are kept in _alive so they stay referenced until Complete
        // releases them; the delegate alone would not hold the web view.
        _alive.Add(job);
        _alive.Add(webView);
        webView.NavigationDelegate = job;
        webView.LoadHtmlString(new NSString(html), baseUrl: null);
        return tcs.Task;
    }

    /// <summary>Drives one HTML→PDF render: waits for layout, then renders off-screen.</summary>
    internal sealed class PdfJob : WKNavigationDelegate
    {
        private readonly MacHtmlPrinter _owner;
        private readonly string _fileName;
        private readonly bool _landscape;
        private readonly System.Action<string> _onReady;
        private readonly TaskCompletionSource<bool> _tcs;

        public PdfJob(MacHtmlPrinter owner, string fileName, bool landscape,
            System.Action<string> onReady, TaskCompletionSource<bool> tcs)
        {
            _owner = owner;
            _fileName = fileName;
            _landscape = landscape;
            _onReady = onReady;
            _tcs = tcs;
        }

        /// <summary>
        /// Fires a single non-repeating 0.2-second timer, so rendering starts after that delay
        /// rather than at the instant navigation reports completion.
        /// </summary>
        public override void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
        {
            // Give the browser a beat to lay out / load fonts before rendering.
            NSTimer.CreateScheduledTimer(0.2, false, _ => RenderPdf(webView));
        }

        private void RenderPdf(WKWebView webView)
        {
            try
            {
                var renderer = new UIPrintPageRenderer();
                // The web view's own print formatter supplies the content, starting at page 0.
                renderer.AddPrintFormatter(webView.ViewPrintFormatter, 0);

                // 40pt margins; A4 at 72 DPI.
                var paper = _landscape ? new CGRect(0, 0, 841.8, 595.2) : new CGRect(0, 0, 595.2, 841.8);
                // Portrait example: 595.2 minus 80 gives a width of 515.2 and 841.8 minus 80 gives
                // a height of 761.8, inset 40 points on each side.
                var printable = new CGRect(40, 40, paper.Width - 80, paper.Height - 80);
                // Both rects are read-only on UIPrintPageRenderer, so they are set through
                // key-value coding, and this must happen before NumberOfPages is read, because the
                // page count depends on the printable area.
                renderer.SetValueForKey(NSValue.FromCGRect(paper), new NSString("paperRect"));
                renderer.SetValueForKey(NSValue.FromCGRect(printable), new NSString("printableRect"));

                var data = new NSMutableData();
                UIGraphics.BeginPDFContext(data, paper, null);
                var pages = renderer.NumberOfPages;
                // The renderer must be prepared for the whole page range before any DrawPage call.
                renderer.PrepareForDrawingPages(new NSRange(0, pages));
                for (nint i = 0; i < pages; i++)
                {
                    // Each page opens a new PDF page sized by the context's paper rect before it
                    // is drawn.
                    UIGraphics.BeginPDFPage();
                    renderer.DrawPage(i, paper);
                }
                UIGraphics.EndPDFContext();

                // The file name comes from SafeFile, so it is a plain name inside the cache
                // directory; an existing file of that name is overwritten.
                var path = Path.Combine(FileSystem.Current.CacheDirectory, _fileName);
                data.Save(NSUrl.FromFilename(path), true, out _);
                // The presenter runs before the task completes; if it throws, the catch reports
                // failure instead.
                _onReady(path);
                Complete(webView, true);
            }
            catch
            {
                Complete(webView, false);
            }
        }

        public override void DidFailNavigation(WKWebView webView, WKNavigation navigation, NSError error)
            => Complete(webView, false);

        public override void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
            => Complete(webView, false);

        /// <summary>
        /// May run more than once for the same job; TrySetResult ignores later results and Release
        /// ignores objects no longer in the list.
        /// </summary>
        private void Complete(WKWebView webView, bool ok)
        {
            _tcs.TrySetResult(ok);
            _owner.Release(this, webView);
        }
    }

    private void Retain(NSObject o) => _alive.Add(o);

    /// <summary>
    /// Null entries are skipped, and removing an object that is not present has no effect.
    /// </summary>
    private void Release(params NSObject?[] objs)
    {
        foreach (var o in objs)
            if (o != null) _alive.Remove(o);
    }

    /// <summary>
    /// Each character that is not a letter, digit, hyphen or underscore becomes a hyphen, then
    /// hyphens are trimmed from both ends. Example: "Weekly report 3/4" becomes
    /// "Weekly-report-3-4.pdf", while a name made only of spaces trims to empty and becomes
    /// "riport.pdf".
    /// </summary>
    private static string SafeFile(string name)
    {
        var chars = new System.Text.StringBuilder();
        foreach (var c in name)
            chars.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-');
        var trimmed = chars.ToString().Trim('-');
        return (trimmed.Length == 0 ? "riport" : trimmed) + ".pdf";
    }

    private void PresentPreview(string path)
    {
        var vc = Platform.GetCurrentUIViewController();
        // With no view controller to present from, nothing is shown, though the PDF has already
        // been saved.
        if (vc == null) return;

        var source = new PreviewSource(NSUrl.FromFilename(path), Path.GetFileNameWithoutExtension(path));
        var controller = new QLPreviewController { DataSource = source };
        var previewDelegate = new PreviewDelegate(this, controller, source);
        controller.Delegate = previewDelegate;

        // The data source, controller and delegate stay in _alive until PreviewDelegate.DidDismiss
        // releases them.
        Retain(source);
        Retain(controller);
        Retain(previewDelegate);
        vc.PresentViewController(controller, true, null);
    }

    private void PresentSaveDialog(string path)
    {
        var vc = Platform.GetCurrentUIViewController();
        if (vc == null) return;

        // "Export" hands the PDF to Files/iCloud/USB storage — the user picks where to put it.
        var picker = new UIDocumentPickerViewController(new[] { NSUrl.FromFilename(path) }, asCopy: true);
        // The popover is only set up when one exists; it is anchored to a zero-size point at the
        // centre of the presenting view, with no arrow.
        if (picker.PopoverPresentationController is { } popover)
        {
            var view = vc.View;
            if (view != null)
            {
                popover.SourceView = view;
                popover.SourceRect = new CGRect(view.Bounds.Width / 2, view.Bounds.Height / 2, 0, 0);
                popover.PermittedArrowDirections = 0;
            }
        }

        vc.PresentViewController(picker, true, null);
    }

    /// <summary>
    /// Serves exactly one item, the rendered PDF, whatever index is requested.
    /// </summary>
    internal sealed class PreviewSource : QLPreviewControllerDataSource
    {
        private readonly PreviewItem _item;

        public PreviewSource(NSUrl url, string title) => _item = new PreviewItem(url, title);

        public override nint PreviewItemCount(QLPreviewController controller) => 1;

        public override IQLPreviewItem GetPreviewItem(QLPreviewController controller, nint index) => _item;
    }

    internal sealed class PreviewItem : QLPreviewItem
    {
        private readonly NSUrl _url;
        private readonly string _title;

        public PreviewItem(NSUrl url, string title)
        {
            _url = url;
            _title = title;
        }

        public override NSUrl PreviewItemUrl => _url;

        public override string PreviewItemTitle => _title;
    }

    internal sealed class PreviewDelegate : QLPreviewControllerDelegate
    {
        private readonly MacHtmlPrinter _owner;
        private readonly QLPreviewController _controller;
        private readonly PreviewSource _source;

        public PreviewDelegate(MacHtmlPrinter owner, QLPreviewController controller, PreviewSource source)
        {
            _owner = owner;
            _controller = controller;
            _source = source;
        }

        /// <summary>
        /// Releases this delegate together with the controller and data source that PresentPreview
        /// retained.
        /// </summary>
        public override void DidDismiss(QLPreviewController controller2)
        {
            _owner.Release(this, _controller, _source);
        }
    }
}
