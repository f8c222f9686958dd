/*
 * Lets the user list, add, rename and delete service groups, saving the name field automatically
 * half a second after typing stops. Selecting a list item or pressing add calls ShowForm, which
 * first saves any pending edit, then bumps a form generation and fills the entry with its events
 * muted. Typing calls ScheduleAutoSave, whose generation counter lets only the latest delayed task
 * reach DoSaveAsync. DoSaveAsync runs one save at a time through a semaphore, then reloads the
 * list through LoadGroupsAsync, which reselects the edited group without raising selection events.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.App;

public partial class ServiceGroupsPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private ServiceGroup? _editingGroup;
    /// <summary>
    /// One save runs at a time, so a second save of a new group waits and then sees the group the
    /// first one created.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private bool _suppressSelectionChange;
    private bool _suppressFormEvents;
    /// <summary>
    /// Bumped on each keystroke and on a flush, so a delayed save runs only if nothing newer was
    /// scheduled in the meantime.
    /// </summary>
    private int _autoSaveGeneration;
    private bool _autoSavePending;
    /// <summary>
    /// Bumped by every ShowForm, letting a save tell whether the user has since moved to another
    /// form.
    /// </summary>
    private int _formGeneration;

    public ServiceGroupsPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        NameEntry.TextChanged += (_, _) => ScheduleAutoSave();
    }

    private void ScheduleAutoSave()
    {
        // Text set by ShowForm itself, or typed while the form is hidden, schedules no save.
        if (_suppressFormEvents || !FormPanel.IsVisible) return;
        var gen = ++_autoSaveGeneration;
        _autoSavePending = true;
        _ = AutoSaveAfterDelayAsync(gen);
    }

    private async Task AutoSaveAfterDelayAsync(int generation)
    {
        try { await Task.Delay(500); } catch { return; }
        // Example: typing two characters schedules generations 1 and 2; task 1 wakes, sees 2 and
        // returns, so only task 2 saves.
        if (generation != _autoSaveGeneration) return;
        _autoSavePending = false;
        await DoSaveAsync();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadGroupsAsync();
    }

    private async Task LoadGroupsAsync()
    {
        try
        {
            var repository = await _repositoryProvider.GetRepositoryAsync();
            var groups = await repository.GetAllServiceGroupsAsync();

            var selectedId = _editingGroup?.Id;
            // Setting SelectedItem would otherwise raise OnGroupSelected and call ShowForm,
            // resetting the entry mid-edit.
            _suppressSelectionChange = true;
            GroupsList.ItemsSource = new List<ServiceGroup>(groups);
            if (selectedId.HasValue)
                GroupsList.SelectedItem = (GroupsList.ItemsSource as List<ServiceGroup>)?.FirstOrDefault(g => g.Id == selectedId.Value);
            _suppressSelectionChange = false;
            // The restored (or just saved) group can be deleted at once, as one the user selected.
            DeleteSelectedGroupButton.IsVisible = GroupsList.SelectedItem is ServiceGroup;

            StatusLabel.Text = $"{groups.Count} csoport";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba: " + ex.Message;
        }
    }

    private void OnGroupSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionChange) return;
        if (e.CurrentSelection.FirstOrDefault() is ServiceGroup group)
        {
            DeleteSelectedGroupButton.IsVisible = true;
            ShowForm(group);
        }
        else
        {
            DeleteSelectedGroupButton.IsVisible = false;
        }
    }

    private void OnAddGroupClicked(object? sender, EventArgs e)
    {
        // Clearing the selection must not raise OnGroupSelected, which would show the form of no
        // group.
        _suppressSelectionChange = true;
        GroupsList.SelectedItem = null;
        _suppressSelectionChange = false;
        DeleteSelectedGroupButton.IsVisible = false;
        ShowForm(null);
    }

    private async void OnDeleteGroupClicked(object? sender, EventArgs e)
    {
        if (GroupsList.SelectedItem is not ServiceGroup group)
            return;

        if (!await DisplayAlertAsync("Törlés", $"Biztosan törlöd: {group.Name}?", "Törlés", "Mégse"))
            return;

        try
        {
            var repository = await _repositoryProvider.GetRepositoryAsync();
            await repository.DeleteServiceGroupAsync(group.Id);

            // Hiding the form also stops later keystrokes from scheduling saves for the deleted
            // group.
            if (_editingGroup?.Id == group.Id)
                HideForm();

            await LoadGroupsAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Hiba", ex.Message, "OK");
        }
    }

    private void ShowForm(ServiceGroup? group)
    {
        // An edit still waiting for its autosave is saved now, against the form it was typed in.
        if (_autoSavePending)
        {
            _autoSavePending = false;
            // Invalidates the waiting delayed task so the same edit isn't saved twice.
            _autoSaveGeneration++;
            // DoSaveAsync reads the name, _formGeneration and _editingGroup before its first
            // await, so it captures the old form before the lines below change them.
            _ = DoSaveAsync();
        }
        _formGeneration++;
        _editingGroup = group;

        EmptyStateLabel.IsVisible = false;
        FormTitleLabel.IsVisible = true;
        FormPanel.IsVisible = true;
        ErrorLabel.IsVisible = false;

        // Setting NameEntry.Text below would otherwise schedule an autosave of unchanged text.
        _suppressFormEvents = true;

        if (group is not null)
        {
            FormTitleLabel.Text = "Csoport szerkesztése";
            NameEntry.Text = group.Name;
        }
        else
        {
            FormTitleLabel.Text = "Új csoport";
            NameEntry.Text = string.Empty;
        }

        _suppressFormEvents = false;
        NameEntry.Focus();
    }

    private void HideForm()
    {
        _editingGroup = null;
        EmptyStateLabel.IsVisible = true;
        FormTitleLabel.IsVisible = false;
        FormPanel.IsVisible = false;
        ErrorLabel.IsVisible = false;
    }

    private async Task DoSaveAsync()
    {
        var name = NameEntry.Text?.Trim() ?? string.Empty;
        // A blank or whitespace-only name is never saved.
        if (name.Length == 0) return;
        var formGeneration = _formGeneration;
        var target = _editingGroup;

        await _saveLock.WaitAsync();
        try
        {
            ErrorLabel.IsVisible = false;

            var repository = await _repositoryProvider.GetRepositoryAsync();
            var now = DateTimeOffset.UtcNow;
            // On the same form the current _editingGroup is used, which an earlier create under
            // the lock may have set; after a form switch the captured target is kept.
            var editing = formGeneration == _formGeneration ? _editingGroup : target;

            if (editing is null)
            {
                var group = new ServiceGroup
                {
                    Id = Guid.NewGuid(),
                    Name = name,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                await repository.SaveServiceGroupAsync(group);
                // The new group becomes the edited one only if the user is still on that form, so
                // a later form's save can't rename it.
                if (formGeneration == _formGeneration)
                    _editingGroup = group;
            }
            else
            {
                editing.Name = name;
                editing.UpdatedAt = now;
                await repository.SaveServiceGroupAsync(editing);
            }

            // The reload reselects the saved group, which lets it be deleted right away.
            await LoadGroupsAsync();
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = "Hiba a mentés közben: " + ex.Message;
            ErrorLabel.IsVisible = true;
        }
        finally
        {
            _saveLock.Release();
        }
    }
}
