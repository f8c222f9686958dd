/*
 * Implements IHtmlPrinter for iOS and Mac Catalyst. Files are shown either in a Quick Look preview
 * or in the document picker, always on the topmost view controller. PdfJob reacts to WKWebView
 * navigation: a finished load starts PDF export, and a failed load detaches and removes the web
 * view, then completes the job's TaskCompletionSource with false. Native objects that must outlive
 * the call that created them are held in _alive, so their managed wrappers stay reachable while
 * UIKit still shows them.
 */
using Congregation.FieldService.Printing;
using Foundation;
using UIKit;
using WebKit;
using CoreGraphics;
using PdfKit;
using UniformTypeIdentifiers;
using QuickLook;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ObjCRuntime;
using System.IO.Compression;
using global::Microsoft.Maui.ApplicationModel;

namespace Congregation.FieldService
{
public sealed partial class MacHtmlPrinter : IHtmlPrinter
{
    /// <summary>
    /// Strong managed references to native objects that are still on screen.
    /// </summary>
    private readonly List<NSObject> _alive = new();

    /// <summary>
    /// Both capabilities are reported unconditionally on this platform.
    /// </summary>
    public bool CanPrint => true;
    public bool CanPreview => true;

    private void Retain(NSObject o) => _alive.Add(o);

    /// <summary>
    /// Removing an object that was never retained does nothing, because List.Remove just returns
    /// false.
    /// </summary>
    private void Release(params NSObject[] objs)
    {
        foreach (var o in objs) _alive.Remove(o);
    }

    private void PresentPreview(string path)
    {
        // Walks from the root controller up through each presented controller, because UIKit can
        // present only from the topmost one.
        var vc = UIApplication.SharedApplication.KeyWindow?.RootViewController
            ?? throw new InvalidOperationException("Error!");

        while (vc.PresentedViewController is { } top) vc = top;

        var url = new NSUrl(path, isDirectory: false);

        var previewController = new QLPreviewController();
        var source = new PreviewSource(url, "Preview");
        // The delegate keeps references to the printer, the controller and the data source until
        // the preview is dismissed.
        var del = new PreviewDelegate(this, previewController, source);

        previewController.DataSource = source;
        previewController.Delegate = del;

        vc.PresentViewController(previewController, animated: true, completionHandler: null);
    }

    private void PresentSaveDialog(string path)
    {
        var vc = UIApplication.SharedApplication.KeyWindow?.RootViewController
            ?? throw new InvalidOperationException("No presenting view controller found.");

        while (vc.PresentedViewController is { } top) vc = top;

        var srcUrl = NSUrl.FromFilename(path);

        // A copy is exported and the source file stays in place; the picker stays in _alive after
        // it is presented.
        var picker = new UIDocumentPickerViewController(new[] { srcUrl }, asCopy: true);

        Retain(picker);
        vc.PresentViewController(picker, animated: true, completionHandler: null);
    }

    // ---- PDF rendering via WKWebView ----
    internal sealed partial class PdfJob : WKNavigationDelegate
    {
        private readonly MacHtmlPrinter _owner;
        private readonly string _fileName;
        private readonly bool _landscape;
        private readonly Action<string> _onReady;
        private readonly TaskCompletionSource<bool> _tcs;

        public PdfJob(MacHtmlPrinter owner, string fileName, bool landscape, Action<string> onReady, TaskCompletionSource<bool> tcs)
        {
            _owner = owner;
            _fileName = fileName;
            _landscape = landscape;
            _onReady = onReady;
            _tcs = tcs;
        }

        /// <summary>
        /// Runs once the HTML has loaded; the export is started without awaiting because this
        /// callback returns void.
        /// </summary>
        public override void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
        {
            _ = ExportPdfAsync(webView);
        }

        public override void DidFailNavigation(WKWebView webView, WKNavigation navigation, NSError error)
        {
            Complete(webView, false);
        }

        public override void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
        {
            Complete(webView, false);
        }

        /// <summary>
        /// TrySetResult ignores any later completion, so a second callback for the same job cannot
        /// throw.
        /// </summary>
        private void Complete(WKWebView webView, bool ok)
        {
            _owner.DisposeWithRetry(webView);
            _tcs.TrySetResult(ok);
        }
    }

    /// <summary>
    /// Clears the navigation delegate first so no more callbacks reach a finished job; any error
    /// during teardown is swallowed.
    /// </summary>
    private void DisposeWithRetry(UIView view)
    {
        try
        {
            if (view is WKWebView webView)
                webView.NavigationDelegate = null;

            view.RemoveFromSuperview();
        }
        catch { }
    }

    // ---- Preview (QLPreviewController) ----
    internal sealed partial class PreviewSource : QLPreviewControllerDataSource
    {
        private readonly PreviewItem _item;

        public PreviewSource(NSUrl url, string title)
        {
            _item = new PreviewItem(url, title);
        }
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

        /// <summary>
        /// Quick Look takes the file location and the title for its header from these overrides.
        /// </summary>
        public override NSUrl PreviewItemUrl => _url;
        public override string PreviewItemTitle => _title;
    }

    internal sealed class PreviewDelegate : QLPreviewControllerDelegate
    {
        private MacHtmlPrinter _owner;
        private QLPreviewController _controller;
        private PreviewSource _source;

        public PreviewDelegate(MacHtmlPrinter owner, QLPreviewController controller, PreviewSource source)
        {
            _owner = owner;
            _controller = controller;
            _source = source;
        }

        /// <summary>
        /// KeepAlive keeps the source and this delegate reachable up to this point, and then the
        /// delegate is dropped from the owner's _alive list.
        /// </summary>
        public override void DidDismiss(QLPreviewController controller2)
        {
            System.GC.KeepAlive(_source);

            System.GC.KeepAlive(this);
            _owner._alive.Remove(this);
        }
    }
}
}
