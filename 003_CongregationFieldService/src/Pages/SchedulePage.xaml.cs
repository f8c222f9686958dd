using Congregation.Core.Entities;
using Congregation.FieldService.Printing;
using Congregation.FieldService.Storage;

namespace Congregation.FieldService.Pages;

public partial class SchedulePage : ContentPage
{
	private readonly FieldServiceRepositoryProvider _repositoryProvider;

	private ScheduleRowView? _selected;

	public SchedulePage(FieldServiceRepositoryProvider repositoryProvider)
	{
		_repositoryProvider = repositoryProvider;
		InitializeComponent();
	}

	/// <summary>
	/// The report list and option controls are rebuilt every time the page appears, so list
	/// selection and picker choices start over on each visit.
	/// </summary>
	protected override async void OnAppearing()
	{
		base.OnAppearing();
		LoadAndRender();
	}

	private void OnRowSelected(object? sender, SelectionChangedEventArgs e)
	{
		StatusLabel.Text = string.Empty;
		_selected = e.CurrentSelection.FirstOrDefault() as ScheduleRowView;
		foreach (ScheduleRowView row in ScheduleList.ItemsSource)
		{
			row.IsSelected = e.CurrentSelection.Contains(row);
		}
		// Edit is offered only for a selected week whose Status is null or empty.
		bool flag = _selected != null && (_selected.Status == "" || _selected.Status == null);
		EditButton.IsVisible=flag;
	}

	private async void OnEditTimesClicked(object? sender, EventArgs e)
	{
		DaySlotTimes? record=null;
		if (_selected == null)
		{
			StatusLabel.Text = "Select a week first";
			return;
		}
		// Seven consecutive dates starting at the selected week's Monday, e.g. Monday 3rd through
		// Sunday 9th.
		DateOnly[] weekDates = new DateOnly[7]
		{
			_selected.Week.Monday,
			_selected.Week.Monday.AddDays(1),
			_selected.Week.Monday.AddDays(2),
			_selected.Week.Monday.AddDays(3),
			_selected.Week.Monday.AddDays(4),
			_selected.Week.Monday.AddDays(5),
			_selected.Week.Monday.AddDays(6)
		};
		DaySlotTimesEditPage page;
		try
		{
			using (Database db = _repositoryProvider.Open())
			{
				DaySlotTimesRepository daySlotTimesRepository = new DaySlotTimesRepository(db);
				// The connection is closed before the edit page is pushed, so none stays open
				// while the user edits.
				page = new DaySlotTimesEditPage(daySlotTimesRepository.Load(weekDates));
			}
			await Navigation.PushAsync(page);
			// A cancelled edit page faults this task, so cancelling lands in the catch and only
			// sets status text.
			record = await page.Result;
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
			return;
		}
		// Nothing is saved when the page returns no record.
		if (record == null)
		{
			return;
		}
		try
		{
			using (Database db2 = _repositoryProvider.Open())
			{
				new DaySlotTimesRepository(db2).Save(record);
			}
			LoadAndRender();
		}
		catch (Exception ex2)
		{
			StatusLabel.Text = ex2.Message;
		}
	}

	private async void OnAutoAssignClicked(object? sender, EventArgs e)
	{
		if (_selected == null)
		{
			StatusLabel.Text = "Select a week first";
			return;
		}
		PersonScheduleGenerator personScheduleGenerator;
		try
		{
			StatusLabel.Text = "Generating schedule...";
			using (Database db = _repositoryProvider.Open())
			{
				string? json = null;
				personScheduleGenerator = new PersonScheduleGenerator(db);
				DateOnly monday = _selected.Week.Monday;
				bool preferSamePlacesPreviousWeek = false;
				bool includeManualSoFar = true;
				bool preserveCoordinatorSlots = true;
				// Regenerates with previously used places ignored but manual entries and
				// coordinator slots kept.
				PersonScheduleGenerator.GenerationResult generationResult = personScheduleGenerator.Regenerate(monday, preferSamePlacesPreviousWeek, includeManualSoFar, preserveCoordinatorSlots);
				Week? weekByMonday = new WeekRepository(db).GetWeekByMonday(_selected.Week.Monday);
				if (weekByMonday != null)
				{
					// Export only happens when the week row exists after regeneration; otherwise
					// no file is shared.
					json = new PersonScheduleGenerator(db).ExportJson(weekByMonday.UniqueWeekId);
				}
				StatusLabel.Text = BuildMessage(generationResult);
				string? itemJson = json;
				if (!string.IsNullOrWhiteSpace(itemJson))
				{
					await DisplayAlert("Share", "Schedule generated. WhatsApp will open to share the file with your Publishers in a Field Service Group if the group is active and reachable (if not, shares with All Contacts in WhatsApp).\nRemember to remove any Active Publishers not involved in Field Service!", "OK");
					// The file name carries the Monday as yyyyMMdd, so regenerating the same week
					// overwrites the cached file.
					string filePath = Path.Combine(FileSystem.CacheDirectory, $"FieldService_{monday:yyyyMMdd}.json");
					File.WriteAllText(filePath, itemJson);
					await Share.Default.RequestAsync(new ShareFileRequest
					{
						Title = "Field Service JSON",
						File = new ShareFile(filePath, "application/json"),
						PresentationSourceBounds = DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.Idiom == DeviceIdiom.Tablet ? new Rect(0.0, 20.0, 0.0, 0.0) : default(Rect)
					});
				}
			}
			LoadAndRender();
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
		}
	}

	private async void OnEditClicked(object? sender, EventArgs e)
	{
		if (_selected == null)
		{
			return;
		}
		List<SelectableWeek> weeks = new List<SelectableWeek>();
		UnavailabilityEditPage.EditResult? editResult;
		try
		{
			UnavailabilityEditPage page;
			using (Database db = _repositoryProvider.Open())
			{
				PersonRepository personRepository = new PersonRepository(db);
				// Only weeks on or after the current Monday are passed on; this falls back to
				// today's week start when the database has no current week.
				SelectableWeek? currentWeek = ScheduleExportService.CurrentWeekFromDb(db, true);
				DateOnly currentMonday = currentWeek?.Monday ?? DateTime.Now.AsWeekBeginDate();
				weeks.AddRange(from m in ScheduleExportService.EligibleWeeks()
					select new SelectableWeek(m) into w
					where w.Monday >= currentMonday
					select w);
				page = new UnavailabilityEditPage(personRepository.GetPeople());
			}
			await Navigation.PushAsync(page);
			editResult = await page.Result;
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
			return;
		}
		if (editResult == null)
		{
			return;
		}
		try
		{
			using (Database db2 = _repositoryProvider.Open())
			{
				// The chosen range is applied against the week list captured before the edit page
				// opened.
				new UnavailabilityRepository(db2).ApplyChanges(weeks, editResult);
			}
			LoadAndRender();
		}
		catch (Exception ex2)
		{
			StatusLabel.Text = ex2.Message;
		}
	}
}
