// Stand-in for the screen: prints a page's controls as numbered text lines and finds a control again by number or text.
using System.Collections;
using System.Reflection;
using System.Text;

namespace MauiHost;

sealed class Screen
{
    public sealed record Control(object Target, string Text, object? Item = null);

    public readonly List<Control> Controls = [];
    readonly StringBuilder _sb = new();
    /// <summary>Called for each WebView shown (the session gives it its handler).</summary>
    public Action<WebView>? ShowingWebView;
    /// <summary>Inside a collection row, whose labels already stand on the row's own line.</summary>
    bool _inRow;

    public string Render(Page page, string? menu, bool modal)
    {
        Controls.Clear();
        _sb.Clear();
        if (menu != null) _sb.AppendLine("menu: " + menu);
        _sb.AppendLine($"== {page.Title}{(modal ? " (modal)" : "")} ==");
        foreach (var item in page.ToolbarItems)
            _sb.AppendLine($"#{Add(item, item.Text)} [{item.Text}] (toolbar)");
        Walk(page, 0);
        return _sb.ToString();
    }

    int Add(object target, string? text, object? item = null)
    {
        Controls.Add(new Control(target, text ?? "", item));
        return Controls.Count;
    }

    void Line(int depth, string text) => _sb.Append(' ', depth * 2).AppendLine(text);

    void Walk(Element? element, int depth)
    {
        if (element is null || element is VisualElement { IsVisible: false }) return;
        var tap = element is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ? " [tap]" : "";
        var off = element is VisualElement { IsEnabled: false } ? " (disabled)" : "";
        switch (element)
        {
            case Label l:
                var text = l.Text ?? l.FormattedText?.ToString() ?? "";
                if (tap.Length > 0 || (text.Length > 0 && !_inRow)) Line(depth, $"#{Add(l, text)} {text}{tap}");
                break;
            case Button b:
                Line(depth, $"#{Add(b, b.Text)} [{b.Text}]{off}");
                break;
            case InputView i:
                var hint = i is Entry { Placeholder: { Length: > 0 } p } ? $" ({p})" : i is Editor { Placeholder: { Length: > 0 } q } ? $" ({q})" : "";
                Line(depth, $"#{Add(i, i.Text)} {i.GetType().Name}: \"{i.Text}\"{hint}{off}");
                break;
            case Picker pk:
                var items = pk.Items.Select((s, n) => n == pk.SelectedIndex ? $"*{s}*" : s);
                Line(depth, $"#{Add(pk, pk.Title)} Picker{(string.IsNullOrEmpty(pk.Title) ? "" : " " + pk.Title)}: {string.Join(" | ", items)}{off}");
                break;
            case Switch s:
                Line(depth, $"#{Add(s, "")} Switch: {(s.IsToggled ? "on" : "off")}{off}");
                break;
            case CheckBox c:
                Line(depth, $"#{Add(c, "")} [{(c.IsChecked ? "x" : " ")}]{off}");
                break;
            case RadioButton r:
                Line(depth, $"#{Add(r, r.Content?.ToString())} ({(r.IsChecked ? "o" : " ")}) {r.Content}{off}");
                break;
            case DatePicker d:
                Line(depth, $"#{Add(d, "")} Date: {d.Date:yyyy-MM-dd}{off}");
                break;
            case TimePicker t:
                Line(depth, $"#{Add(t, "")} Time: {t.Time:hh\\:mm}{off}");
                break;
            case WebView wv:
                ShowingWebView?.Invoke(wv);
                Line(depth, $"#{Add(wv, "")} {HostWebViewHandler.Describe(wv)}");
                break;
            case ItemsView iv:
                Rows(iv, iv.ItemsSource, iv.ItemTemplate, depth);
                break;
            case ListView lv:
                Rows(lv, lv.ItemsSource, lv.ItemTemplate, depth);
                break;
            case ContentPage cp: Walk(cp.Content, depth); break;
            case ScrollView sv: Walk(sv.Content, depth); break;
            case ContentView cv: Walk(cv.Content, depth); break;
            case Border bo:
                if (tap.Length > 0) Line(depth, $"#{Add(bo, RowText(bo))} {RowText(bo)}{tap}");
                Walk(bo.Content, depth + (tap.Length > 0 ? 1 : 0));
                break;
            case Layout layout:
                if (tap.Length > 0) Line(depth, $"#{Add(layout, RowText(layout))} {RowText(layout)}{tap}");
                foreach (var child in layout.Children.OfType<Element>()) Walk(child, depth + (tap.Length > 0 ? 1 : 0));
                break;
            case BoxView or Image or ActivityIndicator or ProgressBar:
                break;
            default:
                Line(depth, $"({element.GetType().Name})");
                break;
        }
    }

