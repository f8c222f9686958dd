// Stand-in for the Apple application host (UIApplication + scene delegate): starts an app through its own
// MauiProgram and CreateWindow, fires the window lifecycle, shows pages and runs the console commands.
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;

namespace MauiHost;

public sealed class HostSession : IDisposable
{
    /// <summary>MAUI's Application.Current and the Essentials defaults are process-wide: one session at a time.</summary>
    static readonly SemaphoreSlim OneAtATime = new(1, 1);

    static readonly MethodInfo SendLoaded = typeof(VisualElement).GetMethod("SendLoaded", BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes)!;
    static readonly MethodInfo FlushPendingActions = typeof(Page).GetMethod("FlushPendingActions", BindingFlags.Instance | BindingFlags.NonPublic)!;
    static readonly FieldInfo HasAppeared = typeof(Page).GetField("_hasAppeared", BindingFlags.Instance | BindingFlags.NonPublic)!;

    readonly UiLoop _loop = new();
    readonly StringBuilder _output = new();
    readonly TextWriter? _echo;
    readonly Queue<string> _answers = new(), _files = new();
    readonly Screen _screen = new();
    readonly Dictionary<Page, int> _parkedOps = [];
    readonly HashSet<Element> _scrollViews = [];
    PendingDialog? _dialog;
    MauiApp _app = null!;
    Window _window = null!;
    Page? _shown, _root, _held;
    readonly Stopwatch _dismissal = new();
    int _parked, _navigationOps;
    bool _disposed;

    public string DataDir { get; }
    /// <summary>The app's services (what its MauiProgram registered).</summary>
    public IServiceProvider Services => _app.Services;
    /// <summary>Everything printed so far.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    HostSession(string dataDir, TextWriter? echo)
    {
        DataDir = Path.GetFullPath(dataDir);
        _echo = echo;
        _loop.Error = ex => Print("[error] " + ex);
        _screen.ShowingWebView = view => HostWebViewHandler.Attach(view, this);
    }

