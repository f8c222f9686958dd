/*
 * Shows the congregation's people sorted by full name as PersonRow items. Each row is built with
 * the loaded field-service eligibility, a name-sorted group catalog, and SaveAsync as its
 * callback. Row toggles and group changes come back through SaveAsync, which writes either the
 * person record or a duty type assignment. Add, remove and import change the repository and then
 * call ReloadAsync, which rebuilds every row. The search box only changes IsVisible on the
 * existing rows.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Congregation.FieldService.Storage;

namespace Congregation.FieldService.Pages;

public partial class PeoplePage
{
	private readonly FieldServiceRepositoryProvider _repositoryProvider;
	private readonly List<PersonRow> _rows = [];

	public PeoplePage(FieldServiceRepositoryProvider repositoryProvider)
	{
		_repositoryProvider = repositoryProvider;
		InitializeComponent();
	}

	/// <summary>
	/// This is async void because it overrides a lifecycle method; ReloadAsync catches its own
	/// exceptions, so nothing escapes here. Every appearance reloads from the repository.
	/// </summary>
	protected override async void OnAppearing()
	{
		base.OnAppearing();
		await ReloadAsync();
	}

	private async Task ReloadAsync()
	{
		try
		{
			var repo = await _repositoryProvider.GetRepositoryAsync();
			var catalog = GroupCatalog.From((await repo.GetAllServiceGroupsAsync()).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase));
			var eligibility = await FieldServiceEligibility.LoadAsync(repo);
			// Rows are rebuilt from scratch, so selections made before a reload are dropped.
			_rows.Clear();
			foreach (var person in (await repo.GetAllPeopleAsync()).OrderBy(p => p.FullName, StringComparer.CurrentCultureIgnoreCase))
				_rows.Add(new PersonRow(person, eligibility, catalog, SaveAsync));
			// The current search text is applied to the new rows before the list gets them, so a
			// reload keeps the filter. The list receives a copy of _rows, and later filtering
			// reaches it only through each row's IsVisible.
			ApplyFilter(SearchBox.Text ?? "");
			PeopleList.ItemsSource = _rows.ToList();
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
		}
	}

	/// <summary>Stores one toggle or the group of a row: the host flag and group on the person, the roles as duty assignments.</summary>
	private async Task SaveAsync(PersonRow row, PersonRow.Field field, bool value)
	{
		try
		{
			var repo = await _repositoryProvider.GetRepositoryAsync();
			var person = row.Person;
			// The host flag and the group live on the person record. For Group, the new value
			// comes from row.GroupId and the bool is ignored.
			if (field is PersonRow.Field.CanHost or PersonRow.Field.Group)
			{
				if (field == PersonRow.Field.CanHost) person.CanHostFieldService = value;
				else person.ServiceGroupId = row.GroupId;
				person.UpdatedAt = DateTimeOffset.UtcNow;
				await repo.SavePersonAsync(person);
				return;
			}
			// Any field other than Technician or Conductor maps to the public witnessing duty.
			var dutyName = field switch
			{
				PersonRow.Field.Technician => FieldServiceEligibility.TechnicianDutyName,
				PersonRow.Field.Conductor => FieldServiceEligibility.ConductorDutyName,
				_ => FieldServiceEligibility.PublicWitnessingDutyName,
			};
			var duty = await DutyTypeAsync(repo, dutyName);
			// True adds an assignment and false deletes it; the duty type is looked up again on
			// each call.
			if (value)
				await repo.SavePersonDutyTypeAssignmentAsync(new PersonDutyTypeAssignment { PersonId = person.Id, DutyTypeId = duty.Id });
			else
				await repo.DeletePersonDutyTypeAssignmentAsync(person.Id, duty.Id);
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
		}
	}

	/// <summary>The duty type of that name; created on first use.</summary>
	private static async Task<DutyType> DutyTypeAsync(ICongregationRepository repo, string name)
	{
		// Names match case-insensitively; if several duty types share a name, the first one
		// returned wins.
		var duty = (await repo.GetAllDutyTypesAsync()).FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
		if (duty is not null) return duty;
		// A missing duty type is saved as a field-service duty with empty allowed role and gender
		// lists.
		duty = new DutyType { Id = Guid.NewGuid(), Name = name, Category = DutyCategory.FieldService, EligibilityRule = new() { AllowedRoles = [], AllowedGenders = [] } };
		await repo.SaveDutyTypeAsync(duty);
		return duty;
	}

	private void OnSearchTextChanged(object sender, TextChangedEventArgs e) =>
		ApplyFilter(((Entry)sender).Text ?? "");

	private void ApplyFilter(string text)
	{
		// An empty trimmed text shows every row. Otherwise a row stays visible when its name or
		// address contains the text, ignoring case, so " ann " matches "Joanna".
		text = text.Trim();
		foreach (var r in _rows)
			r.IsVisible = text.Length == 0
				|| r.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
				|| r.Address.Contains(text, StringComparison.OrdinalIgnoreCase);
	}

	private async void OnAddClicked(object sender, EventArgs e)
	{
		try
		{
			var repo = await _repositoryProvider.GetRepositoryAsync();
			var groups = await repo.GetAllServiceGroupsAsync();
			var editor = new PersonEditPage(groups);
			await Navigation.PushModalAsync(editor);
			var result = await editor.Result;
			// A null result means the editor was cancelled or closed, so nothing is saved.
			if (result is not PersonEditPage.EditResult r) return;
			// The editor's stand-in group (offered when there are none) is stored with the person.
			if (r.GroupId is { } groupId && groups.All(g => g.Id != groupId))
				await repo.SaveServiceGroupAsync(new ServiceGroup { Id = groupId, Name = "NA", CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow });
			// An empty address is stored as null. A new group was saved just before this, so the
			// person refers to a stored group.
			await repo.SavePersonAsync(new Person
			{
				Id = Guid.NewGuid(), DisplayName = r.Name, FullName = r.Name, Gender = Gender.Male,
				Address = r.Address.Length == 0 ? null : r.Address, ServiceGroupId = r.GroupId,
				CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
			});
			await ReloadAsync();
			StatusLabel.Text = $"Added {r.Name}.";
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
		}
	}

	private async void OnRemoveClicked(object sender, EventArgs e)
	{
		try
		{
			var selected = _rows.Where(r => r.Selected).ToList();
			if (selected.Count == 0)
			{
				StatusLabel.Text = "Select people to remove.";
				return;
			}
			if (!await DisplayAlertAsync("Remove people", $"Remove {selected.Count} selected person(s)?", "Remove", "Cancel"))
				return;
			var repo = await _repositoryProvider.GetRepositoryAsync();
			// Deletes run one at a time. If one throws, the people removed before it stay removed
			// and the list is not reloaded.
			foreach (var r in selected)
				await repo.DeletePersonAsync(r.Person.Id);
			await ReloadAsync();
			StatusLabel.Text = $"Removed {selected.Count} person(s).";
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
		}
	}

	private async void OnImportClicked(object sender, EventArgs e)
	{
		try
		{
			var picked = await FileUpload.PickFileAsync("csv");
			if (picked is null) return;
			var repo = await _repositoryProvider.GetRepositoryAsync();
			// people.csv: groups are created, people are updated by name and birth date or added.
			var result = await PeopleImport.ImportAsync(await File.ReadAllTextAsync(picked.FullPath), repo);
			await ReloadAsync();
			// Each import error is appended on its own line after the counts.
			StatusLabel.Text = $"Imported from {picked.FileName}: {result.Created} new, {result.Updated} updated, {result.GroupsCreated} new group(s)."
				+ string.Concat(result.Errors.Select(e => "\n" + e));
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
		}
	}
}
