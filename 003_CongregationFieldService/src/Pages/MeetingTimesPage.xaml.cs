/*
 * Edits the weekly meeting times as rows in memory and writes them only on save. OnAppearing loads
 * groups and stored times into rows sorted by weekday and then start time, unless keepRows shows
 * that the page is returning from a row's group picker. Adding and removing change only the rows.
 * OnSaveClicked first parses every row's time text, then deletes stored times whose row is gone,
 * saves every row and closes the page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Congregation.Core.Entities;
using Congregation.FieldService.Storage;
using Microsoft.Maui.Controls;

namespace Congregation.FieldService.Pages;

/// <summary>
/// Recurring meeting times, edited in place and saved together.
/// </summary>
public partial class MeetingTimesPage : ContentPage
{
    private readonly FieldServiceRepositoryProvider repositoryProvider;
    private readonly ObservableCollection<MeetingTimeRow> times = new();
    /// <summary>
    /// Groups sorted by name ignoring case; each row and the group picker receive this list.
    /// </summary>
    private List<ServiceGroup> groups = [];
    /// <summary>Set while the group picker is open, so coming back keeps the rows being edited.</summary>
    private bool keepRows;

    public MeetingTimesPage(FieldServiceRepositoryProvider repositoryProvider)
    {
        this.repositoryProvider = repositoryProvider;
        InitializeComponent();
        TimesList.ItemsSource = times;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The flag is consumed once, so only the appearance right after the picker skips the
        // reload. Returning from the GroupsPage opened by OnGroupsClicked does reload, and unsaved
        // row edits are replaced by the stored times.
        if (keepRows)
        {
            keepRows = false;
            return;
        }
        try
        {
            var repo = await repositoryProvider.GetRepositoryAsync();
            groups = (await repo.GetAllServiceGroupsAsync()).OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var stored = await repo.GetAllFieldServiceMeetingTimesAsync();
            // Clearing after the reads keeps the old rows on screen if the repository fails.
            times.Clear();
            foreach (var time in stored
                .OrderBy(t => t.DayOfWeek)
                .ThenBy(t => t.StartTime))
            {
                // A stored time with null GroupIds gets an empty list.
                times.Add(new MeetingTimeRow(time.Id, time.DayOfWeek, time.StartTime, time.GroupIds ?? [], groups));
            }
            StatusLabel.Text = $"{times.Count} meeting time(s).";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Failed to load meeting times: " + ex.Message;
        }
    }

    private void OnCloseClicked(object? sender, EventArgs e)
    {
        Close();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    private void Close()
    {
        // Pops the modal page when any modal page is open, otherwise pops the navigation stack.
        if (Navigation.ModalStack.Count > 0)
            Navigation.PopModalAsync();
        else
            Navigation.PopAsync();
    }

    private void OnAddClicked(object? sender, EventArgs e)
    {
        // New rows start on Sunday with empty time text, so saving fails until a time is entered.
        // The id is fresh, so saving stores the row as a new time.
        times.Add(new MeetingTimeRow(Guid.NewGuid(), DayOfWeek.Sunday, default, [], groups) { TimeText = "" });
        StatusLabel.Text = $"{times.Count} meeting time(s).";
    }

    private async void OnRemoveClicked(object? sender, EventArgs e)
    {
        var selected = TimesList.SelectedItems
            .OfType<MeetingTimeRow>()
            .ToList();
        if (selected.Count == 0)
            return;

        if (!await DisplayAlert(
                "Delete",
                "Delete " + selected.Count + ((selected.Count == 1) ? " meeting time?" : " meeting times?"),
                "Delete", "Cancel"))
            return;

        // Only the in-memory rows change here; OnSaveClicked deletes the stored times.
        foreach (var row in selected)
            times.Remove(row);
        StatusLabel.Text = "Removed. Tap save to keep the change.";
    }

    private async void OnGroupsClicked(object? sender, EventArgs e)
    {
        await Navigation.PushModalAsync(new GroupsPage(repositoryProvider) { Title = "Groups" });
    }

    /// <summary>Opens the group choice of the row whose button was clicked.</summary>
    private async void OnPickGroupsClicked(object? sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not MeetingTimeRow row)
            return;
        var picker = new GroupPickerPage(groups, row.GroupIds);
        // Set before pushing, so the OnAppearing that follows the picker's close keeps the edited
        // rows.
        keepRows = true;
        await Navigation.PushModalAsync(picker);
        // A null result leaves the row's groups as they were.
        if (await picker.Result is { } ids)
            row.SetGroups(ids);
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        var parsed = new List<(MeetingTimeRow Row, TimeOnly Start)>();
        // All rows are parsed before any write, so one bad time leaves the repository untouched.
        // With the formats "H:mm" and "HH:mm", "9:05" and "09:05" both parse to 9:05, while "9.05"
        // or "25:00" stops the save and reports that row's text.
        foreach (var row in times)
        {
            if (!TimeOnly.TryParseExact((row.TimeText ?? "").Trim(), ["H:mm", "HH:mm"], out var start))
            {
                StatusLabel.Text = $"Hibás időpont: „{row.TimeText}” (ÓÓ:pp).";
                return;
            }
            parsed.Add((row, start));
        }
        try
        {
            var repo = await repositoryProvider.GetRepositoryAsync();
            // Every row is saved in its current state, and stored times whose row was removed
            // are deleted, so rows added, edited or removed since loading are saved together.
            foreach (var old in await repo.GetAllFieldServiceMeetingTimesAsync())
                if (parsed.All(p => p.Row.Id != old.Id))
                    await repo.DeleteFieldServiceMeetingTimeAsync(old.Id);
            foreach (var (row, start) in parsed)
                await repo.SaveFieldServiceMeetingTimeAsync(new FieldServiceMeetingTime
                {
                    Id = row.Id, DayOfWeek = row.Weekday, StartTime = start, GroupIds = row.GroupIds,
                    UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
                });
            StatusLabel.Text = "Saved.";
            // Close runs only after all writes succeed; a failure keeps the page open and shows
            // the error.
            Close();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Failed to save: " + ex.Message;
        }
    }
}
