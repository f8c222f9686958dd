/*
 * Shows a congregation's monthly field-service statistics. BuildMonthList fills a list of 36
 * months. Selecting one stores its year and month in fields, loads all people and reports from the
 * repository, summarizes that month and rebuilds a category table plus the publisher-activity
 * counters. The print handler reads the same two fields, builds HTML for that month and writes it
 * to the cache directory. It then opens a converted PDF, or the HTML when conversion reports
 * failure.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Printing;
using Congregation.Core.Reporting;
using Congregation.Core.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Congregation.App;

/// <summary>
/// Gyülekezeti szántóföldi szolgálati kimutatás (havi).
/// </summary>
public partial class FieldServiceStatisticsPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Year and month of the selected list item. They are zero until a month is selected, and both
    /// LoadAsync and OnPrintClicked read them.
    /// </summary>
    private int _year;
    private int _month;

    /// <summary>
    /// Indexed by month number minus one, so January is element zero.
    /// </summary>
    private static readonly string[] HungarianMonths =
        { "január", "február", "március", "április", "május", "június", "július", "augusztus", "szeptember", "október", "november", "december" };

    /// <summary>Kék kategórianév [wwdoc]: rgb(41,106,219).</summary>
    private static readonly Color CategoryBlue = Color.FromRgb(41, 106, 219);

    public FieldServiceStatisticsPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        // The list is filled here, before the page appears, so OnAppearing has items to choose a
        // default from.
        BuildMonthList();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // A default is picked only when nothing is selected yet, so returning to the page keeps
        // the earlier choice. The current month is preferred, otherwise the first (newest) item.
        if (MonthsList.SelectedItem is null &&
            MonthsList.ItemsSource is IReadOnlyList<ReportMonthItem> months && months.Count > 0)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            MonthsList.SelectedItem =
                months.FirstOrDefault(m => m.Year == today.Year && m.Month == today.Month) ?? months[0];
        }
    }

    private void BuildMonthList()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The newest entry is August 1 of the year ServiceYear.FromMonth returns for today, and
        // the list counts back from there.
        int currentServiceYear = ServiceYear.FromMonth(today.Year, today.Month);
        var newestStart = new DateOnly(currentServiceYear, 8, 1);

        var list = new List<ReportMonthItem>(36);
        // Example: a newest start of August in year Y gives "Y. augusztus", "Y. július" and so on,
        // down to "(Y-3). szeptember" as the 36th item.
        for (int monthsBack = 0; monthsBack < 36; monthsBack++)
        {
            var d = newestStart.AddMonths(-monthsBack);
            list.Add(new ReportMonthItem(d.Year, d.Month, $"{d.Year}. {HungarianMonths[d.Month - 1]}"));
        }
        MonthsList.ItemsSource = list;
    }

    /// <summary>
    /// async void event handler: an exception thrown in LoadAsync is caught here and shown on
    /// StatusLabel.
    /// </summary>
    private async void OnMonthSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Deselection or an item of another type returns early and leaves the stored year, month
        // and table unchanged.
        if (e.CurrentSelection.FirstOrDefault() is not ReportMonthItem item)
        {
            return;
        }
        _year = item.Year;
        _month = item.Month;
        MonthTitleLabel.Text = item.Label;
        // A previous error message is cleared before the new load starts.
        StatusLabel.Text = string.Empty;
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba: " + ex.Message;
        }
    }

    private async Task LoadAsync()
    {
        ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync();
        var people = await repo.GetAllPeopleAsync();
        // ToDictionary throws on duplicate person Ids. That exception reaches the catch in
        // OnMonthSelected and appears on StatusLabel.
        var byId = people.ToDictionary(p => p.Id);
        var allReports = await repo.GetAllFieldServiceReportsAsync();

        // Both computations receive the full report list and filter by _year and _month
        // themselves.
        MonthlySummary summary = FieldServiceSummary.ComputeMonth(_year, _month, allReports, byId);
        PublisherActivity activity =
            FieldServiceSummary.ComputePublisherActivity(_year, _month, allReports, people, 6);

        BuildTable(summary);
        // Counters are formatted with the invariant culture, like every number in the table.
        ActiveLabel.Text = activity.Active.ToString(System.Globalization.CultureInfo.InvariantCulture);
        IrregularLabel.Text = activity.Irregular.ToString(System.Globalization.CultureInfo.InvariantCulture);
        InactiveLabel.Text = activity.Inactive.ToString(System.Globalization.CultureInfo.InvariantCulture);
        NewlyInactiveLabel.Text = activity.NewlyInactive.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ReactivatedLabel.Text = activity.Reactivated.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void BuildTable(MonthlySummary s)
    {
        // Clearing first keeps rows from piling up when the user switches between months.
        TableHost.Children.Clear();
        TableHost.Children.Add(Row("Típus", "Jelentések száma", "Óra", "Bibliatanulmányozások", header: true));
        TableHost.Children.Add(Separator());

        // Publishers pass hours: false, so their hours cell shows a dash even though the totals
        // carry TotalHours.
        TableHost.Children.Add(CategoryRow("Hírnökök", s.Publishers, hours: false));
        TableHost.Children.Add(CategoryRow("Kisegítő úttörők", s.AuxiliaryPioneers, hours: true));
        TableHost.Children.Add(CategoryRow("Általános úttörők", s.RegularPioneers, hours: true));
        TableHost.Children.Add(CategoryRow("Különleges úttörők", s.SpecialPioneers, hours: true));
        // These two rows are fixed text in grey and do not come from the summary.
        TableHost.Children.Add(Row("Szántóföldi misszionáriusok", "0", "0", "0", grey: true));
        TableHost.Children.Add(Row("Közvetlen a fiókhivatalnak jelent", "0", "—", "—", grey: true));

        TableHost.Children.Add(Separator());
        // The report total adds only the four computed categories, so the fixed grey rows add
        // nothing. Hours and studies are taken straight from the summary's totals rather than
        // summed here.
        int totalReports = s.Publishers.ReportCount + s.AuxiliaryPioneers.ReportCount
            + s.RegularPioneers.ReportCount + s.SpecialPioneers.ReportCount;
        TableHost.Children.Add(Row("Összesen",
            totalReports.ToString(System.Globalization.CultureInfo.InvariantCulture),
            s.TotalHours.ToString(System.Globalization.CultureInfo.InvariantCulture),
            s.TotalBibleStudies.ToString(System.Globalization.CultureInfo.InvariantCulture),
            header: true));
    }

    private View CategoryRow(string name, CategoryTotals t, bool hours) =>
        Row(name,
            t.ReportCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            hours ? t.TotalHours.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—",
            t.TotalBibleStudies.ToString(System.Globalization.CultureInfo.InvariantCulture),
            categoryName: true);

    /// <summary>
    /// Grey overrides every other color. A name cell is blue only for category rows, and bold for
    /// header or category rows, while data cells are bold only in header rows. Only the first
    /// column stretches, and the other three have fixed widths.
    /// </summary>
    private View Row(string type, string reports, string hours, string studies,
        bool header = false, bool categoryName = false, bool grey = false)
    {
        // The theme is read when the row is built, so existing rows keep their colors after a
        // theme change until the table is rebuilt.
        Color textColor = Dark ? Color.FromArgb("#DDD") : Color.FromArgb("#222");
        Color nameColor = grey
            ? Colors.Gray
            : (header ? textColor : (categoryName ? CategoryBlue : textColor));
        Color dataColor = grey ? Colors.Gray : textColor;
        FontAttributes nameFa = (header || categoryName) ? FontAttributes.Bold : FontAttributes.None;
        FontAttributes dataFa = header ? FontAttributes.Bold : FontAttributes.None;

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = new GridLength(270) },
                new ColumnDefinition { Width = new GridLength(190) },
                new ColumnDefinition { Width = new GridLength(360) },
            },
            Padding = new Thickness(4, 8),
            ColumnSpacing = 16,
        };
        grid.Add(Cell(type, nameFa, nameColor), 0, 0);
        grid.Add(Cell(reports, dataFa, dataColor), 1, 0);
        grid.Add(Cell(hours, dataFa, dataColor), 2, 0);
        grid.Add(Cell(studies, dataFa, dataColor), 3, 0);
        return grid;
    }

    private static Label Cell(string text, FontAttributes fa, Color color) => new()
    {
        Text = text,
        FontSize = FontScale.Get(14),
        FontAttributes = fa,
        TextColor = color,
        VerticalOptions = LayoutOptions.Center,
        HorizontalTextAlignment = TextAlignment.Start,
        LineBreakMode = LineBreakMode.NoWrap,
    };

    /// <summary>
    /// Like Row, this picks its color from the theme at creation time.
    /// </summary>
    private static BoxView Separator() => new()
    {
        HeightRequest = 1,
        Color = Application.Current?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#33506A") : Color.FromArgb("#C9D6E2"),
    };

    private static bool Dark => Application.Current?.RequestedTheme == AppTheme.Dark;

    private async void OnPrintClicked(object sender, EventArgs e)
    {
        // The button stays disabled while the export runs, and the finally block enables it again
        // after success or failure.
        PrintButton.IsEnabled = false;
        StatusLabel.Text = "Készül…";
        try
        {
            ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync();
            string html = await FieldServiceSummaryPrinter.BuildHtmlAsync(repo, _year, _month);
            // The month is padded to two digits and the year to four. For example, month 3 gives
            // "-03", so printing the same month again reuses the same file names.
            string baseName = $"szantofoldi-kimutatas-{_year:D4}-{_month:D2}";
            string htmlPath = Path.Combine(FileSystem.Current.CacheDirectory, baseName + ".html");
            string pdfPath = Path.Combine(FileSystem.Current.CacheDirectory, baseName + ".pdf");
            // The HTML is written before conversion because the exporter reads from htmlPath and
            // the fallback opens that file. WriteAllTextAsync replaces any earlier copy.
            await File.WriteAllTextAsync(htmlPath, html, System.Text.Encoding.UTF8);

            // Elsősorban valódi PDF; csak hiba esetén tartalék a nyomtatóbarát HTML
            // megnyitása böngészőben.
            if (await PdfExporter.HtmlToPdfAsync(htmlPath, pdfPath))
            {
                // A successful conversion opens the PDF file instead of the HTML.
                await Launcher.Default.OpenAsync(new OpenFileRequest("Gyülekezeti kimutatás (PDF)", new ReadOnlyFile(pdfPath)));
                StatusLabel.Text = "PDF elkészült és megnyitva.";
            }
            else
            {
                // When conversion returns false, the HTML file is opened so it can be printed or
                // saved from the browser.
                await Launcher.Default.OpenAsync(new OpenFileRequest("Gyülekezeti kimutatás", new ReadOnlyFile(htmlPath)));
                StatusLabel.Text = "Megnyitva a böngészőben — nyomtatás / PDF a böngészőből.";
            }
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba: " + ex.Message;
        }
        finally
        {
            PrintButton.IsEnabled = true;
        }
    }
}
