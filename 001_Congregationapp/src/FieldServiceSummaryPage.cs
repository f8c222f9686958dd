/*
 * Lets the user pick a report month and shows the S-1 totals for it in a grid. The grid is rebuilt
 * from all reports and people whenever the picker changes. On first appearance, setting the index
 * fires that change handler, which performs the first load. Printing builds HTML separately,
 * writes it to the cache folder, tries to convert it to PDF and opens whichever file resulted.
 * Failures are reported in the status label rather than in alerts.
 */
using System.Globalization;
using Congregation.App.Storage;
using Congregation.Core.Printing;
using Congregation.Core.Reporting;

namespace Congregation.App;

/// <summary>
/// Gyülekezeti összesítő (S-1): a hónap szántóföldi jelentéseinek összesítése kategóriánként, nyomtatással.
/// </summary>
public sealed class FieldServiceSummaryPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly Picker _monthPicker = new() { Title = "Hónap", WidthRequest = 220, HorizontalOptions = LayoutOptions.Start };
    private readonly Grid _table = new() { ColumnSpacing = 16, RowSpacing = 6 };
    private readonly Label _statusLabel = new() { FontSize = FontScale.Get(12.5), TextColor = Colors.Gray };

    public FieldServiceSummaryPage(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        Title = "Gyülekezeti összesítő (S-1)";
        _monthPicker.ItemsSource = ReportMonthItem.Recent(24);
        _monthPicker.ItemDisplayBinding = new Binding(nameof(ReportMonthItem.Label));
        // The handler is async void, so its errors are caught here and shown as status text.
        _monthPicker.SelectedIndexChanged += async (_, _) =>
        {
            try { await LoadAsync(); }
            catch (Exception ex) { _statusLabel.Text = "Hiba: " + ex.Message; }
        };
        var print = new Button { Text = "Nyomtatás", HorizontalOptions = LayoutOptions.Start };
        print.Clicked += OnPrintClicked;
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(20, 16),
                Spacing = 14,
                Children = { _monthPicker, _table, print, _statusLabel }
            }
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The reports of a month come in after it ends: the previous month is shown first.
        if (_monthPicker.SelectedIndex < 0)
            _monthPicker.SelectedIndex = 1;
    }

    private async Task LoadAsync()
    {
        // Nothing is loaded while no month is selected.
        if (_monthPicker.SelectedItem is not ReportMonthItem month)
            return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var people = await repo.GetAllPeopleAsync();
        var s = FieldServiceSummary.ComputeMonth(month.Year, month.Month, await repo.GetAllFieldServiceReportsAsync(),
            people.ToDictionary(p => p.Id));

        // Children and row definitions are cleared together because AddRow takes the next row
        // index from the row-definition count.
        _table.Children.Clear();
        _table.RowDefinitions.Clear();
        _statusLabel.Text = "";
        AddRow(true, "", "Jelentések", "Óra", "Bibliatanulmányozás");
        // Publishers show "—" for hours, unlike the pioneer rows.
        AddRow(false, "Hírnökök", N(s.Publishers.ReportCount), "—", N(s.Publishers.TotalBibleStudies));
        foreach (var (name, t) in new[] { ("Kisegítő úttörők", s.AuxiliaryPioneers), ("Általános úttörők", s.RegularPioneers), ("Különleges úttörők", s.SpecialPioneers) })
            AddRow(false, name, N(t.ReportCount), N(t.TotalHours), N(t.TotalBibleStudies));
        // The bold total row takes its figures straight from the summary rather than adding up the
        // rows above.
        AddRow(true, "Összesen", N(s.PublishersReporting), N(s.TotalHours), N(s.TotalBibleStudies));
    }

    /// <summary>
    /// Formats the same way whatever the device culture is.
    /// </summary>
    private static string N(int n) => n.ToString(CultureInfo.InvariantCulture);

    private void AddRow(bool bold, params string[] cells)
    {
        // The row index is the count before adding. The header lands at 0, Publishers at 1, the
        // three pioneer rows at 2–4 and the total at 5.
        int row = _table.RowDefinitions.Count;
        _table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int c = 0; c < cells.Length; c++)
            _table.Add(new Label { Text = cells[c], FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, FontSize = FontScale.Get(14) }, c, row);
    }

    /// <summary>Writes the printer's HTML; opens a PDF where one can be made, else the HTML.</summary>
    private async void OnPrintClicked(object? sender, EventArgs e)
    {
        if (_monthPicker.SelectedItem is not ReportMonthItem month)
            return;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            string html = await FieldServiceSummaryPrinter.BuildHtmlAsync(repo, month.Year, month.Month);
            // Year and month are zero-padded. Year 987 and month 3 give "s1-osszesito-0987-03".
            string baseName = $"s1-osszesito-{month.Year:D4}-{month.Month:D2}";
            // The names are fixed per month, so reprinting the same month overwrites the earlier
            // cached files.
            string htmlPath = Path.Combine(FileSystem.Current.CacheDirectory, baseName + ".html");
            string pdfPath = Path.Combine(FileSystem.Current.CacheDirectory, baseName + ".pdf");
            await File.WriteAllTextAsync(htmlPath, html, System.Text.Encoding.UTF8);
            // A false result means no PDF was produced, and the HTML file is opened instead.
            bool pdf = await PdfExporter.HtmlToPdfAsync(htmlPath, pdfPath);
            await Launcher.Default.OpenAsync(new OpenFileRequest(Title, new ReadOnlyFile(pdf ? pdfPath : htmlPath)));
            // The status text tells the user whether to print from the PDF or from the browser.
            _statusLabel.Text = pdf ? "PDF elkészült és megnyitva." : "Megnyitva a böngészőben — nyomtatás a böngészőből.";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Hiba: " + ex.Message;
        }
    }
}
