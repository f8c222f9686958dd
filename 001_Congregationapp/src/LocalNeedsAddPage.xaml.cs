/*
 * Shows a modal form for choosing a week and a title, and hands the choice back to the caller as
 * an awaitable result. ShowAsync pushes the page and returns a task that OK, Cancel or leaving the
 * page completes, once, with a result or null.
 */
namespace Congregation.App;

public partial class LocalNeedsAddPage : ContentPage
{
    private readonly List<(DateOnly WeekStart, string Label)> _weeks;
    private readonly TaskCompletionSource<LocalNeedsAddResult?> _tcs = new();
    /// <summary>
    /// Set by the first Complete call, so later calls such as OnDisappearing after OK keep the
    /// first result.
    /// </summary>
    private bool _completed;

    public LocalNeedsAddPage(IReadOnlyList<(DateOnly WeekStart, string Label)> weeks, string prefillTitle)
    {
        InitializeComponent();
        _weeks = weeks.ToList();
        WeekPicker.ItemsSource = _weeks.Select(w => w.Label).ToList();
        // With an empty list the index stays -1, which OnOkClicked rejects.
        if (_weeks.Count > 0) WeekPicker.SelectedIndex = 0;
        TitleEntry.Text = prefillTitle ?? "";
    }

    public Task<LocalNeedsAddResult?> ShowAsync(INavigation navigation)
    {
        // The push is not awaited, so the returned task finishes only when the user leaves the
        // form.
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The page is already leaving, so it is not popped again; leaving without OK gives null.
        Complete(null, pop: false);
    }

    private void OnOkClicked(object? sender, EventArgs e)
    {
        if (WeekPicker.SelectedIndex < 0 || WeekPicker.SelectedIndex >= _weeks.Count)
        {
            ShowError("Válassz egy hetet.");
            return;
        }
        var title = (TitleEntry.Text ?? "").Trim();
        if (title.Length == 0)
        {
            ShowError("Adj meg egy címet.");
            return;
        }
        Complete(new LocalNeedsAddResult(_weeks[WeekPicker.SelectedIndex].WeekStart, title), pop: true);
    }

    private void OnCancelClicked(object? sender, EventArgs e) => Complete(null, pop: true);

    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

    private void Complete(LocalNeedsAddResult? result, bool pop)
    {
        if (!_completed)
        {
            _completed = true;
            _tcs.TrySetResult(result);
        }
        // Popping happens even when a result was already set.
        if (pop) Navigation.PopModalAsync();
    }
}

/// <summary>The week and title chosen in <see cref="LocalNeedsAddPage"/>.</summary>
public sealed record LocalNeedsAddResult(DateOnly WeekStart, string Title);
