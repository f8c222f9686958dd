using Congregation.FieldService.Scheduling;
using Congregation.FieldService.Storage;

namespace Congregation.FieldService.Pages;

public partial class SchedulePage : ContentPage
{
	private readonly FieldServiceRepositoryProvider _repositoryProvider;

	private FieldServiceSchedule? _schedule;
	private ScheduleRowView? _selected;
	/// <summary>
	/// Set while the auto-assign options page is open: the page's reappearance after it is not reloaded,
	/// since the run reloads it once its writes are done (the reappearance may come before or after).
	/// </summary>
	private bool _busy;

	public SchedulePage(FieldServiceRepositoryProvider repositoryProvider)
	{
		_repositoryProvider = repositoryProvider;
		InitializeComponent();
	}

	/// <summary>
	/// The schedule is rebuilt every time the page appears (also when an edit page closes), so the
	/// list selection starts over on each visit.
	/// </summary>
	protected override async void OnAppearing()
	{
		base.OnAppearing();
		if (_busy)
			_busy = false;
		else
			await LoadAndRender();
	}

	private async Task LoadAndRender()
	{
		try
		{
			var repository = await _repositoryProvider.GetRepositoryAsync();
			_schedule = await FieldServiceSchedule.LoadAsync(repository, DateOnly.FromDateTime(DateTime.Today), TimeOnly.FromDateTime(DateTime.Now));
			_selected = null;
			EditButton.IsVisible = false;
			ScheduleList.ItemsSource = _schedule.Rows.Select(r => new ScheduleRowView(r)).ToList();
			StatusLabel.Text = _schedule.Times.Count == 0
				? "Nincsenek heti időpontok: állítsd be őket (Edit Day Slot Times)."
				: $"{_schedule.Rows.Count} alkalom";
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
		}
	}

	private void OnRowSelected(object? sender, SelectionChangedEventArgs e)
	{
		StatusLabel.Text = string.Empty;
		_selected = e.CurrentSelection.FirstOrDefault() as ScheduleRowView;
		// Edit is offered only for a selected meeting, not for a visit notice.
		EditButton.IsVisible = _selected is { IsOccurrence: true };
	}

	/// <summary>
	/// The weekly meeting times are kept on their own page.
	/// </summary>
	private async void OnEditTimesClicked(object? sender, EventArgs e)
	{
		try
		{
			await Shell.Current.GoToAsync("//meetingtimes");
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
		}
	}

	private async void OnAutoAssignClicked(object? sender, EventArgs e)
	{
		if (_schedule == null)
			return;
		// The page reappears when the options page closes; it is reloaded here, once the run is written.
		_busy = true;
		try
		{
			var page = new AutoAssignPage(_schedule.Conductors.Count, _schedule.Hosts.Count, _schedule.Technicians.Count, _selected?.Row.Date);
			await Navigation.PushModalAsync(page);
			var options = await page.Result;
			var result = options == null ? null : await AutoAssignRunner.RunAsync(_schedule, options);
			await LoadAndRender();
			if (result != null)
				StatusLabel.Text = $"{result.MonthLabel}: {result.Assigned} alkalom beosztva, {result.Skipped} hely üresen maradt.";
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
		}
	}

	private async void OnEditClicked(object? sender, EventArgs e)
	{
		if (_schedule == null || _selected == null)
			return;
		await Navigation.PushModalAsync(new OccurrenceEditPage(_schedule, _selected.Row, _schedule.OccurrenceOf(_selected.Row) ?? default));
	}
}
