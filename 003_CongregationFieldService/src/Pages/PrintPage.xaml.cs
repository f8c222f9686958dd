using Congregation.FieldService.Printing;
using Congregation.FieldService.Storage;

namespace Congregation.FieldService.Pages;

public partial class PrintPage : ContentPage
{
	/// <summary>
	/// Each handler opens its own Database from this provider and disposes it when done; no
	/// connection is held across awaits.
	/// </summary>
	private readonly FieldServiceRepositoryProvider _repositoryProvider;

	private readonly IHtmlPrinter _printer;

	private readonly AppSettings _settings;

	private Picker? _anchorPicker;

	/// <summary>
	/// Collaborators come from the caller; the constructor only stores them before building the
	/// XAML controls.
	/// </summary>
	public PrintPage(FieldServiceRepositoryProvider repositoryProvider, IHtmlPrinter printer, AppSettings settings)
	{
		_repositoryProvider = repositoryProvider;
		_printer = printer;
		_settings = settings;
		InitializeComponent();
	}

	/// <summary>
	/// The report list and option controls are rebuilt every time the page appears, so list
	/// selection and picker choices start over on each visit.
	/// </summary>
	protected override void OnAppearing()
	{
		base.OnAppearing();
		BuildOptions();
	}

	/// <summary>
	/// Mirrors the single CollectionView selection onto each row's IsSelected flag and clears any
	/// earlier status text.
	/// </summary>
	private void OnReportSelected(object? sender, SelectionChangedEventArgs e)
	{
		StatusLabel.Text = string.Empty;
		foreach (ReportRow item in ReportsList.ItemsSource)
		{
			item.IsSelected = e.CurrentSelection.Contains(item);
		}
	}

	private void BuildOptions()
	{
		ReportsList.ItemsSource = new List<ReportRow>
		{
			new ReportRow("Field Service Schedule"),
			new ReportRow("Publisher Directory"),
			new ReportRow("Meeting Assignments"),
			new ReportRow("Street Address Labels"),
			new ReportRow("Call Backs"),
			new ReportRow("Return Visits"),
			new ReportRow("Placements"),
			new ReportRow("Placement Visits"),
			new ReportRow("Meeting Attendance"),
			new ReportRow("Ministry Records")
		};
		BuildFieldScheduleOptions();
	}

	/// <summary>
	/// Rebuilds the option rows from scratch, so repeated appearances never stack duplicate
	/// controls in OptionsContainer.
	/// </summary>
	private void BuildFieldScheduleOptions()
	{
		OptionsContainer.Children.Clear();

		HorizontalStackLayout anchorRow = new HorizontalStackLayout
		{
			Spacing = 8
		};
		Label anchorLabel = new Label
		{
			Text = "Anchor week",
			VerticalOptions = LayoutOptions.Center
		};
		Picker anchorPicker = new Picker();
		// Assigned before RebuildWeeks, which returns early while _anchorPicker is still null.
		_anchorPicker = anchorPicker;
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
			Text = "Number of weeks",
			VerticalOptions = LayoutOptions.Center
		};
		// Stepper starts from the saved ScheduleWeeks setting; moving it never writes that setting
		// back.
		Stepper countStepper = new Stepper
		{
			Minimum = 1.0,
			Maximum = 8.0,
			Increment = 1.0,
			Value = _settings.ScheduleWeeks
		};
		Label countValue = new Label
		{
			Text = _settings.ScheduleWeeks.ToString(),
			VerticalOptions = LayoutOptions.Center
		};
		// Rebuilding keeps the previous anchor week if it is still listed; the label shows the
		// stepper value truncated to an int.
		countStepper.ValueChanged += delegate
		{
			RebuildWeeks();
			countValue.Text = ((int)countStepper.Value).ToString();
		};
		countRow.Children.Add(countLabel);
		countRow.Children.Add(countStepper);
		countRow.Children.Add(countValue);
		OptionsContainer.Children.Add(countRow);

		HorizontalStackLayout signatureRow = new HorizontalStackLayout
		{
			Spacing = 8
		};
		// This Database is not disposed here; the preferences object keeps it and writes each
		// checkbox change through it later.
		Database db = _repositoryProvider.Open();
		SchedulePreferences schedulePreferences = new SchedulePreferences(db);
		CheckBox signatureCheckBox = new CheckBox
		{
			IsChecked = schedulePreferences.IncludeCoordinatorSignatureFields()
		};
		signatureCheckBox.CheckedChanged += delegate(object? s, CheckedChangedEventArgs e)
		{
			schedulePreferences.SetIncludeCoordinatorSignatureFields(e.Value);
		};
		Label signatureLabel = new Label
		{
			Text = "Include coordinator signature fields",
			VerticalOptions = LayoutOptions.Center
		};
		signatureRow.Children.Add(signatureCheckBox);
		signatureRow.Children.Add(signatureLabel);
		OptionsContainer.Children.Add(signatureRow);