    void Rows(View owner, IEnumerable? source, DataTemplate? template, int depth)
    {
        var items = source?.Cast<object>().ToList() ?? [];
        Line(depth, $"{owner.GetType().Name}: {items.Count} rows");
        foreach (var item in items)
        {
            var content = Realize(owner, template, item);
            var selected = owner switch
            {
                SelectableItemsView s => Equals(s.SelectedItem, item) || (s.SelectedItems?.Contains(item) ?? false),
                ListView l => Equals(l.SelectedItem, item),
                _ => false,
            };
            var text = content is null ? item.ToString() : RowText(content);
            Line(depth + 1, $"#{Add(owner, text, item)} row{(selected ? " (selected)" : "")}: {text}");
            var outer = _inRow;
            _inRow = true;
            Walk(content, depth + 2);
            _inRow = outer;
        }
    }

    static Element? Realize(View owner, DataTemplate? template, object item)
    {
        if (template is DataTemplateSelector selector) template = selector.SelectTemplate(item, owner);
        var content = template?.CreateContent();
        if (content is TextCell cell) content = new Label { Text = $"{cell.Text} {cell.Detail}".Trim() };
        if (content is ViewCell viewCell) content = viewCell.View;
        if (content is not View view) return null;
        view.BindingContext = item;
        view.Parent = owner;
        return view;
    }

    /// <summary>The texts of a row's labels and buttons, for matching a tap by text.</summary>
    static string RowText(Element element) => string.Join(" ", Texts(element).Where(t => !string.IsNullOrWhiteSpace(t)));

    static IEnumerable<string?> Texts(Element element) => element switch
    {
        VisualElement { IsVisible: false } => [],
        Label l => [l.Text ?? l.FormattedText?.ToString()],
        Button b => [b.Text],
        _ => ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(Texts),
    };

    /// <summary>#N, or the first control whose text is TEXT (tappable ones first), or else contains it.</summary>
    public Control? Find(string reference)
    {
        reference = reference.Trim();
        if (reference.StartsWith('#') && int.TryParse(reference[1..], out var n))
            return n >= 1 && n <= Controls.Count ? Controls[n - 1] : null;
        static bool Tappable(Control c) => c.Target is Button or ToolbarItem || c.Item != null
            || c.Target is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
        bool Is(Control c) => string.Equals(c.Text, reference, StringComparison.OrdinalIgnoreCase);
        bool Has(Control c) => c.Text.Contains(reference, StringComparison.OrdinalIgnoreCase);
        return Controls.FirstOrDefault(c => Tappable(c) && Is(c)) ?? Controls.FirstOrDefault(c => Tappable(c) && Has(c))
            ?? Controls.FirstOrDefault(Is) ?? Controls.FirstOrDefault(Has);
    }

    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>Does what a click on the control does; returns a message when it cannot.</summary>
    public static string? Tap(Control control)
    {
        switch (control.Target)
        {
            case Button b:
                if (!b.IsEnabled) return "button is disabled";
                b.SendClicked();
                return null;
            case ToolbarItem t:
                ((IMenuItemController)t).Activate();
                return null;
            case SelectableItemsView s when control.Item != null:
                if (s.SelectionMode == SelectionMode.None) return "rows are not selectable";
                if (s.SelectionMode == SelectionMode.Multiple)
                {
                    var list = s.SelectedItems.ToList();
                    if (!list.Remove(control.Item)) list.Add(control.Item);
                    s.SelectedItems = list;
                }
                else s.SelectedItem = control.Item;
                return null;
            case ListView l when control.Item != null:
                // Only SelectedItem is set here, so ItemSelected handlers run, but ItemTapped
                // never fires. A tap on a real MAUI ListView raises ItemTapped as well.
                l.SelectedItem = control.Item;
                return null;
            case CheckBox or Switch or RadioButton:
                return Toggle(control);
            case View v when v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() is { Count: > 0 } taps:
                foreach (var tap in taps) SendTapped.Invoke(tap, [v, null]);
                return null;
            // As on UIKit, a touch the view does not take goes to the nearest enclosing view with a tap recognizer.
            case View v when v.Parent is View p:
                return Tap(control with { Target = p });
            default:
                // A tap on a label reaches the nearest enclosing view that has a tap recognizer (a pill, a card).
                for (var e = (control.Target as Element)?.Parent; e != null; e = e.Parent)
                    if (e is View parent && parent.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                        return Tap(new Control(parent, control.Text, null));
                return "nothing to tap there";
        }
    }

    public static string? Toggle(Control control)
    {
        switch (control.Target)
        {
            case Switch s when s.IsEnabled: s.IsToggled = !s.IsToggled; return null;
            case CheckBox c when c.IsEnabled: c.IsChecked = !c.IsChecked; return null;
            case RadioButton r when r.IsEnabled: r.IsChecked = true; return null;
            default: return "not a switch or check box (or disabled)";
        }
    }
}
