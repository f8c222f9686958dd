/*
 * Fills the group picker with every service group and, for an existing person with an assigned
 * group, preselects that group, ignoring any load failure.
 */
using Congregation.Core.Entities;

namespace Congregation.App;

public partial class PersonDetailView : ContentView
{
private async Task LoadServiceGroupsAsync()
{
try
{
var repo = await _repositoryProvider!.GetRepositoryAsync();
var groups = await repo.GetAllServiceGroupsAsync();
_loadedGroups = groups.ToList();
GroupPicker.ItemsSource = _loadedGroups;

if (_existingPerson?.ServiceGroupId.HasValue == true)
{
// Looking the group up in the same list given to the picker makes SelectedItem one of the picker's
// own items.
var group = _loadedGroups.FirstOrDefault(g => g.Id == _existingPerson.ServiceGroupId.Value);
if (group is not null)
GroupPicker.SelectedItem = group;
}
UpdateNoGroupLabel();
}
catch
{
// repo may not be initialized yet
}
}
}
