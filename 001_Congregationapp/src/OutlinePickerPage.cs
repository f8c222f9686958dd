/*
 * Shows talk outlines in a multi-select list, preselecting those whose numbers are in the given
 * set, and reports the outcome through a TaskCompletionSource. ShowAsync pushes the page modally
 * and returns the task. OK completes it with the selected numbers, while Mégse or any other way of
 * leaving completes it with null.
 */
using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>
/// Modal multi-select of talk outlines for a speaker's repertoire; the task ends with the chosen
/// numbers, or null when left without "OK".
/// </summary>
public sealed class OutlinePickerPage : ContentPage
{
    /// <summary>
    /// The source is completed only once; later TrySetResult calls are ignored, so the first
    /// outcome wins.
    /// </summary>
    private readonly TaskCompletionSource<IEnumerable<int>?> _tcs = new();
    private readonly CollectionView _list;

    public OutlinePickerPage(IReadOnlyList<PublicTalkOutline> outlines, HashSet<int> selected)
    {
        Title = "Előadások kiválasztása";
        _list = new CollectionView
        {
            SelectionMode = SelectionMode.Multiple,
            ItemsSource = outlines,
            ItemTemplate = new DataTemplate(() =>
            {
                var label = new Label { Padding = new Thickness(8, 4) };
                label.SetBinding(Label.TextProperty, new MultiBinding
                {
                    Bindings = { new Binding(nameof(PublicTalkOutline.Number)), new Binding(nameof(PublicTalkOutline.Title)) },
                    StringFormat = "{0} - {1}",
                });
                return label;
            }),
        };
        // Numbers in the selected set that match no outline are ignored.
        _list.SelectedItems = outlines.Where(o => selected.Contains(o.Number)).Cast<object>().ToList();
        var ok = new Button { Text = "OK" };
        ok.Clicked += async (_, _) => await CloseAsync(_list.SelectedItems.OfType<PublicTalkOutline>().Select(o => o.Number).ToList());
        var cancel = new Button { Text = "Mégse" };
        cancel.Clicked += async (_, _) => await CloseAsync(null);
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }, Padding = 12 };
        root.Add(_list, 0, 0);
        root.Add(new HorizontalStackLayout { Spacing = 12, HorizontalOptions = LayoutOptions.End, Children = { cancel, ok } }, 0, 1);
        Content = root;
    }

    public Task<IEnumerable<int>?> ShowAsync(INavigation navigation)
    {
        // The push is not awaited, so the returned task ends when the page closes, not when it
        // appears.
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // After OK the result is already set, so this null is ignored; any other dismissal yields
        // null.
        _tcs.TrySetResult(null);
    }

    private async Task CloseAsync(IEnumerable<int>? result)
    {
        // The result is set before popping, because popping runs OnDisappearing, which would
        // otherwise complete the task with null first.
        _tcs.TrySetResult(result);
        await Navigation.PopModalAsync();
    }
}