    /// <summary>
    /// Starts APP with its data under DATADIR and returns once its first page has settled. ENVIRONMENT
    /// variables are set once this session holds the process (sessions run one at a time).
    /// </summary>
    public static HostSession Start(string app, string? dataDir = null, TextWriter? echo = null, IReadOnlyDictionary<string, string?>? environment = null)
    {
        if (!HostApps.All.TryGetValue(app, out var create))
            throw new ArgumentException($"Unknown app '{app}' (known: {string.Join(", ", HostApps.All.Keys)}).");
        OneAtATime.Wait();
        foreach (var (name, value) in environment ?? new Dictionary<string, string?>())
            Environment.SetEnvironmentVariable(name, value);
        var session = new HostSession(dataDir ?? Path.Combine(".appdata", app.ToLowerInvariant()), echo);
        try
        {
            session.Boot(create);
            return session;
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    void Boot(Func<MauiApp> create)
    {
        _loop.Invoke(() =>
        {
            PlatformServices.Install(this, _loop, DataDir);
            _app = create();
            var application = (IApplication)_app.Services.GetRequiredService<IApplication>();
            IPlatformApplication.Current = new HostPlatformApplication(_app.Services, application);
            var context = new MauiContext(new HostServices(_app.Services, AlertProxy.Create(this)));
            _window = (Window)application.CreateWindow(new ActivationState(context));
            var handler = new HostWindowHandler();
            handler.SetMauiContext(context);
            _window.Handler = handler;
            SubscribeAlerts();
            _window.ModalPushing += (_, _) => _navigationOps = _loop.Operations;
            _window.ModalPopping += (_, _) => HoldAppearing();
            if (_window.Page is Shell shell) shell.Navigating += (_, _) => _navigationOps = _loop.Operations;
            ((IWindow)_window).Created();
            ((IWindow)_window).Activated();
            return 0;
        });
        Settle();
        Print(_loop.Invoke(Render));
    }

    /// <summary>The window's alerts reach the console; a new root page drops the platform's subscription, so it is made again.</summary>
    void SubscribeAlerts()
    {
        var alerts = typeof(Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(_window)!;
        alerts.GetType().GetMethod("Subscribe")!.Invoke(alerts, null);
    }

    /// <summary>Runs one command line and returns what it printed (messages, then the page).</summary>
    public string Send(string line)
    {
        int start;
        lock (_output) start = _output.Length;
        line = line.Trim();
        var space = line.IndexOf(' ');
        var (command, argument) = space < 0 ? (line.ToLowerInvariant(), "") : (line[..space].ToLowerInvariant(), line[(space + 1)..].Trim());
        switch (command)
        {
            case "quit":
                Dispose();
                break;
            case "wait":
                // Waits MS milliseconds, or less when a dialog is (or gets) open.
                var until = Stopwatch.StartNew();
                while (until.ElapsedMilliseconds < (int.TryParse(argument, out var ms) ? ms : 1000) && _dialog == null)
                    Thread.Sleep(10);
                break;
            case "file":
                lock (_files) _files.Enqueue(argument);
                break;
            default:
                Unpark();
                var message = _loop.Invoke(() => Run(command, argument));
                if (message != null) Print("! " + message);
                break;
        }
        if (!_disposed)
        {
            Settle();
            Print(_loop.Invoke(Render));
        }
        lock (_output) return _output.ToString(start, _output.Length - start);
    }

    string? Run(string command, string argument)
    {
        var space = argument.IndexOf(' ');
        var (reference, value) = space < 0 ? (argument, "") : (argument[..space], argument[(space + 1)..]);
        Screen.Control? Target() => _screen.Find(reference);
        switch (command)
        {
            case "show":
                return null;
            case "tap":
                return _screen.Find(argument) is { } tapped ? Screen.Tap(tapped) : $"no control '{argument}'";
            case "toggle":
                return Target() is { } toggled ? Screen.Toggle(toggled) : $"no control '{reference}'";
            case "type":
                if (Target()?.Target is not InputView input) return $"'{reference}' is not a text field";
                if (!input.IsEnabled) return "field is disabled";
                // As a user does: into the field, type, and out of it again. An editor takes
                // several lines, written \n on the one input line (a paste).
                ((IView)input).IsFocused = true;
                input.Text = input is Editor ? value.Replace("\\n", "\n") : value;
                ((IView)input).IsFocused = false;
                return null;
            case "pick":
                if (Target()?.Target is not Picker picker) return $"'{reference}' is not a picker";
                if (!picker.IsEnabled) return "picker is disabled";
                var index = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => string.Equals(i, value.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "\0");
                if (index < 0) return $"no item '{value}' (items: {string.Join(" | ", picker.Items)})";
                picker.SelectedIndex = index;
                return null;
            case "date":
                switch (Target()?.Target)
                {
                    case VisualElement { IsEnabled: false }:
                        return "picker is disabled";
                    case DatePicker dp when DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var date):
                        dp.Date = date;
                        return null;
                    case TimePicker tp when TimeSpan.TryParse(value.Trim(), out var time):
                        tp.Time = time;
                        return null;
                    default:
                        return "use: date #N yyyy-MM-dd (or HH:mm for a time picker)";
                }
            case "go":
                if (_window.Page is not Shell shell) return "the app has no shell";
                var item = MenuItems(shell).FirstOrDefault(i => string.Equals(i.Title, argument, StringComparison.OrdinalIgnoreCase) || string.Equals(i.Route, argument, StringComparison.OrdinalIgnoreCase));
                Watch(shell.GoToAsync(item != null ? "//" + item.Route : argument));
                // No handler of the app waits for a page the host navigated to: the handlers running
                // now are not parked with it.
                _navigationOps = 0;
                return null;
            case "back":
                var navigation = _window.Navigation;
                if (navigation.ModalStack.Count > 0) Watch(navigation.PopModalAsync());
                else if (_shown?.Navigation.NavigationStack.Count > 1) Watch(_shown.Navigation.PopAsync());
                else return "nothing to go back to";
                return null;
            case "answer":
                if (_dialog is null)
                {
                    _answers.Enqueue(argument);
                    return null;
                }
                // The answer may run the app on to its next dialog, so this one is closed first.
                var dialog = _dialog;
                _dialog = null;
                if (dialog.Answer(argument)) return null;
                _dialog = dialog;
                return $"'{argument}' is none of the dialog's buttons";
            default:
                return "commands: show, tap #N|TEXT, type #N TEXT, pick #N ITEM, toggle #N, date #N yyyy-MM-dd, go ROUTE, back, answer TEXT, file PATH, wait MS, quit";
        }
    }

    void Watch(Task task) => task.ContinueWith(t => Print("! " + t.Exception!.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);

    /// <summary>Pumps until the UI thread is idle and no handler is running, except those awaiting an open page or dialog.</summary>
    void Settle(int timeoutMs = 30000)
    {
        var clock = Stopwatch.StartNew();
        long quietSince = 0;
        while (clock.ElapsedMilliseconds < timeoutMs)
        {
            Thread.Sleep(5);
            Unpark();
            if (!_loop.Idle || _loop.Invoke(SyncShownPage) || (_loop.Operations > _parked && _dialog is null))
                quietSince = clock.ElapsedMilliseconds;
            else if (clock.ElapsedMilliseconds - quietSince >= 40)
                return;
        }
        Print($"! still busy after {timeoutMs} ms");
    }

    /// <summary>No layout here: a page's ScrollToAsync is done as soon as it is asked for, as an unanimated UIScrollView scroll is.</summary>
    void FinishScrolls(Page page)
    {
        void Hook(Element? e)
        {
            if (e is ScrollView view && _scrollViews.Add(view))
                view.ScrollToRequested += (_, _) => view.SendScrollFinished();
        }
        if (!_scrollViews.Add(page)) return;
        page.DescendantAdded += (_, e) => Hook(e.Element);
        foreach (var e in ((IVisualTreeElement)page).GetVisualTreeDescendants()) Hook(e as Element);
    }

    /// <summary>Handlers that ended since a page opened are no longer waiting for it.</summary>
    void Unpark()
    {
        var running = _loop.Operations;
        if (running < _parked && _shown != null)
            _parkedOps[_shown] = _parked = running;
    }

    /// <summary>Sends Disappearing/Appearing when the page on top changed.</summary>
    bool SyncShownPage()
    {
        var page = CurrentPage();
        if (_window.Page != _root)
        {
            _root = _window.Page;
            SubscribeAlerts();
        }
        if (page == _shown) return false;
        _shown?.SendDisappearing();
        // As on the platform, the page beneath a dismissed modal appears once the dismissal has
        // finished (here: the handlers that waited for the modal have taken its result, 2 s at most).
        if (_dismissal.IsRunning && _dismissal.ElapsedMilliseconds < 2000 && page != null
            && _parkedOps.TryGetValue(page, out var beneath) && _loop.Operations > beneath && _dialog is null)
            return true;
        _dismissal.Reset();
        if (_held != null) HasAppeared.SetValue(_held, false);
        _held = null;
        _shown = page;
        if (page != null)
        {
            if (!_parkedOps.TryGetValue(page, out _parked)) _parkedOps[page] = _parked = _navigationOps;
            _navigationOps = 0;
            // Dialogs asked for before a page was shown wait in the page until the platform takes it.
            foreach (var p in new[] { _window.Page, _window.Navigation.ModalStack.LastOrDefault(), page })
                if (p != null && !p.IsPlatformEnabled)
                {
                    p.IsPlatformEnabled = true;
                    FlushPendingActions.Invoke(p, [p, EventArgs.Empty]);
                }
            // Shown in the window: loaded, as the platform view reports.
            foreach (var p in new[] { _window.Page, page })
                if (p != null && !p.IsLoaded) SendLoaded.Invoke(p, null);
            FinishScrolls(page);
            page.SendAppearing();
        }
        return true;
    }

    /// <summary>
    /// MAUI's pop without a platform raises the Appearing of the page beneath at once; on the platform it
    /// comes once the dismissal has finished. It is held here (marked as appeared) until SyncShownPage shows it.
    /// </summary>
    void HoldAppearing()
    {
        _dismissal.Restart();
        var stack = _window.Navigation.ModalStack;
        var beneath = stack.Count > 1 ? Leaf(stack[^2])
            : _window.Page is Shell { CurrentItem.CurrentItem: { } section } // the shell's page, under its modals
                ? section.Stack.LastOrDefault() ?? ((IShellContentController)section.CurrentItem).GetOrCreateContent()
                : Leaf(_window.Page);
        if (beneath == null || (bool)HasAppeared.GetValue(beneath)!) return;
        HasAppeared.SetValue(beneath, true);
        _held = beneath;
    }

    Page? CurrentPage() => Leaf(_window.Navigation.ModalStack.LastOrDefault() ?? _window.Page);

    static Page? Leaf(Page? page) => page switch
    {
        Shell s => Leaf(s.CurrentPage ?? (s.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent()),
        NavigationPage n => Leaf(n.CurrentPage),
        FlyoutPage f => Leaf(f.Detail),
        TabbedPage t => Leaf(t.CurrentPage),
        _ => page,
    };

    /// <summary>The shell's pages: its items, or the contents of an item that Shell made from a bare ShellContent.</summary>
    static IEnumerable<BaseShellItem> MenuItems(Shell shell) => shell.Items.SelectMany(i =>
        i.Route.StartsWith("IMPL_") && i.Items.Count == 1 && i.Items[0].Items.Count == 1 ? [i.Items[0].Items[0]] : new BaseShellItem[] { i });

    string Render()
    {

        SyncShownPage();
        var menu = _window.Page is Shell shell
            ? string.Join(" | ", MenuItems(shell).Where(i => i.FlyoutItemIsVisible).Select(i => $"{i.Title} (go {i.Route})"))
            : null;
        var text = _shown is null ? "(no page)\n" : _screen.Render(_shown, menu, _window.Navigation.ModalStack.Count > 0);
        return _dialog is null ? text : text + _dialog.Text + "\n  (dialog open: answer TEXT)\n";
    }

    internal void Ask(PendingDialog dialog)
    {
        Print(dialog.Text);
        while (_answers.Count > 0)
        {
            var answer = _answers.Dequeue();
            Print("  → " + answer);
            if (dialog.Answer(answer)) return;
        }
        _dialog = dialog;
    }

    /// <summary>A script a page runs in a WebView: printed, answered with the next queued answer (JSON-quoted as a browser returns it) or null.</summary>
    internal string AnswerScript(string script)
    {
        var answer = _answers.Count > 0 ? _answers.Dequeue() : null;
        Print($"[js] {(script.Length > 200 ? script[..200] + "…" : script)} → {answer ?? "null"}");
        return answer is null ? "null" : "\"" + answer.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    internal string? TakeFile() { lock (_files) return _files.Count > 0 ? _files.Dequeue() : null; }

    internal void Print(string text)
    {
        text = text.EndsWith('\n') ? text : text + "\n";
        lock (_output)
        {
            _output.Append(text);
            _echo?.Write(text);
            _echo?.Flush();
        }
    }

    /// <summary>Quit: the window gets Stopped and Destroying, then the UI thread ends.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (_window != null)
            {
                _loop.Invoke(() => { ((IWindow)_window).Deactivated(); ((IWindow)_window).Stopped(); ((IWindow)_window).Destroying(); return 0; });
                Settle(5000);
                // The moment a closing app has for the work it starts on Stopped (a push, a backup).
                Thread.Sleep(1000);
            }
            _app?.Dispose();
        }
        finally
        {
            _loop.Stop();
            if (HostDispatcherProvider.Instance.Loop == _loop) HostDispatcherProvider.Instance.Loop = null;
            OneAtATime.Release();
        }
    }
}
