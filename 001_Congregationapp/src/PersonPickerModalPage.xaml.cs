/*
 * Shows a modal, searchable list of people and hands the user's choice back through a task.
 * ShowAsync pushes the page and returns the task of a completion source. Selecting, clearing,
 * cancelling or the page disappearing all go through Complete, which settles that task only once.
 * A null result means the page closed without a choice.
 */
using System.Collections.ObjectModel;

namespace Congregation.App;

/// <summary>Modál személy-választó: kereshető lista (név), tetején a címmel.
/// Eredményt a ShowAsync Task ad vissza.</summary>
public partial class PersonPickerModalPage : ContentPage
{
    private readonly List<PersonPickItem> _all;
    private readonly ObservableCollection<PersonPickItem> _shown = new();
    private readonly TaskCompletionSource<PersonPickResult?> _tcs = new();
    /// <summary>
    /// Set by the first Complete call so that later calls do nothing.
    /// </summary>
    private bool _completed;

    public PersonPickerModalPage(IReadOnlyList<(Guid Id, string Display)> people, string title)
    {
        InitializeComponent();
        TitleLabel.Text = title;
        _all = people.Select(p => new PersonPickItem { Id = p.Id, Display = p.Display }).ToList();
        foreach (var p in _all) _shown.Add(p);
        PeopleList.ItemsSource = _shown;
    }

    /// <summary>Megnyitja a modált; visszatér a kiválasztás eredményével, vagy null ha bezárták.</summary>
    public Task<PersonPickResult?> ShowAsync(INavigation navigation)
    {
        // The push is not awaited; callers await the returned task instead.
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Popping is skipped because the page is already leaving.
        Complete(null, pop: false);
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        var q = (e.NewTextValue ?? "").Trim();
        // Rebuilds the visible list from the full list, so an empty query shows everyone again.
        _shown.Clear();
        foreach (var p in _all)
            if (q.Length == 0 || p.Display.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                _shown.Add(p);
    }

    private void OnPersonSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is PersonPickItem item)
            Complete(new PersonPickResult(item.Id), pop: true);
    }

    /// <summary>
    /// A result whose Id is null is distinct from the null result of Cancel.
    /// </summary>
    private void OnClear(object sender, EventArgs e) => Complete(new PersonPickResult(null), pop: true);
    private void OnCancel(object sender, EventArgs e) => Complete(null, pop: true);

    private void Complete(PersonPickResult? result, bool pop)
    {
        if (_completed) return;
        // The flag is set before popping, so the OnDisappearing call caused by the pop returns
        // early.
        _completed = true;
        if (pop) Navigation.PopModalAsync();
        _tcs.TrySetResult(result);
    }
}
