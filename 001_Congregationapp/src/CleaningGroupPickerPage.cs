/*
 * Shows the given groups as check boxes, pre-ticked from the selected set. The result comes back
 * through a TaskCompletionSource that callers await via ShowAsync, which pushes the page modally.
 * The result is set exactly once: whichever comes first of Kész, Mégse or the page disappearing
 * wins, and later attempts are ignored.
 */
using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>
/// Modal multi-select of service groups: one check box per group. Completes with the ticked ids
/// ("Kész"), or null on "Mégse" or when the page is closed.
/// </summary>
public sealed class CleaningGroupPickerPage : ContentPage
{
    /// <summary>
    /// Single-use: once completed, a second ShowAsync on the same instance returns the already
    /// finished task.
    /// </summary>
    private readonly TaskCompletionSource<IEnumerable<Guid>?> _tcs = new();

    public CleaningGroupPickerPage(IReadOnlyList<ServiceGroup> groups, HashSet<Guid> selected, string title)
    {
        Title = title;
        var list = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(16) };
        var checks = new List<(Guid Id, CheckBox Box)>();
        foreach (var group in groups)
        {
            var box = new CheckBox { IsChecked = selected.Contains(group.Id), VerticalOptions = LayoutOptions.Center };
            list.Add(new HorizontalStackLayout { Spacing = 10, Children = { box, new Label { Text = group.Name, VerticalOptions = LayoutOptions.Center } } });
            checks.Add((group.Id, box));
        }
        if (groups.Count == 0)
            list.Add(new Label { Text = "Nincs szántóföldi csoport.", FontAttributes = FontAttributes.Italic });

        var ok = new Button { Text = "Kész" };
        // Snapshots the ticked ids. Ticking nothing gives an empty list, which callers can tell
        // apart from the null of a cancel.
        ok.Clicked += (_, _) => Complete(checks.Where(c => c.Box.IsChecked).Select(c => c.Id).ToList());
        var cancel = new Button { Text = "Mégse" };
        cancel.Clicked += (_, _) => Complete(null);
        Content = new VerticalStackLayout
        {
            Padding = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new Label { Text = title, FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(17) },
                new ScrollView { Content = list },
                new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.End, Children = { cancel, ok } }
            }
        };
    }

    public Task<IEnumerable<Guid>?> ShowAsync(INavigation navigation)
    {
        // The push is not awaited, and the returned task finishes only when the user acts or the
        // page goes away.
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Covers closing by other means, such as the back button. After Complete has popped the
        // page this call finds the result already set and does nothing.
        _tcs.TrySetResult(null);
    }

    private void Complete(IEnumerable<Guid>? result)
    {
        // Pops only when this call set the result, so a second click cannot pop an unrelated modal
        // page.
        if (_tcs.TrySetResult(result))
            Navigation.PopModalAsync();
    }
}
