/*
 * Lists every stored unavailability entry with the person's display name, and lets the user add or
 * delete entries. Each handler gets the repository from the shared provider, writes through it,
 * then calls ReloadAsync, so the list is always rebuilt from storage rather than patched in place.
 */
using Congregation.Core.Entities;
using Congregation.FieldService.Storage;
using System;

namespace Congregation.FieldService.Pages;

public partial class UnavailabilityPage : ContentPage
{
    private readonly FieldServiceRepositoryProvider _repositoryProvider;

    public UnavailabilityPage(FieldServiceRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Load failures are shown as an alert instead of escaping the async void handler.
        try { await ReloadAsync(); }
        catch (Exception ex) { await DisplayAlertAsync("Hiba", ex.Message, "OK"); }
    }

    private async Task ReloadAsync()
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        // Names are looked up by person Id, and an entry whose person is missing shows "?".
        // Duplicate person Ids would make ToDictionary throw.
        var names = (await repo.GetAllPeopleAsync()).ToDictionary(p => p.Id, p => p.DisplayName);
        var today = DateOnly.FromDateTime(DateTime.Today);
        EntriesList.ItemsSource = (await repo.GetAllUnavailabilityAsync())
            .Select(u => new UnavailabilityRow(u.Id, names.GetValueOrDefault(u.PersonId, "?"), u.DateRangeStart, u.DateRangeEnd, u.Reason ?? "", today))
            .ToList();
    }

    private async void OnAddClicked(object sender, EventArgs e)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var people = (await repo.GetAllPeopleAsync()).OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        var editor = new UnavailabilityEditPage(people);
        await Navigation.PushAsync(editor);
        UnavailabilityEditPage.EditResult result;
        try
        {
            // Awaits the editor page's result after pushing it. An InvalidOperationException
            // returns without saving anything.
            result = await editor.Result;
        }
        catch (InvalidOperationException)
        {
            return;
        }
        // A fresh Guid is assigned, so each save adds a new entry.
        await repo.SaveUnavailabilityEntryAsync(new UnavailabilityEntry
        {
            Id = Guid.NewGuid(), PersonId = result.PersonId, DateRangeStart = result.Start, DateRangeEnd = result.End, Reason = result.Reason,
        });
        await ReloadAsync();
    }

    private async void OnRemoveClicked(object sender, EventArgs e)
    {
        if (EntriesList.SelectedItem is not UnavailabilityRow row)
            return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.DeleteUnavailabilityEntryAsync(row.Id);
        await ReloadAsync();
    }
}
