/*
 * Loads every service group into the person page's group picker and re-selects the previously
 * picked group, or the person's saved group, by matching its id.
 */
using Congregation.Core.Entities;
using Microsoft.Maui.Controls.Shapes;

namespace Congregation.App;

public partial class PersonDetailPage : ContentPage
{
    private async Task LoadGroupsAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var groups = await repo.GetAllServiceGroupsAsync();
            _loadedGroups = groups.ToList();
            // The group picked before a reload (groups may have been added elsewhere) stays picked.
            var groupId = (GroupPicker.SelectedItem as ServiceGroup)?.Id ?? _existingPerson?.ServiceGroupId;

            // The id is captured before this swap because the new list holds fresh group objects,
            // so selection must be matched by Id, not by reference.
            GroupPicker.ItemsSource = _loadedGroups;

            if (groupId.HasValue)
            {
                // If no loaded group has that id, FirstOrDefault gives null and the picker shows
                // no selection.
                GroupPicker.SelectedItem = _loadedGroups.FirstOrDefault(g => g.Id == groupId.Value);
            }
        }
        catch { }
    }
}
