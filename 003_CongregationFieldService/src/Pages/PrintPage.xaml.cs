/*
 * Lets the user pick one of four printable sheets, shows that sheet's options, and sends the
 * generated HTML to a printer or a preview. Choosing a row in ReportsList fills OptionsContainer
 * with controls that write into page fields: the checkboxes, the week and visit pickers, and the
 * Monday and visit lists. BuildAsync later reads those same fields to call the matching printer
 * class. RunAsync wraps the build and the print or preview call and reports the outcome or any
 * error in StatusLabel. A sheet's options must have been built before BuildAsync, or its week or
 * visit data does not exist yet.
 */
using Congregation.Core.Entities;
using Congregation.Core.Printing;
using Congregation.FieldService.Printing;
using Congregation.FieldService.Storage;

namespace Congregation.FieldService.Pages;

public partial class PrintPage : ContentPage
{
	/// <summary>
	/// A repository is fetched from this provider each time visits are listed and each time a sheet
	/// is built.
	/// </summary>
	private readonly FieldServiceRepositoryProvider _repositoryProvider;

	private readonly IHtmlPrinter _printer;

	private readonly AppSettings _settings;

	/// <summary>
	/// Set when the field schedule options are built; its SelectedIndex is used as an index into
	/// _mondays.
	/// </summary>
	private Picker? _anchorPicker;

	/// <summary>
	/// Kept parallel to the anchor picker's items, so picker entry i is _mondays[i].
	/// </summary>
	private List<DateOnly> _mondays = [];

	/// <summary>
	/// Created once per page and re-added to OptionsContainer whenever their sheet is chosen, so
	/// their checked state carries across selections; the summary and meeting-time boxes start
	/// checked.
	/// </summary>
	private readonly CheckBox _landscape = new(), _withPrivileges = new(), _withSummary = new() { IsChecked = true },
		_includeInactive = new(), _withMeetingTimes = new() { IsChecked = true };

	/// <summary>
	/// Entry i of this picker corresponds to _visits[i].
	/// </summary>
	private Picker? _visitPicker;

	private List<CongregationEvent> _visits = [];

	public PrintPage(FieldServiceRepositoryProvider repositoryProvider, IHtmlPrinter printer, AppSettings settings)
	{
		_repositoryProvider = repositoryProvider;
		_printer = printer;
		_settings = settings;
		InitializeComponent();
	}

	/// <summary>
	/// The report list is rebuilt every time the page appears, so the selection and the options
	/// start over on each visit.
	/// </summary>
	protected override void OnAppearing()
	{
		base.OnAppearing();
		BuildOptions();
	}

	/// <summary>
	/// Shows the options of the chosen sheet and clears any earlier status text.
	/// </summary>
	private async void OnReportSelected(object? sender, SelectionChangedEventArgs e)
	{
		StatusLabel.Text = string.Empty;
		OptionsContainer.Children.Clear();
		try
		{
			// A null selection, such as the one BuildOptions sets, matches no case and leaves the
			// options area empty.
			switch ((e.CurrentSelection.FirstOrDefault() as ReportRow)?.Report)
			{
				case PrintReport.FieldSchedule:
					BuildFieldScheduleOptions();
					break;
				case PrintReport.Groups:
					AddCheck(_withPrivileges, "Kiváltságokkal");
					AddCheck(_withSummary, "Összesítéssel");
					AddCheck(_includeInactive, "Inaktívakkal együtt");
					break;
				case PrintReport.CircuitOverseer:
					// Reads visits from the repository; a failure there lands in the catch below
					// and its message is shown.
					await BuildVisitOptionsAsync();
					break;
				case PrintReport.PublicWitnessing:
					AddCheck(_withMeetingTimes, "A csoportok összejövetel-időpontjaival");
					break;
			}
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
		}
	}

