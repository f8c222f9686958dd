/*
 * Shows a modal dialog with a title, an optional message, an optional text entry and OK/Cancel
 * buttons, and returns the user's answer through a task. ShowAsync pushes the page and returns
 * that task. OK resolves it with the entry text, Cancel or leaving the page resolves it with null,
 * and only the first outcome counts.
 */
namespace Congregation.App;

public partial class DialogModalPage : ContentPage
{
    private readonly bool _hasInput;
    private readonly TaskCompletionSource<string?> _tcs = new();
    /// <summary>
    /// Stops a second completion, e.g. OnCancel pops the page, which then raises OnDisappearing.
    /// </summary>
    private bool _completed;

    public DialogModalPage(string title, string message,
        string? inputPlaceholder = null, string? initialInput = null,
        string okText = "Rendben", bool showCancel = true)
    {
        InitializeComponent();
        TitleLabel.Text = title;
        MessageLabel.Text = message;
        MessageLabel.IsVisible = !string.IsNullOrEmpty(message);
        OkButton.Text = okText;

        // Passing either argument shows the entry.
        if (inputPlaceholder != null || initialInput != null)
        {
            _hasInput = true;
            InputEntry.IsVisible = true;
            InputEntry.Placeholder = inputPlaceholder ?? string.Empty;
            InputEntry.Text = initialInput ?? string.Empty;
        }
        if (!showCancel)
        {
            CancelButton.IsVisible = false;
            Grid.SetColumn(OkButton, 0);
            Grid.SetColumnSpan(OkButton, 2);
        }
    }

    public Task<string?> ShowAsync(INavigation navigation)
    {
        // The push isn't awaited; the returned task completes only when the dialog closes.
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // No pop here, since the page is already leaving; closing it any other way yields null,
        // like Cancel.
        Complete(null, pop: false);
    }

    private void OnOk(object? sender, EventArgs e)
        => Complete(_hasInput ? InputEntry.Text ?? string.Empty : string.Empty, pop: true);

    private void OnCancel(object? sender, EventArgs e) => Complete(null, pop: true);

    private void Complete(string? result, bool pop)
    {
        if (_completed) return;
        _completed = true;
        if (pop)
            Navigation.PopModalAsync();
        _tcs.TrySetResult(result);
    }
}
