/*
 * Shows a full-screen modal list of text choices and returns the chosen text through a task. The
 * constructor builds a title label, one tappable bordered row for each option, an optional red
 * extra row and a cancel button. Each of these paths ends in CloseAsync, which completes the
 * shared TaskCompletionSource and then pops the modal. ShowAsync pushes the page inside a
 * NavigationPage and awaits Result, so the caller gets a row's text, or null on cancel.
 */
using Microsoft.Maui.Controls.Shapes;

namespace Congregation.App.Controls;

/// <summary>
/// Képernyőt kitöltő, modal lista-választó a felugró menük helyére.
/// Az érték kiválasztásakor magától bezárul.
/// </summary>
public sealed class ListPickerPage : ContentPage
{
    /// <summary>
    /// TrySetResult is used on this source, so only the first tap counts. Any later tap during the
    /// closing animation is ignored instead of throwing.
    /// </summary>
    private readonly TaskCompletionSource<string?> _tcs = new();

    public Task<string?> Result => _tcs.Task;

    /// <summary>
    /// When destructive is non-null, it is added after all regular options in red and, when tapped,
    /// returns its own text like any other row.
    /// </summary>
    public ListPickerPage(string title, IReadOnlyList<string> options, string? destructive = null)
    {
        Title = title;
        bool dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        BackgroundColor = dark ? Color.FromArgb("#1C1C28") : Colors.White;

        var stack = new VerticalStackLayout { Spacing = 2, Padding = new Thickness(14, 12) };
        stack.Add(new Label
        {
            Text = title,
            FontAttributes = FontAttributes.Bold,
            FontSize = FontScale.Get(16),
            TextColor = dark ? Colors.White : Color.FromArgb("#222"),
            Margin = new Thickness(0, 0, 0, 8)
        });
        foreach (var o in options)
            stack.Add(Row(o, dark ? Color.FromArgb("#EDEDED") : Color.FromArgb("#222")));

        if (destructive != null)
            stack.Add(Row(destructive, Color.FromArgb("#C62828")));

        var cancel = new Button
        {
            Text = "Mégse",
            FontSize = FontScale.Get(15),
            HeightRequest = 44,
            Margin = new Thickness(0, 10, 0, 0),
            BackgroundColor = dark ? Color.FromArgb("#3A3A46") : Color.FromArgb("#E0E0E0"),
            TextColor = dark ? Colors.White : Color.FromArgb("#333")
        };
        cancel.Clicked += async (_, _) => await CloseAsync(null);
        stack.Add(cancel);

        Content = new ScrollView { Content = stack };
    }

    private View Row(string text, Color color)
    {
        var row = new Label
        {
            Text = text,
            FontSize = FontScale.Get(15),
            TextColor = color,
            VerticalOptions = LayoutOptions.Center
        };
        var border = new Border
        {
            Content = row,
            Padding = new Thickness(12, 12),
            StrokeThickness = 1,
            Stroke = Application.Current?.RequestedTheme == AppTheme.Dark
                ? Color.FromArgb("#2A2A3A") : Color.FromArgb("#E4E7EE"),
            StrokeShape = new RoundRectangle { CornerRadius = 8 }
        };
        var tap = new TapGestureRecognizer();
        // The result is the row's text itself, so two identical option strings give the same
        // answer and cannot be told apart by the caller.
        tap.Tapped += async (_, _) => await CloseAsync(text);
        border.GestureRecognizers.Add(tap);
        return border;
    }

    private async Task CloseAsync(string? result)
    {
        // The result is set before the pop, so the awaiting caller still gets its value even when
        // popping throws.
        _tcs.TrySetResult(result);
        // The exception is swallowed because the result is already delivered; a failed pop only
        // means the page was no longer on the modal stack.
        try { await Navigation.PopModalAsync(); } catch { /* már nem modális */ }
    }

    /// <summary>Megjeleníti a választó oldalt, és visszaadja a kiválasztott sort (null = mégsem).</summary>
    public static async Task<string?> ShowAsync(
        INavigation navigation, string title, IReadOnlyList<string> options, string? destructive = null)
    {
        var page = new ListPickerPage(title, options, destructive);
        await navigation.PushModalAsync(new NavigationPage(page));
        // This await finishes only once a row or the cancel button has completed the task.
        return await page.Result;
    }
}
