/*
 * Builds a print page where a category picker fills a list of report rows, tapping a row builds an
 * options panel for that report, and the Preview and PDF buttons turn the choices into an HTML
 * document. Option values live in page fields that survive switching between reports. The controls
 * that edit them are rebuilt on each selection and write back through change handlers. BuildAsync
 * reads those fields to pick a printer class and a file base name. RunAsync then writes the HTML
 * to the cache folder and tries, in order, a native PDF, the printer's preview or print dialog,
 * and finally opening the HTML file.
 */
using Congregation.App.Printing;
using Congregation.App.Storage;
using System.IO;
using Congregation.Core.Printing;

namespace Congregation.App;

/// <summary>
/// Nyomtatványok — baloldali lista + jobboldali kitöltő panel. Mindegyikből
/// előnézet / PDF a meglévő HTML nyomtatási vázon.
/// </summary>
public partial class PrintPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly IHtmlPrinter _htmlPrinter;
    /// <summary>
    /// Each report row paired with its Border so SelectReport can recolour the chosen one; cleared
    /// and refilled whenever the category changes.
    /// </summary>
    private readonly List<(PrintReport Report, Border Row)> _rows = [];

    /// <summary>
    /// The report whose options are shown; null when nothing is chosen, and RunAsync then does
    /// nothing.
    /// </summary>
    private PrintReport? _selected;
    /// <summary>
    /// Week start for the weekly report; kept across report switches and moved only in 7-day steps,
    /// so it keeps the weekday it started on.
    /// </summary>
    private DateOnly _weekStart;
    /// <summary>
    /// References to the weekly options' controls; SelectReport nulls them whenever the panel is
    /// rebuilt, and WeekCount treats a null picker as one week.
    /// </summary>
    private Picker? _weekCountPicker;
    private Label? _weekLabel;
    /// <summary>
    /// Year and month for the "s1" report, defaulting to the current month.
    /// </summary>
    private int _year, _month;
    private Picker? _yearPicker, _monthPicker;
    /// <summary>
    /// These flags are shared by the people-list, groups and field-groups reports, so a tick set on
    /// one of them shows up on the others.
    /// </summary>
    private bool _includeInactive;
    private bool _withPrivileges = true, _withSummary = true;
    private int _ovYear, _ovMonth;
    private bool _withFieldService = true, _withAddress = true, _ovLandscape;
    /// <summary>
    /// One entry per Monday of the chosen month together with its checkbox; BuildAsync reads the
    /// ticks straight from the checkboxes rather than from a stored flag.
    /// </summary>
    private readonly List<(DateOnly Week, CheckBox Check)> _ovWeeks = [];
    /// <summary>
    /// Month range for "cong-events"; the from part resolves to the 1st of its month and the to
    /// part to the last day of its month.
    /// </summary>
    private int _rangeFromYear, _rangeFromMonth, _rangeToYear, _rangeToMonth;
    private int _attYear, _s10Year;
    private AttendancePrinter.Mode _attMode;
    /// <summary>
    /// Orientation actually handed to the printer; BuildAsync writes it on each run and RunAsync
    /// reads it afterwards, so it only means something after a build.
    /// </summary>
    private bool _effectiveLandscape;
    private VerticalStackLayout? _ovWeeksContainer;
    /// <summary>
    /// Static so it can be set before this page instance appears; OnAppearing reads it and resets
    /// it so it takes effect only once.
    /// </summary>
    public static string? PendingSourceRoute { get; set; }
    private int _fsYear, _fsMonth;
    private bool _fsLandscape;
    private VerticalStackLayout? _fsWeeksContainer;
    private readonly List<(DateOnly Week, CheckBox Check)> _fsWeeks = [];

    public PrintPage(CongregationRepositoryProvider repositoryProvider, IHtmlPrinter htmlPrinter)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _htmlPrinter = htmlPrinter;

        // The week start begins at the value WeeklyProgramPrinter.MondayOf returns for today.
        _weekStart = WeeklyProgramPrinter.MondayOf(DateOnly.FromDateTime(DateTime.Today));
        var today = DateOnly.FromDateTime(DateTime.Today);
        _year = today.Year;
        _month = today.Month;
        _ovYear = today.Year;
        _ovMonth = today.Month;
        _fsYear = today.Year;
        _fsMonth = today.Month;
        // Years for "attendance" and "s10" are the later year of a period starting in September:
        // in September or later of year Y the value is Y+1, shown by the year pickers as "Y/Y+1";
        // before September it stays Y.
        _attYear = today.Month >= 9 ? today.Year + 1 : today.Year;
        _s10Year = _attYear;
        _rangeFromYear = today.Year;
        _rangeFromMonth = today.Month;
        // The default range spans six months: the first of this month plus five months, e.g.
        // starting in month 10 the end is month 3 of the next year; only year and month are kept.
        var end = new DateOnly(today.Year, today.Month, 1).AddMonths(5);
        _rangeToYear = end.Year;
        _rangeToMonth = end.Month;

        // The picker index doubles as the index into PrintCatalog.Categories, which
        // OnCategoryChanged relies on.
        CategoryPicker.ItemsSource = PrintCatalog.Categories.Select(c => c.Title).ToList();
    }

    // A pending route picks the category and is cleared at once; without one
    // the current category is kept and its report list rebuilt.
    protected override void OnAppearing()
    {
        base.OnAppearing();
        var index = PrintCatalog.IndexForRoute(PendingSourceRoute);
        PendingSourceRoute = null;
        if (index < 0)
        {
            // Before any selection the picker index is -1, so the first category is taken.
            index = CategoryPicker.SelectedIndex >= 0 ? CategoryPicker.SelectedIndex : 0;
        }

        if (CategoryPicker.SelectedIndex == index)
        {
            OnCategoryChanged(null, EventArgs.Empty);   // same category is re-selected as well
        }
        else
        {
            CategoryPicker.SelectedIndex = index;       // OnCategoryChanged fires via SelectedIndexChanged
        }
    }

    // ------------------------------------------------------------------ lista

    private void OnCategoryChanged(object? sender, EventArgs e)
    {
        var index = CategoryPicker.SelectedIndex;
        // Guards against -1 (no selection) and an index past the end of the catalog.
        if (index < 0 || index >= PrintCatalog.Categories.Count)
        {
            return;
        }

        // Old rows are dropped first because BuildReportRow appends to _rows; SelectReport(null)
        // then empties the options panel and hides the actions.
        _rows.Clear();
        ReportList.Children.Clear();
        SelectReport(null);

        foreach (var report in PrintCatalog.Categories[index].Reports)
        {
            ReportList.Children.Add(BuildReportRow(report));
        }
    }

    private Border BuildReportRow(PrintReport report)
    {
        // Colours are chosen from the theme when the row is built, so a theme change shows only
        // after the list is rebuilt.
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        var label = new Label
        {
            Text = report.Available ? report.Title : report.Title + "  ·  hamarosan",
            FontSize = FontScale.Get(14.5),
            VerticalOptions = LayoutOptions.Center,
            TextColor = report.Available
                ? (dark ? Color.FromArgb("#EDEDED") : Color.FromArgb("#222222"))
                : Color.FromArgb("#9AA0A6"),
        };

        var border = new Border
        {
            Content = label,
            Padding = new Thickness(10, 9),
            StrokeThickness = 0,
            BackgroundColor = Colors.Transparent,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }
        };
        // Unavailable reports stay tappable; SelectReport then shows SoonNote instead of building
        // options.
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => SelectReport(report);
        border.GestureRecognizers.Add(tap);
        _rows.Add((report, border));
        return border;
    }

    private void SelectReport(PrintReport? report)
    {
        _selected = report;

        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        // Highlights the row whose report equals the selection (compared with ==) and clears every
        // other; with null no row is highlighted.
        foreach (var (r, row) in _rows)
        {
            row.BackgroundColor = r == report
                ? (dark ? Color.FromArgb("#2E3A46") : Color.FromArgb("#DCEEF4"))
                : Colors.Transparent;
        }

        // The options panel is rebuilt from scratch on every selection, while the option values
        // stored in fields are kept.
        OptionsContainer.Children.Clear();
        _weekCountPicker = null;
        _weekLabel = null;
        _yearPicker = null;
        _monthPicker = null;

        StatusLabel.Text = string.Empty;

        // With no report, only a prompt is shown and both the actions panel and the note are
        // hidden.
        if (report is null)
        {
            SelectedTitle.Text = "Válassz egy riportot a bal oldali listából.";
            ActionsPanel.IsVisible = false;
            SoonNote.IsVisible = false;
            return;
        }

        SelectedTitle.Text = report.Title;
        if (!report.Available)
        {
            ActionsPanel.IsVisible = false;
            SoonNote.IsVisible = true;
            return;
        }

        SoonNote.IsVisible = false;
        ActionsPanel.IsVisible = true;
        BuildOptions(report.Options);
    }

    /// <summary>
    /// Index i holds month i+1; month pickers map SelectedIndex + 1 to a month number and month - 1
    /// back to an index.
    /// </summary>
    private static readonly string[] MonthNames =
    [
        "január", "február", "március", "április", "május", "június",
        "július", "augusztus", "szeptember", "október", "november", "december"
    ];

    /// <summary>
    /// Week-count picker labels paired with the number of weeks passed to BuildMultiWeekHtmlAsync;
    /// WeekCount looks them up by picker index.
    /// </summary>
    private static readonly (string Label, int Weeks)[] WeekOptions =
    [
        ("1 hét — álló A4", 1),
        ("2 hét — fektetett A4", 2),
        ("4 hét — fektetett A4", 4)
    ];

    private void BuildOptions(PrintOptionKind kind)
    {
        // Dispatches on the report's option kind; a kind with no case leaves the options panel
        // empty while the actions stay visible.
        switch (kind)
        {
            case PrintOptionKind.Weekly:
                BuildWeeklyOptions();
                break;
            case PrintOptionKind.Monthly:
                BuildMonthlyOptions();
                break;
            case PrintOptionKind.People:
                BuildPeopleOptions();
                break;
            case PrintOptionKind.WeeklyOverview:
                BuildWeeklyOverviewOptions();
                break;
            case PrintOptionKind.FieldGroups:
                BuildFieldGroupsOptions();
                break;
            case PrintOptionKind.MonthRange:
                BuildMonthRangeOptions();
                break;
            case PrintOptionKind.Attendance:
                BuildAttendanceOptions();
                break;
            case PrintOptionKind.AnalysisYear:
                BuildAnalysisOptions();
                break;
            case PrintOptionKind.FieldSchedule:
                BuildFieldScheduleOptions();
                break;
        }
    }

    private void BuildAttendanceOptions()
    {
        // Five years, newest first, around the stored year: for stored Y the list is Y+1, Y, Y-1,
        // Y-2, Y-3, so IndexOf always finds Y at index 1, and each entry is shown as
        // "previous/this" year. The window is recomputed from the stored value every time the
        // panel is rebuilt.
        var years = Enumerable.Range(_attYear - 3, 5).Reverse().ToList();
        var yearPicker = new Picker
        {
            FontSize = FontScale.Get(14),
            ItemsSource = years.Select(y => $"{y - 1}/{y}").ToList(),
        };
        yearPicker.SelectedIndex = Math.Max(0, years.IndexOf(_attYear));
        yearPicker.SelectedIndexChanged += (_, _) =>
        {
            if (yearPicker.SelectedIndex >= 0)
            {
                _attYear = years[yearPicker.SelectedIndex];
            }
        };

        // The picker order must match the order of AttendancePrinter.Mode, because the index is
        // cast directly to the mode and the mode back to an index.
        string[] modes = ["Kombinált", "Hét közbeni", "Hétvégi"];
        var modePicker = new Picker
        {
            FontSize = FontScale.Get(14),
            ItemsSource = modes.ToList(),
            SelectedIndex = (int)_attMode
        };
        modePicker.SelectedIndexChanged += (_, _) =>
        {
            if (modePicker.SelectedIndex >= 0)
            {
                _attMode = (AttendancePrinter.Mode)modePicker.SelectedIndex;
            }
        };

        OptionsContainer.Children.Add(new Label { Text = "Szolgálati év", FontSize = FontScale.Get(13.5), FontAttributes = FontAttributes.Bold });
        OptionsContainer.Children.Add(yearPicker);
        OptionsContainer.Children.Add(new Label { Text = "Összejövetelek", FontSize = FontScale.Get(13.5), FontAttributes = FontAttributes.Bold, Margin = new Thickness(0, 4, 0, 0) });
        OptionsContainer.Children.Add(modePicker);
    }

    private void BuildAnalysisOptions()
    {
        // Same five-year window as the attendance picker, built around the value stored for "s10",
        // which starts equal to the attendance year but is then tracked separately.
        var years = Enumerable.Range(_s10Year - 3, 5).Reverse().ToList();
        var yearPicker = new Picker
        {
            FontSize = FontScale.Get(14),
            ItemsSource = years.Select(y => $"{y - 1}/{y}").ToList(),
        };
        yearPicker.SelectedIndex = Math.Max(0, years.IndexOf(_s10Year));
        yearPicker.SelectedIndexChanged += (_, _) =>
        {
            if (yearPicker.SelectedIndex >= 0)
            {
                _s10Year = years[yearPicker.SelectedIndex];
            }
        };

        OptionsContainer.Children.Add(new Label { Text = "Szolgálati év", FontSize = FontScale.Get(13.5), FontAttributes = FontAttributes.Bold });
        OptionsContainer.Children.Add(yearPicker);
    }

    // Two year·month rows; the period runs to the end of the 'to' month.
    private void BuildMonthRangeOptions()
    {
        // Four years from last year to two years ahead, oldest first; both rows share this window.
        var years = Enumerable.Range(DateOnly.FromDateTime(DateTime.Today).Year - 1, 4).ToList();

        (Picker Year, Picker Month) Row(string label, int y, int mo, Action<int> setYear, Action<int> setMonth)
        {
            // Each row's year and month pickers write back through the supplied setters, so one
            // local function serves both ends of the range.
            var yp = new Picker { FontSize = FontScale.Get(14), ItemsSource = years.Select(v => v.ToString()).ToList() };
            yp.SelectedIndex = Math.Max(0, years.IndexOf(y));
            yp.SelectedIndexChanged += (_, _) => { if (yp.SelectedIndex >= 0) setYear(years[yp.SelectedIndex]); };
            var mp = new Picker { FontSize = FontScale.Get(14), ItemsSource = MonthNames.ToList(), SelectedIndex = mo - 1 };
            mp.SelectedIndexChanged += (_, _) => { if (mp.SelectedIndex >= 0) setMonth(mp.SelectedIndex + 1); };
            OptionsContainer.Children.Add(new Label { Text = label, FontSize = FontScale.Get(13.5), FontAttributes = FontAttributes.Bold });
            OptionsContainer.Children.Add(new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 8,
                Children = { With(yp, 0), With(mp, 1) },
            });
            return (yp, mp);
        }

        // The returned picker tuples are discarded; the setters alone carry the choices into the
        // fields.
        Row("Kezdete", _rangeFromYear, _rangeFromMonth, v => _rangeFromYear = v, v => _rangeFromMonth = v);
        Row("Vége", _rangeToYear, _rangeToMonth, v => _rangeToYear = v, v => _rangeToMonth = v);
    }

    private void BuildFieldGroupsOptions()
    {
        // The privilege and inactive flags are the same fields the people-list and groups reports
        // use, so ticks carry over between these reports.
        OptionsContainer.Children.Add(MakeCheckRow("Kiváltságokkal", _withPrivileges, v => _withPrivileges = v));
        OptionsContainer.Children.Add(MakeCheckRow("Összesítéssel", _withSummary, v => _withSummary = v));
        OptionsContainer.Children.Add(MakeCheckRow("Tétlenekkel együtt", _includeInactive, v => _includeInactive = v));
    }

    private void BuildWeeklyOverviewOptions()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Three years from last year to next, oldest first.
        var years = Enumerable.Range(today.Year - 1, 3).ToList();
        var yearPicker = new Picker
        {
            FontSize = FontScale.Get(14),
            ItemsSource = years.Select(y => y.ToString()).ToList(),
        };
        yearPicker.SelectedIndex = Math.Max(0, years.IndexOf(_ovYear));
        yearPicker.SelectedIndexChanged += (_, _) =>
        {
            if (yearPicker.SelectedIndex >= 0)
            {
                _ovYear = years[yearPicker.SelectedIndex];
                // Changing year or month rebuilds the week checkboxes, which resets every tick to
                // checked.
                RebuildOverviewWeeks();
            }
        };
        var monthPicker = new Picker
        {
            FontSize = FontScale.Get(14),
            ItemsSource = MonthNames.ToList(),
            SelectedIndex = _ovMonth - 1
        };
        monthPicker.SelectedIndexChanged += (_, _) =>
        {
            if (monthPicker.SelectedIndex >= 0)
            {
                _ovMonth = monthPicker.SelectedIndex + 1;
                RebuildOverviewWeeks();
            }
        };

        OptionsContainer.Children.Add(new Label { Text = "Időszak", FontSize = FontScale.Get(13.5), FontAttributes = FontAttributes.Bold });
        OptionsContainer.Children.Add(new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8,
            Children = { With(yearPicker, 0), With(monthPicker, 1) }
        });
        OptionsContainer.Children.Add(new Label { Text = "Hetek", FontSize = FontScale.Get(13.5), FontAttributes = FontAttributes.Bold, Margin = new Thickness(0, 4, 0, 0) });
        // The container must exist before RebuildOverviewWeeks runs, since that method returns
        // early while it is null.
        _ovWeeksContainer = new VerticalStackLayout { Spacing = 2 };
        OptionsContainer.Children.Add(_ovWeeksContainer);
        RebuildOverviewWeeks();
        OptionsContainer.Children.Add(MakeCheckRow("Szántóföldi összejövetelekkel", _withFieldService, v => _withFieldService = v));
        OptionsContainer.Children.Add(MakeCheckRow("Címmel (szántóföldi helyszín)", _withAddress, v => _withAddress = v));
        // This tick is passed to the printer and also becomes the orientation RunAsync uses for
        // this report.
        OptionsContainer.Children.Add(MakeCheckRow("Fektetett (több hét egy lapon)", _ovLandscape, v => _ovLandscape = v));
    }

    private void BuildFieldScheduleOptions()
    {
        // Mirrors the weekly-overview options but stores into its own year, month, week list and
        // landscape fields, so the two reports keep separate choices.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var years = Enumerable.Range(today.Year - 1, 3).ToList();
        var yearPicker = new Picker
        {
            FontSize = FontScale.Get(14),
            ItemsSource = years.Select(y => y.ToString()).ToList(),
        };
        yearPicker.SelectedIndex = Math.Max(0, years.IndexOf(_fsYear));
        yearPicker.SelectedIndexChanged += (_, _) =>
        {
            if (yearPicker.SelectedIndex >= 0)
            {
                _fsYear = years[yearPicker.SelectedIndex];
                RebuildFieldScheduleWeeks();
            }
        };
        var monthPicker = new Picker { FontSize = FontScale.Get(14), ItemsSource = MonthNames.ToList(), SelectedIndex = _fsMonth - 1 };
        monthPicker.SelectedIndexChanged += (_, _) =>
        {
            if (monthPicker.SelectedIndex >= 0)
            {
                _fsMonth = monthPicker.SelectedIndex + 1;
                RebuildFieldScheduleWeeks();
            }
        };

        OptionsContainer.Children.Add(new Label { Text = "Időszak", FontSize = FontScale.Get(13.5), FontAttributes = FontAttributes.Bold });
        OptionsContainer.Children.Add(new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8,
            Children = { With(yearPicker, 0), With(monthPicker, 1) }
        });
        OptionsContainer.Children.Add(new Label { Text = "Hetek", FontSize = FontScale.Get(13.5), FontAttributes = FontAttributes.Bold, Margin = new Thickness(0, 4, 0, 0) });
        _fsWeeksContainer = new VerticalStackLayout { Spacing = 2 };
        OptionsContainer.Children.Add(_fsWeeksContainer);
        RebuildFieldScheduleWeeks();
        OptionsContainer.Children.Add(MakeCheckRow("Fektetett", _fsLandscape, v => _fsLandscape = v));
    }

    private void RebuildFieldScheduleWeeks()
    {
        if (_fsWeeksContainer is null)
        {
            return;
        }

        // The list and the rows are cleared together so each list entry keeps matching a visible
        // checkbox.
        _fsWeeks.Clear();
        _fsWeeksContainer.Children.Clear();

        // Walks every day of the month and keeps Mondays; every month has at least 28 days, so at
        // least four weeks are listed, e.g. a 31-day month starting on a Monday gives the 1st,
        // 8th, 15th, 22nd and 29th.
        var days = DateTime.DaysInMonth(_fsYear, _fsMonth);
        for (var day = 1; day <= days; day++)
        {
            var date = new DateOnly(_fsYear, _fsMonth, day);
            if (date.DayOfWeek != DayOfWeek.Monday)
            {
                continue;
            }

            var check = new CheckBox { IsChecked = true };
            // The label spans the Monday to six days later and may run into the next month; the
            // invariant culture keeps the numeric format independent of the device settings.
            var label = new Label
            {
                Text = date.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture)
                    + " – " + date.AddDays(6).ToString("MM. dd.", System.Globalization.CultureInfo.InvariantCulture),
                VerticalOptions = LayoutOptions.Center,
                FontSize = FontScale.Get(13.5),
            };
            // Tapping the label toggles the checkbox too, so the whole row acts as the toggle.
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => check.IsChecked = !check.IsChecked;
            label.GestureRecognizers.Add(tap);

            var row = new HorizontalStackLayout { Spacing = 6 };
            row.Children.Add(check);
            row.Children.Add(label);
            _fsWeeks.Add((date, check));
            _fsWeeksContainer.Children.Add(row);
        }
    }

    /// <summary>
    /// Sets the grid column on the view and returns it, so it can be placed inline in a Grid's
    /// Children initializer.
    /// </summary>
    private static View With(View v, int col) { Grid.SetColumn(v, col); return v; }

    // Monday checkboxes for the chosen month, ticked by default.
    private void RebuildOverviewWeeks()
    {
        // Does nothing until BuildWeeklyOverviewOptions has created the container; after that it
        // fills _ovWeeks by the same Monday walk the field-plan weeks use.
        if (_ovWeeksContainer is null)
        {
            return;
        }

        _ovWeeks.Clear();
        _ovWeeksContainer.Children.Clear();

        var days = DateTime.DaysInMonth(_ovYear, _ovMonth);
        for (var day = 1; day <= days; day++)
        {
            var date = new DateOnly(_ovYear, _ovMonth, day);
            if (date.DayOfWeek != DayOfWeek.Monday)
            {
                continue;
            }

            var check = new CheckBox { IsChecked = true };
            var label = new Label
            {
                Text = date.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture)
                    + " – " + date.AddDays(6).ToString("MM. dd.", System.Globalization.CultureInfo.InvariantCulture),
                VerticalOptions = LayoutOptions.Center,
                FontSize = FontScale.Get(13.5),
            };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => check.IsChecked = !check.IsChecked;
            label.GestureRecognizers.Add(tap);

            var row = new HorizontalStackLayout { Spacing = 6 };
            row.Children.Add(check);
            row.Children.Add(label);
            _ovWeeks.Add((date, check));
            _ovWeeksContainer.Children.Add(row);
        }
    }

    private void BuildPeopleOptions()
    {
        // Both ticks write into fields shared with the groups and field-groups reports.
        var privileges = MakeCheckRow("Kiváltságokkal (vén / úttörő stb.)", _withPrivileges, v => _withPrivileges = v);
        var inactive = MakeCheckRow("Tétlenekkel együtt", _includeInactive, v => _includeInactive = v);
        OptionsContainer.Children.Add(privileges);
        OptionsContainer.Children.Add(inactive);
    }

    private View MakeCheckRow(string label, bool initial, Action<bool> onChanged)
    {
        var check = new CheckBox { IsChecked = initial };
        // Forwards each change to the caller's setter, so the field follows the box without the
        // control being read later.
        check.CheckedChanged += (_, ev) => onChanged(ev.Value);
        var text = new Label
        {
            Text = label,
            VerticalOptions = LayoutOptions.Center,
            FontSize = FontScale.Get(14)
        };
        var tap = new TapGestureRecognizer();
        // Setting IsChecked from the label tap raises CheckedChanged, so the setter runs just as
        // it does for a direct click.
        tap.Tapped += (_, _) => check.IsChecked = !check.IsChecked;
        text.GestureRecognizers.Add(tap);
        var row = new HorizontalStackLayout { Spacing = 6 };
        row.Children.Add(check);
        row.Children.Add(text);
        return row;
    }

    private void BuildWeeklyOptions()
    {
        _weekLabel = new Label
        {
            FontSize = FontScale.Get(16),
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center,
            TextColor = Color.FromArgb("#2E8B57")
        };

        var prev = new Button
        {
            Text = "◀",
            WidthRequest = 46,
            HeightRequest = 36,
            FontSize = FontScale.Get(14),
            BackgroundColor = Color.FromArgb("#2E8B57"),
            TextColor = Colors.White,
            Padding = 0
        };
        var next = new Button
        {
            Text = "▶",
            WidthRequest = 46,
            HeightRequest = 36,
            FontSize = FontScale.Get(14),
            BackgroundColor = Color.FromArgb("#2E8B57"),
            TextColor = Colors.White,
            Padding = 0
        };
        // Steps the shared week start by whole weeks and refreshes the label; the value outlives
        // this panel.
        prev.Clicked += (_, _) => { _weekStart = _weekStart.AddDays(-7); UpdateWeekLabel(); };
        next.Clicked += (_, _) => { _weekStart = _weekStart.AddDays(7); UpdateWeekLabel(); };

        var nav = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        Grid.SetColumn(prev, 0);
        Grid.SetColumn(_weekLabel, 1);
        Grid.SetColumn(next, 2);
        nav.Children.Add(prev);
        nav.Children.Add(_weekLabel);
        nav.Children.Add(next);

        // Always starts at the first option, one week, each time the panel is built; the chosen
        // count is not kept in a field.
        _weekCountPicker = new Picker
        {
            FontSize = FontScale.Get(14),
            ItemsSource = WeekOptions.Select(o => o.Label).ToList(),
            SelectedIndex = 0
        };

        OptionsContainer.Children.Add(new Label { Text = "Hét:", FontSize = FontScale.Get(13.5), FontAttributes = FontAttributes.Bold });
        OptionsContainer.Children.Add(nav);
        OptionsContainer.Children.Add(new Label { Text = "Hány hét egy lapra:", FontSize = FontScale.Get(13.5), Margin = new Thickness(0, 4, 0, 0) });
        OptionsContainer.Children.Add(_weekCountPicker);

        // Fills the label now, since neither button has been pressed yet.
        UpdateWeekLabel();
    }

    private void UpdateWeekLabel()
    {
        // Skips the update when no weekly panel is showing.
        if (_weekLabel is not null)
        {
            _weekLabel.Text = WeeklyProgramPrinter.WeekLabel(_weekStart);
        }
    }

    /// <summary>
    /// The lifted comparison is false when the picker reference is null, giving 1; otherwise the
    /// selected index picks the week count, e.g. index 2 gives 4.
    /// </summary>
    private int WeekCount =>
        _weekCountPicker?.SelectedIndex >= 0
            ? WeekOptions[_weekCountPicker.SelectedIndex].Weeks
            : 1;

    private void BuildMonthlyOptions()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Four years, newest first: this year and the three before it; no future year is offered.
        var years = Enumerable.Range(today.Year - 3, 4).Reverse().ToList();

        _yearPicker = new Picker
        {
            FontSize = FontScale.Get(14),
            ItemsSource = years.Select(y => y.ToString()).ToList(),
        };
        _yearPicker.SelectedIndex = Math.Max(0, years.IndexOf(_year));
        _yearPicker.SelectedIndexChanged += (_, _) =>
        {
            if (_yearPicker.SelectedIndex >= 0)
            {
                _year = years[_yearPicker.SelectedIndex];
            }
        };

        _monthPicker = new Picker
        {
            FontSize = FontScale.Get(14),
            ItemsSource = MonthNames.ToList(),
            SelectedIndex = _month - 1
        };
        _monthPicker.SelectedIndexChanged += (_, _) =>
        {
            if (_monthPicker.SelectedIndex >= 0)
            {
                _month = _monthPicker.SelectedIndex + 1;
            }
        };

        OptionsContainer.Children.Add(new Label { Text = "Év:", FontSize = FontScale.Get(13.5), FontAttributes = FontAttributes.Bold });
        OptionsContainer.Children.Add(_yearPicker);
        OptionsContainer.Children.Add(new Label { Text = "Hónap:", FontSize = FontScale.Get(13.5), Margin = new Thickness(0, 4, 0, 0) });
        OptionsContainer.Children.Add(_monthPicker);
    }

    // ------------------------------------------------------------------ build

    // Pure HTML build — preview and PDF both call this.
    private async Task<(string Html, string BaseName)?> BuildAsync(Congregation.Core.Storage.ICongregationRepository repo)
    {
        // HTML landscape instructions come from the chosen report; the Field groups
        // print is always landscape.
        _effectiveLandscape = _selected?.Landscape ?? false;

        // Switches on the report id string; an id with no case returns null, which RunAsync
        // reports as not yet available.
        switch (_selected?.Id)
        {
            case "weekly":
            {
                // The base name carries the start date and the week count, e.g. a 2-week print
                // ends in "-2het".
                var weeks = WeekCount;
                var html = await WeeklyProgramPrinter.BuildMultiWeekHtmlAsync(repo, _weekStart, weeks);
                return (html, $"programterv-{_weekStart:yyyy-MM-dd}-{weeks}het");
            }
            case "s1":
            {
                var html = await FieldServiceSummaryPrinter.BuildHtmlAsync(repo, _year, _month);
                // The month is zero-padded, so month 3 gives "-03".
                return (html, $"gyulekezeti-osszesito-{_year}-{_month:D2}");
            }
            case "people-list":
            {
                var html = await PeopleListPrinter.BuildHtmlAsync(repo, _withPrivileges, _includeInactive);
                return (html, "szemelyek-listaja");
            }
            case "groups":
            {
                var html = await GroupsListPrinter.BuildHtmlAsync(repo, _withPrivileges, _includeInactive);
                return (html, "szolgalati-csoportok");
            }
            case "field-groups":
            {
                // Overrides the orientation set above from the report's Landscape flag.
                _effectiveLandscape = true;
                var html = await FieldServiceGroupsPrinter.BuildHtmlAsync(repo, _withPrivileges, _withSummary, _includeInactive);
                return (html, "szantofoldi-csoportok");
            }
            case "cong-roles":
            {
                var html = await CongregationRolesPrinter.BuildHtmlAsync(repo);
                return (html, "gyulekezeti-feladatok");
            }
            case "permissions":
            {
                var html = await UserPermissionsPrinter.BuildHtmlAsync(repo);
                return (html, "felhasznalo-jogosultsagai");
            }
            case "cong-events":
            {
                var from = new DateOnly(_rangeFromYear, _rangeFromMonth, 1);
                // The end date takes the last day from DaysInMonth, e.g. February of a leap year
                // gives the 29th; the base name carries only the starting year and month.
                var to = new DateOnly(_rangeToYear, _rangeToMonth, DateTime.DaysInMonth(_rangeToYear, _rangeToMonth));
                var html = await CongregationEventsPrinter.BuildHtmlAsync(repo, from, to);
                return (html, $"gyulekezeti-esemenyek-{_rangeFromYear}-{_rangeFromMonth:D2}");
            }
            case "weekly-overview":
            {
                // Only ticked weeks, sorted; when none is ticked every listed week is used, so the
                // printer always gets at least four weeks.
                var picked = _ovWeeks.Where(x => x.Check.IsChecked).Select(x => x.Week).OrderBy(x => x).ToList();
                if (picked.Count == 0)
                {
                    picked = _ovWeeks.Select(x => x.Week).ToList();
                }

                // The user's landscape tick replaces the catalog orientation for both the HTML and
                // the later printer call.
                _effectiveLandscape = _ovLandscape;
                var html = await WeeklyOverviewPrinter.BuildHtmlAsync(repo, picked, _withFieldService, _withAddress, _ovLandscape);
                return (html, $"heti-program-attekinto-{_ovYear}-{_ovMonth:D2}");
            }
            case "pt-schedule":
            {
                var html = await PublicTalkSchedulePrinter.BuildHtmlAsync(repo);
                return (html, "nyilvanos-eloadasok-beosztas");
            }
            case "terr-record":
            {
                var html = await TerritoryRecordPrinter.BuildHtmlAsync(repo);
                return (html, "terulet-nyilvantarto-lap-s13");
            }
            case "attendance":
            {
                var html = await AttendancePrinter.BuildHtmlAsync(repo, _attYear, _attMode);
                return (html, $"osszejoveteli-letszam-{_attYear}");
            }
            case "s10":
            {
                var html = await AnalysisReportPrinter.BuildHtmlAsync(repo, _s10Year);
                return (html, $"gyulekezeti-elemzo-jelentes-{_s10Year}");
            }
            case "field-plan":
            {
                // Same tick handling as the weekly overview, read from the field-plan checkboxes.
                var picked = _fsWeeks.Where(x => x.Check.IsChecked).Select(x => x.Week).OrderBy(x => x).ToList();
                if (picked.Count == 0)
                {
                    picked = _fsWeeks.Select(x => x.Week).ToList();
                }

                _effectiveLandscape = _fsLandscape;
                var html = await FieldServiceSchedulePrinter.BuildHtmlAsync(repo, picked, _fsLandscape);
                return (html, $"szantofoldi-programterv-{_fsYear}-{_fsMonth:D2}");
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Both handlers are async void and funnel into RunAsync, whose try block catches errors so
    /// they surface in the status label.
    /// </summary>
    private async void OnPreview(object? sender, EventArgs e) => await RunAsync(preview: true);

    private async void OnSavePdf(object? sender, EventArgs e) => await RunAsync(preview: false);

    private async Task RunAsync(bool preview)
    {
        if (_selected is null)
        {
            return;
        }

        // Both buttons stay disabled during a run, so runs cannot overlap; the finally block
        // re-enables them on every exit path, including early returns and errors.
        PdfButton.IsEnabled = PreviewButton.IsEnabled = false;
        StatusLabel.Text = "Készül…";
        try
        {
            // The repository is fetched anew for each run and passed to BuildAsync.
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var built = await BuildAsync(repo);
            if (built is null)
            {
                StatusLabel.Text = "Ez a nyomtatvány még nem elérhető.";
                return;
            }

            var (html, baseName) = built.Value;
            // Files go to the app cache under the report's base name, so repeating a report with
            // the same choices overwrites the earlier files.
            var htmlPath = Path.Combine(FileSystem.Current.CacheDirectory, baseName + ".html");
            await File.WriteAllTextAsync(htmlPath, html, System.Text.Encoding.UTF8);
            var pdfPath = Path.Combine(FileSystem.Current.CacheDirectory, baseName + ".pdf");

            // 1) A native PDF rendition, where the platform can make one — open it.
            if (await PdfExporter.HtmlToPdfAsync(htmlPath, pdfPath))
            {
                // When the exporter reports success, the PDF is opened for both buttons; preview
                // and save differ only in the later fallbacks.
                await Launcher.Default.OpenAsync(new OpenFileRequest(
                    _selected.Title + " (PDF)",
                    new ReadOnlyFile(pdfPath)));
                StatusLabel.Text = "PDF elkészült és megnyitva.";
                return;
            }

            // 2) The printer's own preview, where it offers one.
            if (preview && _htmlPrinter.CanPreview)
            {
                // Uses the orientation BuildAsync settled on for this report.
                await _htmlPrinter.PreviewAsync(html, _selected.Title, _effectiveLandscape);
                StatusLabel.Text = "Előnézet megnyitva — a nézegetőből menthetsz vagy nyomtathatsz is.";
                return;
            }

            // 3) Save PDF... through the printer's own print / save dialog.
            if (!preview && _htmlPrinter.CanPrint)
            {
                // Same orientation as the preview path, set during the build.
                await _htmlPrinter.PrintAsync(html, _selected.Title, _effectiveLandscape);
                StatusLabel.Text = "Válaszd ki, hová mentsem a PDF-et (pl. Asztal / Fájlok) — onnan megnyitva kinyomtathatod.";
                return;
            }

            // 4) Fallback: open the HTML and let the viewer's own Print/PDF take over.
            await Launcher.Default.OpenAsync(new OpenFileRequest(
                _selected.Title,
                new ReadOnlyFile(htmlPath)));
            StatusLabel.Text = "Megnyitva — Ctrl+P / Cmd+P a nyomtatáshoz / PDF-hez.";
        }
        catch (Exception ex)
        {
            // Any failure, from the repository, a printer, file writing or the launcher, is shown
            // as its message instead of leaving the async void handlers.
            StatusLabel.Text = "Hiba: " + ex.Message;
        }
        finally
        {
            PdfButton.IsEnabled = PreviewButton.IsEnabled = true;
        }
    }
}