		HorizontalStackLayout daySignatureRow = new HorizontalStackLayout
		{
			Spacing = 8
		};
		CheckBox daySignatureCheckBox = new CheckBox
		{
			IsChecked = schedulePreferences.IncludeDayCoordinatorSignatureFields()
		};
		daySignatureCheckBox.CheckedChanged += delegate(object? s, CheckedChangedEventArgs e)
		{
			schedulePreferences.SetIncludeDayCoordinatorSignatureFields(e.Value);
		};
		Label daySignatureLabel = new Label
		{
			Text = "Include day coordinator signature fields",
			VerticalOptions = LayoutOptions.Center
		};
		daySignatureRow.Children.Add(daySignatureCheckBox);
		daySignatureRow.Children.Add(daySignatureLabel);
		OptionsContainer.Children.Add(daySignatureRow);

		HorizontalStackLayout dayNameRow = new HorizontalStackLayout
		{
			Spacing = 8
		};
		CheckBox dayNameCheckBox = new CheckBox
		{
			IsChecked = schedulePreferences.IncludeDayNameInDayDetails()
		};
		dayNameCheckBox.CheckedChanged += delegate(object? s, CheckedChangedEventArgs e)
		{
			schedulePreferences.SetIncludeDayNameInDayDetails(e.Value);
		};
		Label dayNameLabel = new Label
		{
			Text = "Include day name in Day Assignment Details",
			VerticalOptions = LayoutOptions.Center
		};
		dayNameRow.Children.Add(dayNameCheckBox);
		dayNameRow.Children.Add(dayNameLabel);
		OptionsContainer.Children.Add(dayNameRow);
	}

	/// <summary>
	/// Does nothing until the anchor picker exists. Always lists four eligible Mondays, whatever
	/// the stepper says.
	/// </summary>
	private void RebuildWeeks()
	{
		Picker? picker = _anchorPicker;
		if (picker == null)
		{
			return;
		}
		SelectableWeek? previous = picker.SelectedItem as SelectableWeek;
		DateOnly[] mondays = ScheduleExportService.EligibleWeeks(4);
		List<SelectableWeek> list = new List<SelectableWeek>();
		foreach (DateOnly monday in mondays)
		{
			list.Add(new SelectableWeek(monday));
		}
		picker.ItemsSource = list;
		picker.ItemDisplayBinding = new Binding("Label");
		// Matches on Monday rather than object identity because every rebuild creates new
		// SelectableWeek instances.
		SelectableWeek? match = ((previous == null) ? null : list.FirstOrDefault((SelectableWeek w) => w.Monday == previous.Monday));
		// Falls back to the first listed week, or null when no week is eligible.
		picker.SelectedItem = match ?? list.FirstOrDefault();
	}

	/// <summary>
	/// async void event handler: exceptions are caught inside so none escape to the UI thread.
	/// </summary>
	private async void OnPrintClicked(object? sender, EventArgs e)
	{
		string? reportName = null;
		if (ReportsList.SelectedItem is ReportRow reportRow)
		{
			reportName = reportRow.Name;
		}
		if (string.IsNullOrEmpty(reportName))
		{
			StatusLabel.Text = "Select a report first";
		}
		else
		{
			StatusLabel.Text = "Sending to printer";
			// Both buttons stay disabled until the finally block, so a second print or preview
			// cannot start meanwhile.
			PrintButton.IsEnabled = false;
			PreviewButton.IsEnabled = false;
			try
			{
				// HTML is built on a worker thread with its own connection; only the Print call
				// runs back on the UI thread.
				Task<(string Html, string Name)> task = Task.Run(delegate
				{
					using Database db = _repositoryProvider.Open();
					string fieldServiceHtml = FieldServiceHtmlBuilder.Build(db, reportName);
					return (Html: fieldServiceHtml, Name: reportName);
				});
				(string Html, string Name) result = await task;
				string item = result.Html;
				string item2 = result.Name;
				_printer.Print(item, item2);
				StatusLabel.Text = "Printed";
			}
			catch (Exception ex)
			{
				// Any failure in building or printing only shows up as the status text.
				StatusLabel.Text = ex.Message;
			}
			finally
			{
				PrintButton.IsEnabled = true;
				PreviewButton.IsEnabled = true;
			}
		}
	}

	private async void OnPreviewClicked(object? sender, EventArgs e)
	{
		string? reportName = null;
		if (ReportsList.SelectedItem is ReportRow reportRow)
		{
			reportName = reportRow.Name;
		}
		if (string.IsNullOrEmpty(reportName))
		{
			StatusLabel.Text = "Select a report first";
		}
		else
		{
			StatusLabel.Text = "";
			PrintButton.IsEnabled = false;
			PreviewButton.IsEnabled = false;
			try
			{
				Task<string> task = Task.Run(delegate
				{
					using Database db = _repositoryProvider.Open();
					return FieldServiceHtmlBuilder.Build(db, reportName);
				});
				string item = await task;
				string reportName2 = reportName;
				// The preview receives the same printer so printing can happen from the preview
				// page.
				PreviewPage preview = new PreviewPage(item, reportName2, _printer, delegate
				{
				});
				await Navigation.PushAsync(preview);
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
}