	private void BuildOptions()
	{
		// The selection is cleared and the old option controls removed before the rows are
		// replaced, so no stale options stay on screen.
		ReportsList.SelectedItem = null;
		OptionsContainer.Children.Clear();
		ReportsList.ItemsSource = new List<ReportRow>
		{
			new(PrintReport.FieldSchedule, "Szolgálati beosztás", "A szántóföldi összejövetelek hetenként"),
			new(PrintReport.Groups, "Szolgálati csoportok", "Csoportonként a tagok"),
			new(PrintReport.CircuitOverseer, "Körzetfelvigyázói látogatás", "A látogatás szolgálati terve"),
			new(PrintReport.PublicWitnessing, "Közterületi tanúskodás", "Csoportonként a közterületi tanúskodók"),
		};
	}

	/// <summary>
	/// Puts an existing checkbox next to its caption in a new row. Callers clear OptionsContainer
	/// first, so the same checkbox instance is not added twice.
	/// </summary>
	private void AddCheck(CheckBox check, string text) =>
		OptionsContainer.Children.Add(new HorizontalStackLayout
		{
			Spacing = 8,
			Children = { check, new Label { Text = text, VerticalOptions = LayoutOptions.Center } }
		});

	/// <summary>
	/// Rebuilds the option rows from scratch, so repeated selections never stack duplicate
	/// controls in OptionsContainer.
	/// </summary>
	private void BuildFieldScheduleOptions()
	{
		HorizontalStackLayout anchorRow = new HorizontalStackLayout
		{
			Spacing = 8
		};
		Label anchorLabel = new Label
		{
			Text = "Kezdő hét",
			VerticalOptions = LayoutOptions.Center
		};
		Picker anchorPicker = new Picker();
		_anchorPicker = anchorPicker;
		// The picker is stored in the field before this call because RebuildWeeks does nothing
		// while _anchorPicker is null.
		RebuildWeeks();
		anchorRow.Children.Add(anchorLabel);
		anchorRow.Children.Add(anchorPicker);
		OptionsContainer.Children.Add(anchorRow);

		HorizontalStackLayout countRow = new HorizontalStackLayout
		{
			Spacing = 8
		};
		Label countLabel = new Label
		{
			Text = "Hetek száma",
			VerticalOptions = LayoutOptions.Center
		};
		// Starts from the saved ScheduleWeeks setting and writes each change back.
		Picker countPicker = new Picker
		{
			ItemsSource = Enumerable.Range(1, 8).Select(n => n.ToString()).ToList(),
			SelectedIndex = _settings.ScheduleWeeks - 1
		};
		// The picker lists 1 to 8 weeks, so ScheduleWeeks 3 selects index 2, and choosing index 5
		// saves 6.
		countPicker.SelectedIndexChanged += delegate
		{
			// An index of -1 means nothing is selected; it is skipped so the setting is never
			// written as 0.
			if (countPicker.SelectedIndex >= 0)
				_settings.ScheduleWeeks = countPicker.SelectedIndex + 1;
		};
		countRow.Children.Add(countLabel);
		countRow.Children.Add(countPicker);
		OptionsContainer.Children.Add(countRow);
		AddCheck(_landscape, "Fekvő tájolás");
	}

	/// <summary>
	/// Lists the Mondays from four weeks back to twelve ahead; the current week is chosen.
	/// </summary>
	private void RebuildWeeks()
	{
		Picker? picker = _anchorPicker;
		if (picker == null)
		{
			return;
		}
		var today = DateOnly.FromDateTime(DateTime.Today);
		var monday = WeekPublishState.MondayOf(today);
		// Offsets -4 through 12 give 17 Mondays, so index 4 is offset 0, the current week's
		// Monday.
		_mondays = [.. Enumerable.Range(-4, 17).Select(w => monday.AddDays(7 * w))];
		picker.ItemsSource = _mondays.Select(m => m.ToString("yyyy.MM.dd.")).ToList();
		picker.SelectedIndex = 4;
	}

