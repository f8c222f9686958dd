using Congregation.FieldService.Storage;

namespace Congregation.FieldService.Pages;

public partial class PeoplePage
{
	/// <summary>
	/// Without a provider every handler returns early and the list stays as it was last loaded.
	/// </summary>
	private readonly FieldServiceRepositoryProvider _repositoryProvider;
	private readonly List<PersonRow> _rows = [];

	public PeoplePage(FieldServiceRepositoryProvider repositoryProvider)
	{
		_repositoryProvider = repositoryProvider;
		InitializeComponent();
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		if (_repositoryProvider.Has)
			_ = ReloadAsync();
	}

	private void OnSearchTextChanged(object sender, TextChangedEventArgs e) =>
		ApplyFilter(((Entry)sender).Text ?? "");

	/// <summary>
	/// Filtering only flips row visibility, so checked rows stay selected (and removable) while
	/// hidden by a search.
	/// </summary>
	private void ApplyFilter(string text)
	{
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
			// The editor sees the service groups as core entities, so each is copied field by
			// field here.
			if (!_repositoryProvider.Has) return;
			var repo = _repositoryProvider.Repositories;
			var fsGroups = await repo.ServiceGroups.ListAsync();
			var editor = new PersonEditPage(fsGroups.Select(g => new Congregation.Core.Entities.ServiceGroup(
				g.Id, g.ServiceGroupNumber, g.GroupName, g.RotationOrder, g.ReturnVisitLocation)).ToList());
			await Navigation.PushModalAsync(editor);
			// Completes with null on cancel or when the modal closes some other way, so nothing is
			// added then.
			var result = await editor.Result;
			if (result is not PersonEditPage.EditResult r) return;
			await repo.People.AddAsync(new Congregation.Core.Entities.Person(
				Guid.NewGuid(), r.Name, r.Address, r.GroupId, null));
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
			if (!_repositoryProvider.Has) return;
			var selected = _rows.Where(r => r.Selected).ToList();
			if (selected.Count == 0)
			{
				StatusLabel.Text = "Select people to remove.";
				return;
			}
			if (!await DisplayAlertAsync("Remove people", $"Remove {selected.Count} selected person(s)?", "Remove", "Cancel"))
				return;
			var repo = _repositoryProvider.Repositories;
			// Deletes run one at a time; if one throws, earlier ones stay deleted and the reload
			// is skipped.
			foreach (var r in selected)
				await repo.People.DeleteAsync(r.Person.Id);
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
			if (!_repositoryProvider.Has) return;
			var picked = await FileUpload.PickFileAsync("xlsx", "txt");
			if (picked is null) return;
			using var stream = await picked.OpenReadAsync();
			// Any name not ending in ".xlsx" (either case) is read as tab-separated text.
			var rows = picked.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
				? FieldService.Repositories.FieldServiceExchange.ParseXlsx(stream)
				: FieldService.Repositories.FieldServiceExchange.ParseTabText(stream);
			var repo = _repositoryProvider.Repositories;
			// Imported people get new ids and no group, so importing a file twice adds duplicates.
			var people = rows.Select(row => new Congregation.Core.Entities.Person(
				Guid.NewGuid(), row.Name, row.Address, null, null)).ToList();
			await repo.People.AddManyAsync(people);
			await ReloadAsync();
			StatusLabel.Text = $"Imported {people.Count} people from {picked.FileName}.";
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
		}
	}
}
