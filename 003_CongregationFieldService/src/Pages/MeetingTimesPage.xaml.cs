using System;
using System.Collections.ObjectModel;
using System.Linq;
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

    public MeetingTimesPage(FieldServiceRepositoryProvider repositoryProvider)
    {
        this.repositoryProvider = repositoryProvider;
        InitializeComponent();
        TimesList.ItemsSource = times;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            await repositoryProvider.Call(async (repo) =>
            {
                // Clearing inside the call keeps the old rows on screen if the provider fails
                // before reaching the repository.
                times.Clear();
                // Rows are shown by weekday index, then by start time; StartTime orders by its own
                // comparison.
                foreach (var time in (await repo.GetMeetingTimesAsync())
                    .OrderBy(t => t.Weekday)
                    .ThenBy(t => t.StartTime))
                {
                    times.Add(new MeetingTimeRow(time.Weekday, time.StartTime));
                }
                StatusLabel.Text = $"{times.Count} meeting time(s).";
            });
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
        // The page can be opened either modally or pushed, so it closes whichever way it was
        // shown.
        if (Navigation.ModalStack.Count > 0)
            Navigation.PopModalAsync();
        else
            Navigation.PopAsync();
    }

    private void OnAddClicked(object? sender, EventArgs e)
    {
        // A new row starts on weekday 0 (Sunday, the first picker entry) with an empty time for
        // the user to fill in.
        times.Add(new MeetingTimeRow(0, ""));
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

        // The selection is copied to a list first, because removing rows from times changes
        // SelectedItems while looping.
        foreach (var row in selected)
            times.Remove(row);
        StatusLabel.Text = "Removed. Tap save to keep the change.";
    }

    private async void OnGroupsClicked(object? sender, EventArgs e)
    {
        await Navigation.PushModalAsync(new GroupsPage(repositoryProvider) { Title = "Groups" });
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        try
        {
            await repositoryProvider.Call(async (repo) =>
            {
                // Every row is sent in its current order as one list, so rows added, edited or
                // removed since loading are saved together.
                await repo.SaveMeetingTimesAsync(times
                    .Select(t => (t.Weekday, t.StartTime))
                    .ToList());
            });
            StatusLabel.Text = "Saved.";
            Close();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Failed to save: " + ex.Message;
        }
    }
}