	private async Task BuildVisitOptionsAsync()
	{
		var repository = await _repositoryProvider.GetRepositoryAsync();
		// Sorted newest first, so the default index 0 picks the latest visit.
		_visits = [.. (await repository.GetAllCongregationEventsAsync())
			.Where(v => v.Type == CongregationEventType.CircuitOverseerVisit)
			.OrderByDescending(v => v.StartDate)];
		_visitPicker = new Picker
		{
			ItemsSource = _visits.Select(v => $"{v.StartDate:yyyy.MM.dd.} {v.CircuitOverseerName}").ToList(),
			SelectedIndex = _visits.Count > 0 ? 0 : -1
		};
		OptionsContainer.Children.Add(new HorizontalStackLayout
		{
			Spacing = 8,
			Children = { new Label { Text = "Látogatás", VerticalOptions = LayoutOptions.Center }, _visitPicker }
		});
	}

	/// <summary>
	/// The chosen sheet's HTML with its options; null (and a status text) when nothing is chosen.
	/// </summary>
	private async Task<(string Html, string Name, bool Landscape)?> BuildAsync()
	{
		if (ReportsList.SelectedItem is not ReportRow reportRow)
		{
			StatusLabel.Text = "Előbb válassz egy nyomtatványt";
			return null;
		}
		var repository = await _repositoryProvider.GetRepositoryAsync();
		switch (reportRow.Report)
		{
			case PrintReport.FieldSchedule:
				// Math.Max turns an index of -1 into the first entry. Example: anchor index 2 (two
				// weeks back) and ScheduleWeeks 3 give the Mondays at offsets -2, -1 and 0.
				var first = _mondays[Math.Max(0, _anchorPicker?.SelectedIndex ?? 0)];
				var weeks = Enumerable.Range(0, _settings.ScheduleWeeks).Select(w => first.AddDays(7 * w)).ToList();
				// Returns the HTML, the row title as the job name, and the landscape flag; the
				// other sheets are always portrait.
				return (await FieldServiceSchedulePrinter.BuildHtmlAsync(repository, weeks, _landscape.IsChecked), reportRow.Title, _landscape.IsChecked);
			case PrintReport.Groups:
				return (await FieldServiceGroupsPrinter.BuildHtmlAsync(repository, withPrivileges: _withPrivileges.IsChecked, withSummary: _withSummary.IsChecked, includeInactive: _includeInactive.IsChecked), reportRow.Title, false);
			case PrintReport.CircuitOverseer:
				// The pattern binds index only when the picker exists and its index is not
				// negative.
				if (_visitPicker?.SelectedIndex is not (>= 0 and var index))
				{
					StatusLabel.Text = "Nincs kiválasztott látogatás";
					return null;
				}
				var visit = _visits[index];
				// A visit without an end date is printed as a single day.
				return (await CircuitOverseerFieldSchedulePrinter.BuildHtmlAsync(repository, visit.StartDate, visit.EndDate ?? visit.StartDate), reportRow.Title, false);
			// PublicWitnessing is the only remaining row, so it falls to the default branch.
			default:
				return (await GroupsSheetPrinter.BuildHtmlAsync(repository, _withMeetingTimes.IsChecked), reportRow.Title, false);
		}
	}

	private async void OnPrintClicked(object? sender, EventArgs e) => await RunAsync(print: true);

	private async void OnPreviewClicked(object? sender, EventArgs e) => await RunAsync(print: false);

	private async Task RunAsync(bool print)
	{
		// Both buttons stay disabled for the whole run so a second click cannot start an
		// overlapping job. The finally block enables them again after an early return or an
		// exception too.
		PrintButton.IsEnabled = false;
		PreviewButton.IsEnabled = false;
		try
		{
			if (await BuildAsync() is not { } job)
				return;
			// A preview clears the status line, while printing shows progress text.
			StatusLabel.Text = print ? "Nyomtatás…" : "";
			var done = print
				? await _printer.PrintAsync(job.Html, job.Name, job.Landscape)
				: await _printer.PreviewAsync(job.Html, job.Name, job.Landscape);
			// A false result from the printer shows the failure text for both printing and
			// preview.
			StatusLabel.Text = done ? (print ? "Elküldve a nyomtatóra" : "Előnézet megnyitva") : "A nyomtatás nem sikerült";
		}
		catch (Exception ex)
		{
			StatusLabel.Text = ex.Message;
		}
		finally
		{
			PrintButton.IsEnabled = true;
			PreviewButton.IsEnabled = true;
		}
	}
}
