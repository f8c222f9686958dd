/*
 * Shows a modal month calendar and hands the picked date back to the caller through a task. The
 * constructor builds the weekday header once and draws the first month. RebuildDays redraws the
 * whole day grid whenever the month or the selection changes. Done, Cancel and the page
 * disappearing all end in Complete, which resolves the task only once.
 */
using System.Globalization;

namespace Congregation.App;

/// Egyszerű, natív-stílusú dátumválasztó oldal (modális). Hónapnavigáció, a mai nap
/// kiemelve; a hétvégi napokat (szombat, vasárnap) piros szöveg különbözteti meg.
public partial class CalendarModalPage : ContentPage
{
    /// <summary>
    /// Indexed by Month - 1, so January maps to index 0.
    /// </summary>
    private static readonly string[] MonthNames =
        ["január","február","március","április","május","június",
         "július","augusztus","szeptember","október","november","december"];
    /// <summary>
    /// Headers run Monday first, so columns 5 and 6 are Saturday and Sunday and get the red colour.
    /// </summary>
    private static readonly string[] WeekdayHeaders = ["H", "K", "Sze", "Cs", "P", "Szo", "V"];

    /// <summary>
    /// Resolved only in Complete; ShowAsync returns this task to the caller.
    /// </summary>
    private readonly TaskCompletionSource<DateOnly?> _tcs = new();
    /// <summary>
    /// Ensures only the first of Done, Cancel or disappearing sets the result.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Held on day 1 of the shown month, because RebuildDays uses its weekday as the grid's
    /// starting column.
    /// </summary>
    private DateOnly _viewMonth;
    /// <summary>
    /// May fall outside the shown month, in which case no button is highlighted.
    /// </summary>
    private DateOnly _selected;

    public CalendarModalPage(DateOnly initial, string? title = null)
    {
        InitializeComponent();
        if (title != null) TitleLabel.Text = title;
        _selected = initial;
        _viewMonth = new DateOnly(initial.Year, initial.Month, 1);

        // fejléc egyszer
        for (int i = 0; i < 7; i++)
        {
            var lbl = new Label
            {
                Text = WeekdayHeaders[i],
                FontSize = FontScale.Get(12.5),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = i >= 5
                    ? Color.FromArgb("#C0392B")
                    : (Application.Current?.RequestedTheme == AppTheme.Dark
                        ? Color.FromArgb("#AAAAAA")
                        : Color.FromArgb("#888888")),
            };
            WeekdayHeader.Add(lbl, i, 0);
        }

        RebuildDays();
    }

    /// Push modalként, és résszel visszaadja a választott dátumot (null: mégse).
    public Task<DateOnly?> ShowAsync(INavigation navigation)
    {
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Pop is false here because the page is already leaving. After Done or Cancel this call
        // does nothing; otherwise, for example when the page is dismissed another way, the task
        // resolves to null.
        Complete(null, pop: false);
    }

    private void RebuildDays()
    {
        // Clearing the grid first stops each rebuild from stacking new buttons on the old ones.
        DayGrid.Children.Clear();
        MonthLabel.Text = $"{_viewMonth.Year}. {MonthNames[_viewMonth.Month - 1]}";

        // Converts Sunday=0 into a Monday-first column: Sunday gives (0+6)%7=6, and a month
        // starting on Wednesday (3) starts in column 2.
        int startCol = ((int)_viewMonth.DayOfWeek + 6) % 7;
        int daysInMonth = DateTime.DaysInMonth(_viewMonth.Year, _viewMonth.Month);
        var today = DateOnly.FromDateTime(DateTime.Today);

        for (int day = 1; day <= daysInMonth; day++)
        {
            var date = new DateOnly(_viewMonth.Year, _viewMonth.Month, day);
            // With startCol 6, day 2 gives cell 7, which lands at row 1, column 0.
            int cell = startCol + (day - 1);
            int row = cell / 7;
            int col = cell % 7;

            bool isSelected = date == _selected;
            bool isToday = date == today;

            var btn = new Button
            {
                Text = day.ToString(CultureInfo.InvariantCulture),
                FontSize = FontScale.Get(15),
                FontAttributes = (isSelected || isToday) ? FontAttributes.Bold : FontAttributes.None,
                Padding = 0,
                CornerRadius = 8,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                BackgroundColor = isSelected
                    ? Color.FromArgb("#297552")
                    : (isToday
                        ? (Application.Current?.RequestedTheme == AppTheme.Dark
                            ? Color.FromArgb("#1A3D2E")
                            : Color.FromArgb("#D4E8DC"))
                        : Colors.Transparent),
                TextColor = isSelected
                    ? Colors.White
                    : (col >= 5
                        ? Color.FromArgb("#C0392B")
                        : (Application.Current?.RequestedTheme == AppTheme.Dark
                            ? Color.FromArgb("#EEEEEE")
                            : Color.FromArgb("#222222"))),
            };
            // Each handler captures its own date. A click only moves the selection and redraws;
            // the page stays open.
            btn.Clicked += (_, _) => { _selected = date; RebuildDays(); };
            DayGrid.Add(btn, col, row);
        }
    }

    private void OnPrevMonth(object sender, EventArgs e)
    {
        // Stepping from day 1 keeps day 1 and rolls over year boundaries.
        _viewMonth = _viewMonth.AddMonths(-1);
        RebuildDays();
    }

    private void OnNextMonth(object sender, EventArgs e)
    {
        _viewMonth = _viewMonth.AddMonths(1);
        RebuildDays();
    }

    private void OnDone(object sender, EventArgs e) => Complete(_selected, pop: true);

    private void OnCancel(object sender, EventArgs e) => Complete(null, pop: true);

    private void Complete(DateOnly? result, bool pop)
    {
        if (_completed) return;
        _completed = true;
        if (pop) Navigation.PopModalAsync();
        _tcs.TrySetResult(result);
    }
}
