// Stand-in for WKWebView: no page is rendered. The HTML source's size is shown, Navigated fires when a
// source is set, and each EvaluateJavaScriptAsync call is printed and answered with the next queued
// `answer TEXT` (what the user drew or moved on the map), or null when none is queued.
using Microsoft.Maui.Handlers;

namespace MauiHost;

sealed class HostWebViewHandler : WebViewHandler
{
    readonly HostSession _session;

    static readonly CommandMapper<IWebView, IWebViewHandler> Commands = new(CommandMapper)
    {
        [nameof(IWebView.EvaluateJavaScriptAsync)] = (handler, _, request) =>
        {
            if (handler is HostWebViewHandler host && request is EvaluateJavaScriptAsyncRequest script)
                script.SetResult(host._session.AnswerScript(script.Script));
        },
    };

    HostWebViewHandler(HostSession session) : base(Mapper, Commands) => _session = session;

    protected override object CreatePlatformView() => new();

    /// <summary>Gives the WebView this handler once, and fires Navigated for its source now and whenever it changes.</summary>
    public static void Attach(WebView view, HostSession session)
    {
        if (view.Handler != null) return;
        view.Handler = new HostWebViewHandler(session);
        view.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(WebView.Source)) Loaded(view); };
        Loaded(view);
    }

    static void Loaded(WebView view)
    {
        if (view.Source != null)
            ((IWebViewController)view).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, view.Source, (view.Source as UrlWebViewSource)?.Url ?? "about:blank", WebNavigationResult.Success));
    }

    public static string Describe(WebView view) => view.Source switch
    {
        HtmlWebViewSource html => $"WebView: HTML, {html.Html?.Length ?? 0} characters",
        UrlWebViewSource url => $"WebView: {url.Url}",
        _ => "WebView: (empty)",
    };
}
