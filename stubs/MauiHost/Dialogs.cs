// Stand-in for the UIKit window and its alert controllers: a WindowHandler with no platform view whose
// MauiContext answers MAUI's internal alert subscription, so DisplayAlert/ActionSheet/Prompt reach the console.
using System.Reflection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace MauiHost;

/// <summary>
/// Routes MAUI's alert, action-sheet and prompt requests to a console session. HostServices hands
/// out an AlertProxy for the internal subscription type. Invoke reads the call's second argument
/// and queues a PendingDialog. Its Answer callback sets the result when the typed text matches a
/// button, ignoring case and surrounding spaces, and returns false otherwise, leaving the dialog
/// open.
/// </summary>
sealed class HostWindowHandler : WindowHandler
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>The window's services: the alert subscription here, everything else from the app.</summary>
sealed class HostServices(IServiceProvider app, object alerts) : IServiceProvider
{
    public static readonly Type AlertSubscription =
        typeof(Microsoft.Maui.Controls.Window).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription")!;
    public object? GetService(Type serviceType) => serviceType == AlertSubscription ? alerts : app.GetService(serviceType);
}

/// <summary>What UIKit's MauiUIApplicationDelegate is to the app: IPlatformApplication.Current.</summary>
sealed class HostPlatformApplication(IServiceProvider services, IApplication application) : IPlatformApplication
{
    public IServiceProvider Services => services;
    public IApplication Application => application;
}

/// <summary>A dialog waiting for its answer.</summary>
sealed record PendingDialog(string Text, Func<string, bool> Answer);

public class AlertProxy : DispatchProxy
{
    internal HostSession Session = null!;

    internal static object Create(HostSession session)
    {
        var proxy = DispatchProxy.Create(HostServices.AlertSubscription, typeof(AlertProxy));
        ((AlertProxy)proxy).Session = session;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (args?[1])
        {
            case AlertArguments a:
                var buttons = a.Accept is null ? [a.Cancel] : new[] { a.Accept, a.Cancel };
                Session.Ask(new PendingDialog($"[alert] {a.Title}\n  {a.Message}\n  buttons: {string.Join(" | ", buttons)}", answer =>
                {
                    if (Is(answer, a.Accept)) a.SetResult(true);
                    else if (Is(answer, a.Cancel)) a.SetResult(false);
                    else return false;
                    return true;
                }));
                break;
            case ActionSheetArguments s:
                var choices = s.Buttons.Where(b => b != null).ToList();
                if (s.Destruction != null) choices.Insert(0, s.Destruction);
                Session.Ask(new PendingDialog($"[action sheet] {s.Title}\n  choices: {string.Join(" | ", choices)}{(s.Cancel is null ? "" : " | " + s.Cancel)}", answer =>
                {
                    var pick = choices.FirstOrDefault(c => Is(answer, c));
                    if (pick is null && !Is(answer, s.Cancel)) return false;
                    s.SetResult(pick ?? s.Cancel);
                    return true;
                }));
                break;
            case PromptArguments p:
                Session.Ask(new PendingDialog($"[prompt] {p.Title}\n  {p.Message}\n  (answer TEXT, or: answer {p.Cancel})", answer =>
                {
                    p.SetResult(Is(answer, p.Cancel) ? null! : answer);
                    return true;
                }));
                break;
        }
        return null;
    }

    static bool Is(string answer, string? button) => button != null && string.Equals(answer.Trim(), button, StringComparison.OrdinalIgnoreCase);
}
