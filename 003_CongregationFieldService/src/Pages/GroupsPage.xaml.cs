/*
 * Manages service groups stored in the repository. LoadGroupsAsync reads every group and every
 * person, and builds one row per group holding the people whose ServiceGroupId matches it.
 * Selecting a row sets selectedGroupId and fills the detail panel, while ShowEmptyState clears
 * that id and hides the panel. The save and delete handlers act on selectedGroupId: a null id
 * turns save into a create and makes delete do nothing, and a set id renames or removes that
 * group. After each change the panel returns to its empty state.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Congregation.FieldService.Storage;
using Microsoft.Maui.Controls;

namespace Congregation.FieldService.Pages;

/// <summary>
/// Master-detail groups & members management, mirroring the desktop manager.
/// List of groups on the left; selected group's name and members list on
/// the right. Members support inline name edits and are sorted by name.
/// </summary>
public partial class GroupsPage : ContentPage
{
    private readonly FieldServiceRepositoryProvider repositoryProvider;
    /// <summary>
    /// Rows in name order, each holding its group's people; ShowDetail and the delete handler find
    /// the selected row here by id.
    /// </summary>
    private readonly ObservableCollection<GroupRow> groups = new();
    /// <summary>
    /// Name-sorted rows for the group shown in the detail panel, rebuilt by ShowDetail from that
    /// group row's people.
    /// </summary>
    private readonly ObservableCollection<MemberRow> members = new();
    // null when adding a new group.
    private Guid? selectedGroupId;

    public GroupsPage(FieldServiceRepositoryProvider repositoryProvider)
    {
        this.repositoryProvider = repositoryProvider;
        InitializeComponent();
        GroupsList.ItemsSource = groups;
        MembersList.ItemsSource = members;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // Cleared before loading, so members from an earlier visit are not left on screen if
            // loading fails.
            members.Clear();
            await LoadGroupsAsync(await repositoryProvider.GetRepositoryAsync());

            // The first group in name order is shown after each load, replacing whatever was
            // selected on a previous visit.
            if (groups.Count > 0)
            {
                var first = groups[0];
                GroupsList.SelectedItem = first;
                ShowDetail(first.Id);
            }
            else
            {
                ShowEmptyState();
            }
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Failed to load groups: " + ex.Message;
        }
    }

    /// <summary>Fills the group list, each group with the people in it.</summary>
    private async Task LoadGroupsAsync(ICongregationRepository repo)
    {
        var people = await repo.GetAllPeopleAsync();
        groups.Clear();
        // Groups are ordered by name ignoring case, so "alpha" comes before "Beta". People are
        // read once and filtered per group; a person whose ServiceGroupId matches no group ends up
        // in no row.
        foreach (var group in (await repo.GetAllServiceGroupsAsync()).OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
            groups.Add(new GroupRow(group.Id, group.Name, people.Where(p => p.ServiceGroupId == group.Id).ToList()));
    }

    private void ShowEmptyState()
    {
        selectedGroupId = null;
        members.Clear();
        MembersList.IsVisible = false;
        MembersHint.IsVisible = false;
        MembersTitle.Text = "Select or add a group";
        NameEntry.Text = "";
        FormPanel.IsVisible = false;
        DeleteButton.IsVisible = false;
        EmptyStateLabel.IsVisible = true;
        StatusLabel.Text = "Tap a group to manage its members, or add a new group.";
    }

    private void OnGroupSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is GroupRow group)
            ShowDetail(group.Id);
    }

    private void ShowDetail(Guid? groupId)
    {
        selectedGroupId = groupId;
        // A null id, or an id no longer among the loaded rows, falls back to the empty state,
        // which also resets selectedGroupId to null.
        if (groupId is not { } id)
        {
            ShowEmptyState();
            return;
        }

        var row = groups.FirstOrDefault(g => g.Id == id);
        if (row is null)
        {
            ShowEmptyState();
            return;
        }

        selectedGroupId = id;
        EmptyStateLabel.IsVisible = false;
        MembersList.IsVisible = true;
        MembersHint.IsVisible = true;
        MembersTitle.Text = $"{row.Name} members";
        NameEntry.Text = row.Name;
        FormPanel.IsVisible = true;
        DeleteButton.IsVisible = true;
        DeleteButton.Text = $"Delete {row.Name}";

        members.Clear();
        // Members are sorted ignoring case, and each row carries the display name plus a label
        // with " >" appended.
        foreach (var member in row.Members.OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase))
            members.Add(new MemberRow(member.DisplayName, $"{member.DisplayName} >"));

        StatusLabel.Text = $"{members.Count} member(s).";
    }

    private void OnAddClicked(object? sender, EventArgs e)
    {
        // Clearing the selection and passing null leaves selectedGroupId null, which OnSaveClicked
        // treats as a new group; the form panel hidden by the empty state is then shown again.
        GroupsList.SelectedItem = null;
        ShowDetail(null);
        EmptyStateLabel.IsVisible = false;
        FormPanel.IsVisible = true;
        NameEntry.Text = "";
        NameEntry.Focus();
        StatusLabel.Text = "Tap save to add the new group.";
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        var name = (NameEntry.Text ?? "").Trim();
        if (name.Length == 0)
        {
            StatusLabel.Text = "Enter a group name before saving.";
            return;
        }

        try
        {
            var repo = await repositoryProvider.GetRepositoryAsync();
            // The group is re-read from the repository rather than taken from the row. When no id
            // is selected or no stored group has it, a new group with a fresh id is created
            // instead.
            var stored = selectedGroupId is { } id ? (await repo.GetAllServiceGroupsAsync()).FirstOrDefault(g => g.Id == id) : null;
            if (stored is not null)
            {
                stored.Name = name;
                stored.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SaveServiceGroupAsync(stored);
            }
            else
                await repo.SaveServiceGroupAsync(new ServiceGroup { Id = Guid.NewGuid(), Name = name, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow });

            await LoadGroupsAsync(repo);
            // Decided from selectedGroupId, which still holds the id from before saving because
            // ShowEmptyState runs only afterwards.
            var message = selectedGroupId is not null
                ? $"Saved '{name}'."
                : $"Created '{name}'.";
            ShowEmptyState();
            StatusLabel.Text = message;
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Could not save: " + ex.Message;
        }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        // Nothing happens without a selected group or when its row is no longer in the list.
        if (selectedGroupId is not { } id)
            return;

        var selectedRow = groups.FirstOrDefault(g => g.Id == id);
        if (selectedRow is null)
            return;

        if (!await DisplayAlert(
                "Delete " + selectedRow.Name,
                "Delete this group? Its members move to Miscellaneous, having no assigned group.",
                "Delete", "Keep"))
            return;

        try
        {
            var repo = await repositoryProvider.GetRepositoryAsync();
            // Each member is cleared of its group and saved before the group is deleted. If any
            // save throws, the loop stops and the group itself stays stored.
            foreach (var member in selectedRow.Members)
            {
                member.ServiceGroupId = null;
                member.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SavePersonAsync(member);
            }
            await repo.DeleteServiceGroupAsync(id);
            // The row is removed locally instead of reloading from the repository.
            groups.Remove(selectedRow);
            ShowEmptyState();
            StatusLabel.Text = $"Deleted '{selectedRow.Name}'.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Could not delete: " + ex.Message;
        }
    }
}
