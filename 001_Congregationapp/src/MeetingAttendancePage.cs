/*
 * Lets the user enter in-person and online attendance for each meeting day of a chosen month, then
 * saves it to the repository. Choosing a month runs LoadAsync, which rebuilds the grid and the
 * _rows list of date and entry pairs. OnSaveClicked reads only from _rows, so a save always
 * applies to the month last loaded. All rows are validated before anything is written.
 */
using System.Globalization;
using Congregation.App.Onboarding;
using Congregation.App.Storage;
using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>
/// Összejöveteli létszám: a hónap összejöveteli napjai (hét közbeni és hétvégi), alkalmanként a
/// jelenlévők és az online résztvevők száma. A mentett adatokat a létszám-nyomtatvány olvassa.
/// </summary>
public sealed class MeetingAttendancePage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly Picker _monthPicker = new() { Title = "Hónap", WidthRequest = 220, HorizontalOptions = LayoutOptions.Start };
    private readonly VerticalStackLayout _rowsHost = new() { Spacing = 4 };
    private readonly Label _statusLabel = new() { FontSize = FontScale.Get(12.5), TextColor = Colors.Gray };
    /// <summary>
    /// Holds one tuple per meeting day in ascending date order, matching the visible grid rows one
    /// to one.
    /// </summary>
    private readonly List<(DateOnly Date, Entry InPerson, Entry Online)> _rows = new();

    public MeetingAttendancePage(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        Title = "Összejöveteli létszám";
        _monthPicker.ItemsSource = ReportMonthItem.Recent(24);
        _monthPicker.ItemDisplayBinding = new Binding(nameof(ReportMonthItem.Label));
        // A failed load shows its message in the status line instead of escaping the event
        // handler.
        _monthPicker.SelectedIndexChanged += async (_, _) =>
        {
            try { await LoadAsync(); }
            catch (Exception ex) { _statusLabel.Text = "Hiba: " + ex.Message; }
        };
        var save = new Button { Text = "Mentés", HorizontalOptions = LayoutOptions.Start };
        save.Clicked += OnSaveClicked;
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(20, 16),
                Spacing = 12,
                Children = { _monthPicker, _rowsHost, save, _statusLabel }
            }
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The first month is selected only when nothing is selected yet, and that selection fires
        // the load above. Later appearances keep the user's choice and do not reload.
        if (_monthPicker.SelectedIndex < 0)
            _monthPicker.SelectedIndex = 0;
    }

    private async Task LoadAsync()
    {
        if (_monthPicker.SelectedItem is not ReportMonthItem month)
            return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        // The meeting days come from the congregation's schedule; without one, Thursday and Sunday.
        var midweek = (await repo.FindCongregationMeetingScheduleAsync(EventType.MidweekMeeting))?.DayOfWeek ?? DayOfWeek.Thursday;
        var weekend = (await repo.FindCongregationMeetingScheduleAsync(EventType.WeekendMeeting))?.DayOfWeek ?? DayOfWeek.Sunday;
        var first = new DateOnly(month.Year, month.Month, 1);
        // For February, first is 1 February, adding a month gives 1 March, and stepping back one
        // day gives 28 or 29 February.
        var last = first.AddMonths(1).AddDays(-1);
        var stored = (await repo.GetMeetingAttendanceInRangeAsync(first, last)).ToDictionary(a => a.Date);

        // Both lists are cleared before rebuilding, so switching months leaves no rows from the
        // previous month to be saved.
        _rows.Clear();
        _rowsHost.Children.Clear();
        _statusLabel.Text = "";
        var header = new Grid { ColumnDefinitions = Columns(), ColumnSpacing = 10 };
        header.Add(new Label { Text = "Alkalom", FontAttributes = FontAttributes.Bold }, 0);
        header.Add(new Label { Text = "Jelenlévők", FontAttributes = FontAttributes.Bold }, 1);
        header.Add(new Label { Text = "Online", FontAttributes = FontAttributes.Bold }, 2);
        _rowsHost.Children.Add(header);
        // Every day of the month is checked, and only the midweek and weekend weekdays are kept.
        // With the default Thursday and Sunday, a 31-day month gives 8 or 9 rows.
        for (var d = first; d <= last; d = d.AddDays(1))
        {
            if (d.DayOfWeek != midweek && d.DayOfWeek != weekend)
                continue;
            stored.TryGetValue(d, out var a);
            // If both schedules name the same weekday, that day appears once and is labelled as
            // the weekend meeting.
            var kind = d.DayOfWeek == weekend ? "hétvégi" : "hét közbeni";
            // Stored counts are prefilled with invariant formatting; a missing record or missing
            // count leaves the entry blank.
            var inPerson = new Entry { Text = a?.InPerson?.ToString(CultureInfo.InvariantCulture) ?? "", Keyboard = Keyboard.Numeric };
            var online = new Entry { Text = a?.Online?.ToString(CultureInfo.InvariantCulture) ?? "", Keyboard = Keyboard.Numeric };
            var row = new Grid { ColumnDefinitions = Columns(), ColumnSpacing = 10 };
            row.Add(new Label { Text = $"{d:yyyy. MM. dd.} ({kind})", VerticalOptions = LayoutOptions.Center }, 0);
            row.Add(inPerson, 1);
            row.Add(online, 2);
            _rowsHost.Children.Add(row);
            _rows.Add((d, inPerson, online));
        }
    }

    private static ColumnDefinitionCollection Columns() => new(
        new ColumnDefinition(new GridLength(240)), new ColumnDefinition(new GridLength(110)), new ColumnDefinition(new GridLength(110)));

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        var parsed = new List<(DateOnly Date, int? InPerson, int? Online)>();
        foreach (var (date, inPerson, online) in _rows)
        {
            // The first invalid entry stops the whole save and names its date. When the in-person
            // count fails, the online count of that row is not checked.
            if (!TryCount(inPerson.Text, out var p) || !TryCount(online.Text, out var o))
            {
                _statusLabel.Text = $"Hibás szám: {date:yyyy. MM. dd.}";
                return;
            }
            parsed.Add((date, p, o));
        }

        var repo = await _repositoryProvider.GetRepositoryAsync();
        var stored = parsed.Count == 0 ? new HashSet<DateOnly>()
            : (await repo.GetMeetingAttendanceInRangeAsync(parsed[0].Date, parsed[^1].Date)).Select(a => a.Date).ToHashSet();
        int saved = 0;
        foreach (var (date, p, o) in parsed)
        {
            // An empty row is stored only to clear counts saved earlier.
            if (p is null && o is null && !stored.Contains(date))
                continue;
            // The stored record for the date is saved with the new counts. A blank field is saved
            // as null, the time is stamped in UTC and the current person's id is recorded.
            await repo.SaveMeetingAttendanceAsync(new MeetingAttendance
            {
                Date = date,
                InPerson = p,
                Online = o,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = OnboardingState.MyPersonId
            });
            saved++;
        }
        // The count includes rows saved only to clear earlier values.
        _statusLabel.Text = $"Mentve: {saved} alkalom.";
    }

    /// <summary>
    /// Blank or whitespace-only text succeeds with null. Otherwise only plain digits parse, because
    /// NumberStyles.None rejects signs and separators: "12" gives 12, while "-3", "1,200" or an
    /// overflowing value fails.
    /// </summary>
    private static bool TryCount(string? text, out int? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
            return true;
        if (!int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            return false;
        value = n;
        return true;
    }
}
