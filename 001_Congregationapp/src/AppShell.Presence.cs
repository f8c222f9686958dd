/*
 * Shows other connected people's presence on the current shell page and warns when someone else is
 * editing it. RefreshPresenceUi is the entry point. It snapshots the presence list and picks out
 * who is on the current page and who is editing there. It then builds or removes an overlay by
 * re-parenting that page's content into a grid with two bars and a tappable badge. Shared state
 * ties the steps together: _overlays (page to overlay), _warnedEditors (reset on page change),
 * _warnedForPage and the _alertShowing gate, which keeps edit alerts from stacking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Congregation.Core.Sync;
using Microsoft.Maui.Controls;

namespace Congregation.App;

public partial class AppShell : Shell
{
    /// <summary>
    /// Pattern matching on types, so subclasses of any listed control also count as input.
    /// </summary>
    private static bool IsInput(Microsoft.Maui.Controls.VisualElement v)
        => v is Microsoft.Maui.Controls.Entry or Microsoft.Maui.Controls.Editor or Microsoft.Maui.Controls.SearchBar
            or Microsoft.Maui.Controls.Picker or Microsoft.Maui.Controls.DatePicker or Microsoft.Maui.Controls.TimePicker
            or Microsoft.Maui.Controls.Stepper or Microsoft.Maui.Controls.Slider or Microsoft.Maui.Controls.Switch
            or Microsoft.Maui.Controls.CheckBox;

    // Depth-first walk over the visual children; only VisualElements are yielded
    // and descended into.
    private static IEnumerable<Microsoft.Maui.Controls.VisualElement> Descendants(Microsoft.Maui.Controls.Element root)
    {
        // Elements without a visual tree yield nothing, and a non-VisualElement child is skipped
        // together with its whole subtree.
        if (root is not Microsoft.Maui.IVisualTreeElement vte) yield break;
        foreach (Microsoft.Maui.IVisualTreeElement child in vte.GetVisualChildren())
        {
            if (child is not Microsoft.Maui.Controls.VisualElement ve) continue;
            yield return ve;
            foreach (Microsoft.Maui.Controls.VisualElement d in Descendants(ve)) yield return d;
        }
    }

    private void RefreshPresenceUi()
    {
        // A null presence service counts as nobody present; the snapshot is kept in _others so the
        // badge's list shows the same set.
        IReadOnlyList<PresentPerson> others = _presence?.Others ?? Array.Empty<PresentPerson>();
        _others = others;
        string current = CurrentPageLabel();

        // Warnings are tracked per page: if A was warned on page X, leaving to Y clears the set,
        // so returning to X warns about A again.
        if (current != _warnedForPage)
        {
            _warnedForPage = current;
            _warnedEditors.Clear();
        }

        // People with a blank page never count as being here.
        List<PresentPerson> here = [.. others.Where(o => !string.IsNullOrWhiteSpace(o.Page) && o.Page == current)];
        List<PresentPerson> editingHere = [.. here.Where(o => o.Editing)];
        UpdateOverlay(others, here, editingHere);

        // If an alert is already open, nothing is marked, so these editors are still unwarned and
        // trigger an alert on a later refresh.
        List<PresentPerson> unwarned = [.. editingHere.Where(o => !_warnedEditors.Contains(o.DeviceId))];
        if (unwarned.Count > 0 && !_alertShowing)
        {
            // Marked before the alert shows, so refreshes while it is open do not warn about them
            // again.
            foreach (PresentPerson p in unwarned) _warnedEditors.Add(p.DeviceId);
            ShowEditConflictAlert(PresenceCopy.Names(unwarned));
        }
    }

    // The read-only bar, the conflict banner and the floating badge are
    // injected into the page's own visual tree.
    private void UpdateOverlay(IReadOnlyList<PresentPerson> others, List<PresentPerson> here, List<PresentPerson> editingHere)
    {
        // Overlays on any other page are undone first, so only the current page can keep one; a
        // non-ContentPage ends with none.
        var current = CurrentPage as Microsoft.Maui.Controls.ContentPage;
        foreach (var page in _overlays.Keys.ToList())
            if (page != current) RemoveOverlay(page);
        if (current is null) return;

        // The conflict check counts everyone online, not just people on this page, so the overlay
        // stays whenever anyone else is present or the page is read-only.
        bool conflict = others.Count > 0;
        if (!_currentReadOnly && others.Count == 0) { RemoveOverlay(current); return; }

        var ov = EnsureOverlay(current);
        ov.ReadOnlyBar.IsVisible = _currentReadOnly;
        ov.ConflictBar.IsVisible = conflict;
        if (conflict)
        {
            var other = PresenceCopy.IsEditingHere(others, CurrentPageLabel());
            var same = PresenceCopy.IsSamePageConflict(others, CurrentPageLabel());
            ov.ConflictLabel.Text = PresenceCopy.Banner(others, CurrentPageLabel());
            // The first color applies when IsEditingHere holds, the second for a same-page
            // conflict and the third otherwise; the text is white except with the second color.
            ov.ConflictBar.BackgroundColor = other ? Microsoft.Maui.Graphics.Color.FromArgb("#D32F2F")
                : same ? Microsoft.Maui.Graphics.Color.FromArgb("#FFC400") : Microsoft.Maui.Graphics.Color.FromArgb("#2E8B57");
            ov.ConflictLabel.TextColor = other || !same ? Microsoft.Maui.Graphics.Colors.White : Microsoft.Maui.Graphics.Color.FromArgb("#5A3D00");
        }

        // On a modal page the badge moves to the top-right.
        bool modal = Navigation.ModalStack.Contains(current);
        // The badge shares the content row, so these options pin it to a corner over the page
        // content.
        ov.Badge.VerticalOptions = modal ? Microsoft.Maui.Controls.LayoutOptions.Start : Microsoft.Maui.Controls.LayoutOptions.End;
        ov.Badge.Margin = modal ? new Microsoft.Maui.Thickness(0, 14, 14, 0) : new Microsoft.Maui.Thickness(0, 0, 14, 14);
        ov.Badge.IsVisible = others.Count > 0;
        ov.BadgeLabel.Text = others.Count == 0 ? string.Empty : "🟢 " + PresenceCopy.Names(others);
    }

    /// <summary>
    /// Builds at most one overlay per page; later calls return the stored one.
    /// </summary>
    private Overlay EnsureOverlay(Microsoft.Maui.Controls.ContentPage page)
    {
        if (_overlays.TryGetValue(page, out var existing)) return existing;

        var readOnlyBar = MakeBar("🔒 Csak megtekintés — nincs szerkesztési jogod ehhez az oldalhoz.",
            Microsoft.Maui.Graphics.Color.FromArgb("#37474F"), Microsoft.Maui.Graphics.Colors.White, out _);
        readOnlyBar.IsVisible = false;

        var conflictBar = MakeBar(string.Empty, Microsoft.Maui.Graphics.Color.FromArgb("#FFC400"), Microsoft.Maui.Graphics.Color.FromArgb("#5A3D00"), out var conflictLabel);
        conflictBar.IsVisible = false;

        var bars = new VerticalStackLayout { VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Start, Spacing = 0 };
        bars.Children.Add(readOnlyBar);
        bars.Children.Add(conflictBar);

        // The badge font scales with FontScale.Scale, so a scale of 1 gives 14.
        var badgeLabel = new Microsoft.Maui.Controls.Label { FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold, FontSize = Math.Round(11 + 3 * FontScale.Scale), TextColor = Microsoft.Maui.Graphics.Colors.White, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center, HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center };
        var badge = new Microsoft.Maui.Controls.Border {
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#2E8B57"),
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new Microsoft.Maui.CornerRadius(16) },
            Padding = new Microsoft.Maui.Thickness(12, 6),
            Margin = new Microsoft.Maui.Thickness(0, 0, 14, 14),
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.End,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End,
            IsVisible = false,
            Content = badgeLabel
        };
        var tap = new Microsoft.Maui.Controls.TapGestureRecognizer();
        tap.Tapped += (_, _) => ShowPresenceList();
        badge.GestureRecognizers.Add(tap);

        // The page's content is detached before it is placed in the wrapper's star row; it is kept
        // so RemoveOverlay can put it back.
        var original = page.Content;
        page.Content = null;
        var wrapper = new Microsoft.Maui.Controls.Grid
        {
            RowDefinitions =
            {
                new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto },
                new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Star }
            }
        };
        if (original is not null)
        {
            Microsoft.Maui.Controls.Grid.SetRow(original, 1);
            wrapper.Children.Add(original);
        }
        // The bars take the auto row, pushing the original content down rather than covering it.
        Microsoft.Maui.Controls.Grid.SetRow(bars, 0);
        wrapper.Children.Add(bars);
        Microsoft.Maui.Controls.Grid.SetRow(badge, 1);
        wrapper.Children.Add(badge);
        page.Content = wrapper;

        var overlay = new Overlay { Wrapper = wrapper, Original = original, ReadOnlyBar = readOnlyBar, ConflictBar = conflictBar, ConflictLabel = conflictLabel, Badge = badge, BadgeLabel = badgeLabel };
        // Registering the page here is what lets later refreshes reuse the overlay and
        // RemoveOverlay undo it.
        _overlays[page] = overlay;
        return overlay;
    }

    private static Microsoft.Maui.Controls.Grid MakeBar(string text, Microsoft.Maui.Graphics.Color background, Microsoft.Maui.Graphics.Color foreground, out Microsoft.Maui.Controls.Label label)
    {
        // Sizes scale with FontScale.Scale: at 1 the font is 14 and the bar 46 high; at 1.5 they
        // are 21 and 54.
        label = new Microsoft.Maui.Controls.Label { Text = text, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold, FontSize = Math.Round(14 * FontScale.Scale), TextColor = foreground, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center, LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation };
        var box = new Microsoft.Maui.Controls.Grid { BackgroundColor = background, HeightRequest = Math.Round(30 + 16 * FontScale.Scale), Padding = new Microsoft.Maui.Thickness(14, 0) };
        box.Children.Add(label);
        return box;
    }

    private void RemoveOverlay(Microsoft.Maui.Controls.ContentPage page)
    {
        if (!_overlays.TryGetValue(page, out var ov)) return;
        // Clearing the grid frees the original content before it is set back on the page; a page
        // that had no content is left with none.
        ov.Wrapper.Children.Clear();
        page.Content = ov.Original;
        _overlays.Remove(page);
    }

    private async void ShowPresenceList()
    {
        // Uses the snapshot from the last refresh, not live presence data.
        if (_others.Count == 0) return;
        await DisplayAlert("Most online", string.Join("\n", _others.Select(PresenceCopy.Describe)), "OK");
    }

    private static string Describe(PresentPerson p)
    {
        // Editors get a pencil prefix; the page is appended only when it is not blank.
        string who = p.Editing ? "✏️ " + p.Name : p.Name;
        return string.IsNullOrWhiteSpace(p.Page) ? who : who + " — " + p.Page;
    }

    private static string Names(IEnumerable<PresentPerson> people) => string.Join(", ", people.Select(p => p.Name));

    private async void ShowEditConflictAlert(string names)
    {
        // The flag stays set while the alert is awaited, so RefreshPresenceUi does not open a
        // second one; finally clears it even if the alert throws.
        _alertShowing = true;
        try
        {
            await DisplayAlert(
                "Egyidejű szerkesztés",
                $"⚠️ {names} épp szerkeszti ezt az oldalt.\n\nEgyeztessetek, hogy ne írjátok felül egymás módosításait!",
                "Értem");
        }
        finally
        {
            _alertShowing = false;
        }
    }
}
