using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace Congregation.App;

public partial class OptionPickerModalPage : ContentPage
{
    private readonly List<string> _options;
    private readonly TaskCompletionSource<int?> _tcs = new();
    private bool _completed;

    public OptionPickerModalPage(string title, IReadOnlyList<string> options, int selectedIndex = -1)
    {
        InitializeComponent();
        TitleLabel.Text = title;
        // Copied so the index lookup uses the same list the view shows.
        _options = options.ToList();
        OptionsList.ItemsSource = _options;
        if (selectedIndex >= 0 && selectedIndex < _options.Count)
        {
            // Detach the handler while preselecting, or setting SelectedItem would fire OnPicked
            // and close the dialog at once with the current choice.
            OptionsList.SelectionChanged -= OnPicked;
            OptionsList.SelectedItem = _options[selectedIndex];
            OptionsList.SelectionChanged += OnPicked;
        }
    }

    /// <summary>
    /// Pushes the picker and resolves to the chosen index, or null when cancelled
    /// (Mégse / hardware back).
    /// </summary>
    public Task<int?> ShowAsync(INavigation navigation)
    {
        // The push is not awaited; the returned task resolves only when Complete runs.
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // pop is false because the page is already leaving; resolves null unless a pick or cancel
        // already completed it.
        Complete(null, pop: false);
    }

    private void OnPicked(object? sender, SelectionChangedEventArgs e)
    {
        // IndexOf returns the first match, so with duplicate option texts the lowest matching
        // index is returned.
        if (e.CurrentSelection.FirstOrDefault() is string selected)
            Complete(_options.IndexOf(selected), pop: true);
    }

    private void OnCancel(object? sender, EventArgs e) => Complete(null, pop: true);

    private void Complete(int? result, bool pop)
    {
        // Both OnDisappearing (fires for either dismissal path) and the button
        // handlers converge here; only the first call may pop/resolve.
        if (_completed) return;
        _completed = true;

        if (pop)
            _ = Navigation.PopModalAsync();

        _tcs.TrySetResult(result);
    }
}
