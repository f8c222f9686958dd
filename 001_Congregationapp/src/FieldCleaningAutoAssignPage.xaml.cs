/*
 * Collects a week count, a groups-per-week count and a keep-existing flag on a modal page, then
 * returns them to the caller through a task. ShowAsync pushes the page and hands out the pending
 * task. OK validates the input and completes the task with a result. Cancel, or the page
 * disappearing, completes it with null.
 */
namespace Congregation.App;

/// <summary>Az automatikus beosztás beállítása (felugró modal-lapon).</summary>
public partial class CleaningAutoAssignPage : ContentPage
{
    private readonly int _groupCount;
    /// <summary>
    /// Completed at most once, by Complete.
    /// </summary>
    private readonly TaskCompletionSource<CleaningAutoAssignResult?> _tcs = new();
    private bool _completed;

    public CleaningAutoAssignPage(int groupCount, int defaultWeeks = 12, int defaultPerWeek = 2)
    {
        InitializeComponent();
        // Clamped so the range text never reads 1–0 and the per-week cap in OK stays at least 1.
        _groupCount = Math.Max(1, groupCount);
        WeeksEntry.Text = defaultWeeks.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        // Default is capped by the group count: with 1 group and default 2, the box shows 1.
        PerWeekEntry.Text = Math.Min(defaultPerWeek, _groupCount).ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        PerWeekLabel.Text = $"Csoport hetente (1–{_groupCount}):";
    }

    /// <summary>Modal oldalként megnyitja és válaszra vár; mégse esetén null-t ad vissza.</summary>
    public Task<CleaningAutoAssignResult?> ShowAsync(INavigation navigation)
    {
        // The push is not awaited; callers await the returned task instead.
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Vissza/lezárás esetére: mégse-nek tekintjük.
        Complete(null, false);
    }

    private void OnOkClicked(object? sender, EventArgs e)
    {
        if (!int.TryParse((WeeksEntry.Text ?? "").Trim(), out var weeks) || weeks <= 0)
        {
            ShowError("Adj meg egy pozitív hét-számot.");
            return;
        }
        if (!int.TryParse((PerWeekEntry.Text ?? "").Trim(), out var perWeek) || perWeek <= 0)
        {
            ShowError($"Adj meg egy pozitív csoport-számot (1–{_groupCount}).");
            return;
        }
        // Too-large values are capped rather than rejected: 5 with 3 groups becomes 3.
        perWeek = Math.Min(perWeek, _groupCount);
        Complete(new CleaningAutoAssignResult(weeks, perWeek, KeepExistingCheck.IsChecked), pop: true);
    }

    private void OnCancelClicked(object? sender, EventArgs e) => Complete(null, pop: true);

    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

    /// <summary>
    /// Only the first call sets the result. When OnDisappearing runs after OK or Cancel has popped
    /// the page, it passes pop false, so the page is not popped a second time.
    /// </summary>
    private void Complete(CleaningAutoAssignResult? result, bool pop)
    {
        if (!_completed)
        {
            _completed = true;
            _tcs.TrySetResult(result);
        }
        if (pop)
            Navigation.PopModalAsync();
    }
}
