/*
 * Shows service groups as a scrolling list of checkboxes, with the ones whose ids are passed in
 * pre-ticked, and reports the choice through the Result task. OK completes with the ticked ids,
 * while Back and any other close complete with null. Complete takes the completion source and
 * clears the field, so later calls, including the one from OnDisappearing during the pop, do
 * nothing. The page is popped from the modal stack before the result is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Congregation.Core.Entities;
using Microsoft.Maui.Controls;
using static Congregation.FieldService.Pages.PageColors;

namespace Congregation.FieldService.Pages;

/// <summary>
/// Full-screen multi-select picker for service groups. Completes with the
/// selected ids, or <c>null</c> on cancel/back.
/// </summary>
public sealed partial class GroupPickerPage : ContentPage
{
    /// <summary>Set to null by Complete, so only the first OK, Back or close sets Result.</summary>
    private TaskCompletionSource<List<Guid>?>? _completion = new();

    /// <summary>
    /// Captured in the constructor because _completion is set to null after the first completion.
    /// </summary>
    public Task<List<Guid>?> Result { get; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public GroupPickerPage(IReadOnlyList<ServiceGroup> groups, IReadOnlyList<Guid> selected)
    {
        Result = _completion!.Task;
        BackgroundColor = ColorOf("BackgroundColor");

        // Three rows: the header, the scrolling list, which takes the remaining height, and the
        // buttons.
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };

        var header = new VerticalStackLayout { Padding = 16, Spacing = 4 };
        header.Add(new Label { Text = "Select service groups", FontSize = 20, TextColor = ColorOf("TextColor") });
        header.Add(new Label
        {
            Text = "You can pick several. An invitation for those groups goes out to whichever group each brother serves in.",
            FontSize = 12,
            TextColor = ColorOf("TextSubColor")
        });
        root.Add(header);

        var listStack = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(16) };
        var checks = new List<(Guid id, CheckBox box)>();
        // A set for fast lookups. Selected ids that match no listed group tick nothing and are
        // missing from the OK result.
        var chosen = new HashSet<Guid>(selected);
        foreach (var group in groups)
        {
            var check = new CheckBox { VerticalOptions = LayoutOptions.Center, IsChecked = chosen.Contains(group.Id) };
            var row = new HorizontalStackLayout
            {
                Spacing = 10,
                Padding = 10,
                BackgroundColor = ColorOf("CardColor")
            };
            row.Add(check);
            // Groups have no number, so the label is the name.
            string label = group.Name;
            row.Add(new Label
            {
                Text = label,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                TextColor = ColorOf("TextColor")
            });
            listStack.Add(row);
            checks.Add((group.Id, check));
        }

        var scroll = new ScrollView { Content = listStack };
        Grid.SetRow(scroll, 1);
        root.Add(scroll);

        var ok = new Button { Text = "OK", Padding = new Thickness(20, 12), BackgroundColor = ColorOf("PrimaryColor"), TextColor = Colors.White };
        // The ticked ids, in the order the groups were given. When nothing is ticked this is an
        // empty list, which differs from the null of Back.
        ok.Clicked += (_, _) => Complete(checks.Where(c => c.box.IsChecked).Select(c => c.id).ToList());
        var back = new Button { Text = "Back", Padding = new Thickness(20, 12), BackgroundColor = ColorOf("CardColor"), TextColor = ColorOf("TextColor") };
        back.Clicked += (_, _) => Complete(null);
        var actions = new HorizontalStackLayout { Spacing = 16, Padding = 16, Children = { back, ok } };
        Grid.SetRow(actions, 2);
        root.Add(actions);

        Content = root;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Covers closing without a button, which gives null. After Complete has cleared the field,
        // this does nothing.
        _completion?.TrySetResult(null);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private async void Complete(List<Guid>? value)
    {
        var completion = _completion;
        _completion = null;
        if (completion is null) return;
        if (Navigation.ModalStack.Contains(this))
            await Navigation.PopModalAsync();
        completion.TrySetResult(value);
    }
}
