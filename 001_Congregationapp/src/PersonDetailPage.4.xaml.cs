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

            GroupPicker.ItemsSource = _loadedGroups;

            if (_existingPerson?.ServiceGroupId.HasValue == true)
            {
                // Selection matches by Id against freshly loaded groups, since the member's own
                // group object is a different instance the picker would not recognise.
                var po = _loadedGroups.FirstOrDefault(g => g.Id == _existingPerson.ServiceGroupId.Value);
                if (po != null) GroupPicker.SelectedItem = po;
            }
        }
        catch { }
    }
}
