/*
 * Builds, in code, a modal form for choosing a month, the roles to fill and whether to keep
 * existing assignments, and hands the choice back through the Result task. The constructor wires
 * two buttons to Complete: Cancel passes null, and Auto-assign passes an AutoAssignOptions once at
 * least one role is checked. Closing the page any other way reaches Complete(null) through
 * OnDisappearing. Complete sets a flag so that only its first call counts, pops the page if it is
 * on the modal stack, and only then sets the result.
 */
using System;
using Congregation.FieldService.Scheduling;
using static Congregation.FieldService.Pages.PageColors;
using Microsoft.Maui.Controls;

namespace Congregation.FieldService.Pages;

public sealed partial class AutoAssignPage : ContentPage
{
    /// <summary>
    /// Completes once: with the chosen options, or null when cancelled or closed.
    /// </summary>
    private readonly TaskCompletionSource<AutoAssignOptions?> _completion = new();

    /// <summary>
    /// Awaited by the caller. This page only calls TrySetResult, so the task ends with options or
    /// null and is never faulted or cancelled here.
    /// </summary>
    public Task<AutoAssignOptions?> Result => _completion.Task;

    /// <summary>
    /// Set by the first Complete call. Later calls return at once, including the one OnDisappearing
    /// makes while PopModalAsync removes the page.
    /// </summary>
    private bool _closing;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public AutoAssignPage(
        int conductorCount,
        int hostCount,
        int technicianCount,
        DateOnly? preselect = null)
    {
        BackgroundColor = ColorOf("BackgroundAltColor");
        Title = "Auto-assign";

        var root = new ScrollView();
        var form = new VerticalStackLayout { Padding = 24, Spacing = 16 };

        form.Add(new Label { Text = "Auto-assign", FontAttributes = FontAttributes.Bold, FontSize = 28 });
        form.Add(new Label
        {
            Text = "Egy hónap alkalmait tölti ki körbeforgással: aki a legkevesebbszer és a legrégebben szolgált, "
                + "az jön. Csak a megbízatással bírók kerülnek sorra, a nem elérhetők kimaradnak.",
            FontSize = 14
        });

        // The month of the preselected date comes first, or else the current one; the list covers
        // the months the schedule shows.
        var first = preselect ?? DateOnly.FromDateTime(DateTime.Today);
        // Six months, starting one month before first. If first falls in March, the list runs from
        // February to July, so index 1 is March.
        var months = Enumerable.Range(-1, 6)
            .Select(i => new DateOnly(first.Year, first.Month, 1).AddMonths(i))
            .ToList();
        // The labels are built from months in the same order, so the picker's SelectedIndex is
        // also an index into months.
        var month = new Picker { ItemsSource = months.Select(AutoAssignRunner.MonthLabel).ToList(), SelectedIndex = 1 };
        form.Add(BlockWithLabel("Month", month));

        var roleBlock = new VerticalStackLayout { Spacing = 4 };
        roleBlock.Add(LabelWithAccent("ROLES TO FILL"));
        // A role with nobody eligible starts unchecked and cannot be checked.
        var conductor = RoleCheck(roleBlock, "Conductor", conductorCount);
        var host = RoleCheck(roleBlock, "Host", hostCount);
        var technician = RoleCheck(roleBlock, "Technician", technicianCount);
        form.Add(roleBlock);

        // Starts unchecked, so by default the run may overwrite assignments that are already
        // filled.
        var keepExisting = new CheckBox { VerticalOptions = LayoutOptions.Center };
        var keepRow = new HorizontalStackLayout { Spacing = 8 };
        keepRow.Add(keepExisting);
        keepRow.Add(new Label { Text = "Keep existing assignments (fill empty places only)", FontSize = 18, TextColor = ColorOf("TextColor") });
        form.Add(keepRow);

        // Hidden until the role check fails. Once shown, it stays visible until the page closes.
        var error = new Label { IsVisible = false, FontSize = 12, TextColor = Colors.Red };
        form.Add(error);

        var actions = new HorizontalStackLayout
        {
            Spacing = 12,
            HorizontalOptions = LayoutOptions.Start
        };

        var cancel = new Button { Text = "Cancel", BackgroundColor = ColorOf("CardColor"), TextColor = ColorOf("TextColor") };
        cancel.Clicked += (_, _) => Complete(null);

        var autoAssign = new Button { Text = "Auto-assign", BackgroundColor = ColorOf("PrimaryColor"), TextColor = Colors.White };
        autoAssign.Clicked += (_, _) =>
        {
            // Roles with an empty pool are unchecked and disabled. If all three pools are zero,
            // this branch runs on every click and the page can only end with null.
            if (!conductor.IsChecked && !host.IsChecked && !technician.IsChecked)
            {
                error.Text = "Válassz legalább egy szerepet.";
                error.IsVisible = true;
                return;
            }
            // When nothing is selected, SelectedIndex is -1 and falls back to index 0, the month
            // before first.
            Complete(new AutoAssignOptions(
                months[Math.Max(0, month.SelectedIndex)],
                conductor.IsChecked,
                host.IsChecked,
                technician.IsChecked,
                keepExisting.IsChecked));
        };
        actions.Add(cancel);
        actions.Add(autoAssign);

        form.Add(actions);
        root.Content = form;
        Content = root;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override void OnDisappearing()
    {
        // Back navigation or any other close that skips the buttons ends with null. If a button
        // has already completed the page, this call is ignored.
        Complete(null);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private async void Complete(AutoAssignOptions? value)
    {
        // The first completion wins: the page's own disappearing while it closes changes nothing.
        // The result follows the close, so the caller goes on with its page back on top.
        if (_closing)
            return;
        _closing = true;
        // Because of this check, Complete still sets the result when the page is no longer on the
        // modal stack, without trying to pop it.
        if (Navigation.ModalStack.Contains(this))
            await Navigation.PopModalAsync();
        _completion.TrySetResult(value);
    }

    private static CheckBox RoleCheck(Layout block, string role, int poolCount)
    {
        var check = new CheckBox { VerticalOptions = LayoutOptions.Center, IsChecked = poolCount > 0, IsEnabled = poolCount > 0 };
        var row = new HorizontalStackLayout { Spacing = 8 };
        row.Add(check);
        // The pool size is shown next to the role name. An empty pool gets a fixed notice instead
        // of a count.
        row.Add(new Label
        {
            Text = poolCount > 0 ? $"{role} ({poolCount})" : $"{role} (nincs megfelelő személy)",
            FontSize = 18,
            TextColor = ColorOf("TextColor")
        });
        block.Add(row);
        return check;
    }

    private static View BlockWithLabel(string label, View content)
    {
        var block = new VerticalStackLayout { Spacing = 4 };
        // Section headings are upper-cased here, so callers pass the label in normal case.
        block.Add(LabelWithAccent(label.ToUpperInvariant()));
        block.Add(content);
        return block;
    }

    private static Label LabelWithAccent(string text) =>
        new() { Text = text, FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = ColorOf("PrimaryColor") };
}
