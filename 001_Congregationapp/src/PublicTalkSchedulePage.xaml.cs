/*
 * Shows the weekend public talk schedule as a grid with one row per weekly meeting day, plus an
 * edit panel for the selected week and a banner for pending meal host requests. LoadAsync reads
 * everything from the repository into cached lists and maps, rebuilds the rows and their four
 * label cells, fills them through ApplyMeetingToRow, refreshes the banner and reselects the week
 * that was selected before. Tapping a cell highlights its row and loads that week's meeting into
 * the _panel* fields; a quick second tap on the same row also opens the selection dialog.
 * FlushAsync is awaited before a selection change, on leaving the page and before a host decision,
 * so that pending panel edits are handled before data is reloaded. A per-selection cancellation
 * token makes sure only the latest selection fills the panel.
 */
using Congregation.Core.Entities;
using Microsoft.Maui.Graphics;
using Congregation.Core.Events;
using Congregation.Core.Scheduling;
using Congregation.Core.Storage;
using System.Globalization;

namespace Congregation.App;

public partial class PublicTalkSchedulePage
{
    /// <summary>
    /// Every load and host decision asks this provider for the repository again instead of holding
    /// one.
    /// </summary>
    private readonly Congregation.App.Storage.CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Rows in date order, one per weekly meeting day, rebuilt from scratch by each LoadAsync.
    /// </summary>
    private List<PublicTalkRow> _rows = new();
    /// <summary>
    /// Four cells per row in column order date, speaker, congregation, talk; RefreshRowCells and
    /// SelectVisual rely on that order.
    /// </summary>
    private readonly Dictionary<PublicTalkRow, List<Label>> _rowCells = new();
    private List<Person> _people = new();
    private List<Speaker> _speakers = new();
    private List<PublicTalkOutline> _outlines = new();
    private Dictionary<Guid, string> _congregationNames = new();
    private List<CongregationEvent> _events = new();
    /// <summary>
    /// Per person, the weekends on which they give a talk elsewhere, each with a label from
    /// AwayLabel; AwayWhere matches these by week, not by exact date.
    /// </summary>
    private Dictionary<Guid, List<(DateOnly Date, string Label)>> _awayByPerson = new();
    /// <summary>
    /// Statuses loaded with the "assign|Weekend|" key prefix; only read when _requireConfirm is
    /// true.
    /// </summary>
    private AssignmentConfirmations _confirm = AssignmentConfirmations.Empty;
    /// <summary>
    /// False when there is no congregation profile, which turns all confirmation markers off.
    /// </summary>
    private bool _requireConfirm;
    private PublicTalkRow? _selectedRow;
    /// <summary>
    /// Row and UTC time of the previous tap, used by OnRowTappedAsync to detect a double tap within
    /// DoubleTapWindow.
    /// </summary>
    private PublicTalkRow? _lastTapRow;
    private DateTime _lastTapUtc;
    /// <summary>
    /// Source for the most recent selection; each SelectRowAsync swaps in a new one and cancels the
    /// old one.
    /// </summary>
    private CancellationTokenSource _selectionCts = new();
    private bool _dirty;
    /// <summary>
    /// Set while PopulatePanel writes the panel controls and cleared on a later dispatcher turn.
    /// </summary>
    private bool _suppressPanelEvents;
    private bool _suppressPublish;
    private bool _suppressNextAppearingLoad;
    private int _autoSaveGeneration;
    /// <summary>
    /// One slot, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    /// <summary>
    /// Working copy of the selected meeting's ids; PopulatePanel loads them from the meeting and
    /// the pickers overwrite them.
    /// </summary>
    private Guid? _panelSpeakerId, _panelOutlineId, _panelChairmanId, _panelReaderId, _panelClosingPrayerId, _panelHostId, _panelHostRequestId;
    private string? _panelSpeakerName, _panelOutlineTitle, _panelHostResponseNote;
    private MealHostRequestStatus _panelHostRequestStatus;

    public PublicTalkSchedulePage(Congregation.App.Storage.CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
    }

    /// <summary>
    /// Async void lifecycle override; LoadAsync catches its own exceptions and reports them in
    /// StatusLabel.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Returning from the modal selection dialog must not reload over the panel's fresh choice.
        if (_suppressNextAppearingLoad) { _suppressNextAppearingLoad = false; return; }
        await LoadAsync();
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        // Pending panel edits are flushed when the page is left.
        await FlushAsync();
    }

    /// <summary>
    /// Evaluated on every access, so it follows the theme that is active at that moment.
    /// </summary>
    private static Color PrimaryText => IsDarkTheme ? DateNormalDark : DateNormalLight;

    /// <summary>
    /// Reads people, speakers, outlines, congregations, events, talks elsewhere and the weekend
    /// meetings, then builds one table row per weekend meeting day from 8 weeks back to the weekend
    /// schedule's horizon.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // Names and titles are sorted once here; the pickers and maps built later keep this
            // order.
            _people = (await repo.GetAllPeopleAsync()).OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            _speakers = (await repo.GetAllSpeakersAsync()).OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            _outlines = (await repo.GetAllPublicTalkOutlinesAsync()).OrderBy(o => o.Number).ToList();
            _congregationNames = (await repo.GetAllExternalCongregationsAsync()).ToDictionary(c => c.Id, c => c.Name);
            _events = (await repo.GetAllCongregationEventsAsync()).ToList();
            // Groups engagements by person so AwayWhere can look up one person's list directly.
            _awayByPerson = (await repo.GetAllSpeakerAwayEngagementsAsync())
                .GroupBy(a => a.PersonId)
                .ToDictionary(g => g.Key, g => g.Select(a => (a.WeekendDate, AwayLabel(a))).ToList());
            _requireConfirm = (await repo.GetCongregationProfileAsync())?.RequireAssignmentConfirmations ?? false;
            _confirm = await AssignmentConfirmations.LoadAsync(repo, "assign|Weekend|");

            // Without a stored weekend schedule the code falls back to Sunday and the default
            // horizon.
            var schedule = await repo.FindCongregationMeetingScheduleAsync(EventType.WeekendMeeting);
            var today = DateOnly.FromDateTime(DateTime.Today);
            var thisMonday = CongregationEventRules.MondayOf(today);
            // Starts eight weeks (56 days) before this week's Monday and moves forward to the
            // first meeting weekday on or after it.
            var first = FirstOccurrenceOnOrAfter(thisMonday.AddDays(-7 * 8), schedule?.DayOfWeek ?? DayOfWeek.Sunday);
            // The end is measured from today, not from this week's Monday.
            var last = today.AddDays(schedule?.HorizonDays ?? CongregationMeetingSchedule.DefaultWeekendHorizonDays);
            // Keyed by date; two meetings on the same date make ToDictionary throw, and the outer
            // catch shows that as a load error.
            var meetingsByDate = (await repo.GetPublicTalkMeetingsInRangeAsync(first, last)).ToDictionary(m => m.Date);

            // The selected date is kept because the row objects are about to be replaced.
            var previous = _selectedRow?.Date;
            _rows = new();
            _rowCells.Clear();
            BodyGrid.Children.Clear();
            BodyGrid.RowDefinitions.Clear();
            var personNames = PersonNameMap();
            var speakersById = SpeakerMap();
            var outlinesById = OutlineMap();
            // Steps of seven days keep every row on the weekday of first; if first is after last
            // no row is made and EmptyLabel shows.
            for (var date = first; date <= last; date = date.AddDays(7))
            {
                var row = new PublicTalkRow(date) { IsCurrentWeek = CongregationEventRules.MondayOf(date) == thisMonday };
                row.DateColor = DateColorFor(row);
                row.RowBackground = RowBackgroundFor(row);
                row.DateFontAttributes = row.IsCurrentWeek ? FontAttributes.Bold : FontAttributes.None;
                var cells = new List<Label>();
                // Only column 0 gets the date colour and the bold current-week style; the other
                // cells keep the default text colour.
                for (var column = 0; column < 4; column++)
                {
                    var cell = new Label { Padding = new Thickness(6, 6), BackgroundColor = row.RowBackground, LineBreakMode = LineBreakMode.TailTruncation };
                    cell.SetDynamicResource(Label.FontSizeProperty, "Fs13");
                    if (column == 0) { cell.TextColor = row.DateColor; cell.FontAttributes = row.DateFontAttributes; }
                    var tap = new TapGestureRecognizer();
                    // Each handler captures its own row, so a tap on any cell of a row selects
                    // that row.
                    tap.Tapped += async (_, _) => await OnRowTappedAsync(row);
                    cell.GestureRecognizers.Add(tap);
                    // _rows.Count is read before the row is added, so it equals this row's grid
                    // index.
                    BodyGrid.Add(cell, column, _rows.Count);
                    cells.Add(cell);
                }
                BodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                _rows.Add(row);
                _rowCells[row] = cells;
                // Weeks with no stored meeting get null here, which blanks every field of the row.
                ApplyMeetingToRow(row, meetingsByDate.GetValueOrDefault(date), personNames, speakersById, outlinesById);
            }

            UpdatePendingBanner(meetingsByDate, personNames);
            EmptyLabel.IsVisible = _rows.Count == 0;
            // Shows the total number of rows and how many of them HasContent counts as filled.
            StatusLabel.Text = $"{_rows.Count} vasárnap · {_rows.Count(HasContent)} kitöltve";

            // A reload keeps the chosen week selected (for example after a host decision).
            _selectedRow = null;
            // If the earlier week is still in range it is selected again, which flushes and
            // reloads the panel from the repository; otherwise nothing stays selected.
            if (previous is DateOnly date0 && _rows.FirstOrDefault(r => r.Date == date0) is { } again)
            {
                SelectVisual(again);
                await SelectRowAsync(again);
            }
        }
        catch (Exception ex) { StatusLabel.Text = "Hiba a betöltéskor: " + ex.Message; }
    }

    private string AwayLabel(SpeakerAwayEngagement a)
    {
        // A missing congregation id or an id not in the loaded names both show "?".
        var where = a.ExternalCongregationId is Guid cid ? _congregationNames.GetValueOrDefault(cid, "?") : "?";
        // With congregation name "X" and talk number 12 this yields "X, 12. előadás"; without a
        // number only the name is shown.
        return a.TalkNumber is int n ? $"{where}, {n}. előadás" : where;
    }

    /// <summary>Highlights the selected row's cells; the others get their own background back.</summary>
    private void SelectVisual(PublicTalkRow row)
    {
        foreach (var (r, cells) in _rowCells)
        {
            // Every row is visited, so the previous highlight is removed in the same pass.
            var selected = r == row;
            foreach (var cell in cells)
            {
                // The selected row uses the light current-date colour as background whatever the
                // theme.
                cell.BackgroundColor = selected ? DateCurrentLight : r.RowBackground;
                // Unselected cells get their normal colours back: the date column its date colour,
                // the others PrimaryText.
                cell.TextColor = selected ? Colors.White : cells.IndexOf(cell) == 0 ? r.DateColor : PrimaryText;
            }
        }
    }

    /// <summary>
    /// A nyitott, jövőbeli alkalmakra beérkezett vendéglátó-jelentkezéseket listázza
    /// a sávban; jóváhagyás / utánanézek / elutasítás gombokkal.
    /// </summary>
    private void UpdatePendingBanner(
        IReadOnlyDictionary<DateOnly, PublicTalkMeeting> meetingsByDate,
        IReadOnlyDictionary<Guid, string> personNames)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // A meeting counts as pending when it is today or later, has a non-empty requester, has no
        // host yet, and its request is Pending or UnderReview.
        var pending = meetingsByDate.Values
            .Where(m => m.Date >= today
                && m.HostRequestId is Guid hostId && hostId != Guid.Empty
                && (m.HostId is null || m.HostId == Guid.Empty)
                && (m.HostRequestStatus == MealHostRequestStatus.Pending
                    || m.HostRequestStatus == MealHostRequestStatus.UnderReview))
            .OrderBy(m => m.Date).ToList();

        PendingList.Children.Clear();
        // With nothing pending the banner is hidden and no buttons are built.
        if (pending.Count == 0) { PendingBanner.IsVisible = false; return; }

        PendingHeader.Text = $"Vendéglátó-kérelmek ({pending.Count})";
        foreach (var m in pending)
        {
            // A requester who is not in the people list, or has a blank name, is shown with a
            // fallback label.
            var hostName = personNames.TryGetValue(m.HostRequestId!.Value, out var n) && !string.IsNullOrWhiteSpace(n)
                ? n : "Ismeretlen jelentkező";
            var statusText = m.HostRequestStatus == MealHostRequestStatus.UnderReview ? "elbírálás alatt" : "jóváhagyásra vár";

            var label = new Label
            {
                Text = $"{ScheduleFormatting.FormatShortDate(m.Date)} — {hostName} · {statusText}",
                VerticalOptions = LayoutOptions.Center, FontSize = 13, TextColor = PrimaryText
            };
            var approveBtn = new Button
            {
                Text = "Jóváhagyás", FontSize = 12, HeightRequest = 34, Padding = new Thickness(12, 0),
                BackgroundColor = (Color)Application.Current!.Resources["SchedulerAccent"], TextColor = Colors.White
            };
            var researchBtn = new Button
            {
                Text = "Utánanézek", FontSize = 12, HeightRequest = 34, Padding = new Thickness(12, 0),
                BackgroundColor = (Color)Application.Current!.Resources["Review"], TextColor = Colors.White
            };
            var rejectBtn = new Button
            {
                Text = "Elutasítás", FontSize = 12, HeightRequest = 34, Padding = new Thickness(12, 0),
                BackgroundColor = Color.FromArgb("#9AA6A0"), TextColor = Colors.White
            };
            // Copied into a local so each row's buttons resolve their own meeting date.
            var date = m.Date;
            approveBtn.Clicked += async (_, _) => await ResolveHostAsync(date, HostDecision.Approve);
            researchBtn.Clicked += async (_, _) => await ResolveHostAsync(date, HostDecision.UnderReview);
            rejectBtn.Clicked += async (_, _) => await ResolveHostAsync(date, HostDecision.Reject);

            // The label takes the remaining width and the three buttons keep their natural size.
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 8
            };
            row.Add(label);
            Grid.SetColumn(approveBtn, 1); row.Add(approveBtn);
            Grid.SetColumn(researchBtn, 2); row.Add(researchBtn);
            Grid.SetColumn(rejectBtn, 3); row.Add(rejectBtn);
            PendingList.Children.Add(row);
        }
        PendingBanner.IsVisible = true;
    }

    /// <summary>
    /// Vendéglátó-jelentkezés eldöntése a banneren: jóváhagyáskor a jelentkező
    /// lesz a vendéglátó, egyébként az állapot és az opcionális üzenet kerül mentésre.
    /// </summary>
    private async Task ResolveHostAsync(DateOnly date, HostDecision decision)
    {
        try
        {
            // The panel's pending edits are saved before the decision reloads the page.
            await FlushAsync();
            // Approve needs no note; the other two decisions prompt for an optional message of up
            // to 200 characters.
            string? note = null;
            if (decision != HostDecision.Approve)
            {
                var title = decision == HostDecision.UnderReview ? "Utánanézek" : "Elutasítás";
                var prompt = decision == HostDecision.UnderReview
                    ? "Üzenet a jelentkezőnek (opcionális):"
                    : "Indoklás a jelentkezőnek (opcionális):";
                note = await DisplayPromptAsync(title, prompt, "Elküldés", "Mégse", string.Empty, maxLength: 200);
                // Cancelling the prompt returns null and saves nothing; an empty answer still goes
                // ahead, with no note.
                if (note is null) return;
            }

            var repo = await _repositoryProvider.GetRepositoryAsync();
            // The meeting is read fresh from the repository rather than from the banner's copy.
            var meeting = await repo.FindPublicTalkMeetingAsync(date);
            // If the meeting is gone or its request was already cleared, the decision is dropped
            // silently.
            if (meeting is null || meeting.HostRequestId is not Guid requesterId) return;

            switch (decision)
            {
                case HostDecision.Approve:
                    // Clearing the request fields as well means the meeting no longer meets the
                    // banner's pending rule.
                    meeting.HostId = requesterId;   // a jelentkező kapja a vendéglátást
                    meeting.HostRequestId = null;
                    meeting.HostRequestStatus = MealHostRequestStatus.None;
                    meeting.HostResponseNote = null;
                    break;
                case HostDecision.UnderReview:
                    meeting.HostRequestStatus = MealHostRequestStatus.UnderReview;
                    // A blank note is stored as null, any other note trimmed.
                    meeting.HostResponseNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
                    break;
                case HostDecision.Reject:
                    meeting.HostRequestStatus = MealHostRequestStatus.Rejected;
                    meeting.HostResponseNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
                    break;
            }
            // Stamped with the current UTC time and the onboarded person's id before saving.
            meeting.UpdatedAt = DateTimeOffset.UtcNow;
            meeting.UpdatedBy = Onboarding.OnboardingState.MyPersonId;
            await repo.SavePublicTalkMeetingAsync(meeting);
            // Reloading rebuilds the rows and the banner and reselects the same week.
            await LoadAsync();
        }
        catch (Exception ex) { StatusLabel.Text = "Hiba: " + ex.Message; }
    }

    private void RefreshRowCells(PublicTalkRow row)
    {
        // Rows without exactly four cells are skipped, so this is safe to call for rows not yet in
        // the grid.
        if (!_rowCells.TryGetValue(row, out var t) || t.Count != 4) return;
        t[0].Text = row.DateLabel;
        t[1].Text = row.SpeakerName;
        t[2].Text = row.CongregationName;
        t[3].Text = row.TalkLabel;
    }

    private void ApplyMeetingToRow(PublicTalkRow row, PublicTalkMeeting? m,
        Dictionary<Guid, string> personNames,
        Dictionary<Guid, Speaker> speakersById,
        Dictionary<Guid, PublicTalkOutline> outlinesById)
    {
        // The core sets the row's properties; the cells are then updated from them.
        ApplyMeetingToRowCore(row, m, personNames, speakersById, outlinesById);
        RefreshRowCells(row);
    }

    private void ApplyMeetingToRowCore(PublicTalkRow row, PublicTalkMeeting? m,
        Dictionary<Guid, string> personNames,
        Dictionary<Guid, Speaker> speakersById,
        Dictionary<Guid, PublicTalkOutline> outlinesById)
    {
        // No meeting: every text field of the row is blanked so no old values remain from an
        // earlier load.
        if (m is null)
        {
            row.SpeakerName = row.CongregationName = row.TalkLabel = row.SongLabel =
                row.ChairmanName = row.ReaderName = row.ClosingPrayerName = row.HostName = "";
            row.HostConfirmGlyph = row.NotesGlyph = "";
            row.SpeakerContact = "";
            return;
        }

        // A special label takes the speaker column and clears congregation, talk and song, while
        // the role assignments are still shown.
        if (!string.IsNullOrWhiteSpace(m.SpecialLabel))
        {
            row.SpeakerName = m.SpecialLabel;
            row.CongregationName = row.TalkLabel = row.SongLabel = "";
            row.SpeakerContact = "";
            row.ChairmanName = ResolvePerson(m.ChairmanId, personNames, AssignmentConfirmations.KeyWeekend(m.Date, "Chairman"));
            row.ReaderName = ResolvePerson(m.ReaderId, personNames, AssignmentConfirmations.KeyWeekend(m.Date, "Reader"));
            row.ClosingPrayerName = ResolvePerson(m.ClosingPrayerId, personNames, AssignmentConfirmations.KeyWeekend(m.Date, "ClosingPrayer"));
            row.HostName = ResolvePerson(m.HostId, personNames, AssignmentConfirmations.KeyWeekend(m.Date, "Host"));
            row.NotesGlyph = string.IsNullOrWhiteSpace(m.Notes) ? "" : NotesGlyphChar;
            ApplyHostConfirm(row, m);
            return;
        }

        var speakerName = "";
        var congregationName = "";
        var speakerContact = "";
        // A typed speaker name wins over the speaker record, and congregation and contact then
        // stay empty.
        if (!string.IsNullOrWhiteSpace(m.SpeakerNameOverride))
        {
            speakerName = m.SpeakerNameOverride!;
        }
        else if (m.SpeakerId is Guid sid && speakersById.TryGetValue(sid, out var sp))
        {
            speakerName = sp.Name;
            if (sp.CongregationId is Guid cid)
                congregationName = _congregationNames.GetValueOrDefault(cid, "");
            // Contact text is built only when the speaker comes from the speaker list.
            speakerContact = BuildSpeakerContact(sp, congregationName);
        }

        var talkTitle = "";
        // A typed title wins over the outline record; an unknown outline id leaves the talk empty.
        if (!string.IsNullOrWhiteSpace(m.OutlineTitleOverride))
        {
            talkTitle = m.OutlineTitleOverride!;
        }
        else if (m.OutlineId is Guid oid && outlinesById.TryGetValue(oid, out var outline))
        {
            // Outline number 5 titled "T" shows as "5 - T".
            talkTitle = $"{outline.Number} - {outline.Title}";
        }

        row.SpeakerName = speakerName;
        row.CongregationName = congregationName;
        row.SpeakerContact = speakerContact;
        row.TalkLabel = talkTitle;
        // Invariant culture keeps the song number free of locale-specific formatting.
        row.SongLabel = m.SongNumber?.ToString(CultureInfo.InvariantCulture) ?? "";
        row.ChairmanName = ResolvePerson(m.ChairmanId, personNames, AssignmentConfirmations.KeyWeekend(m.Date, "Chairman"));
        row.ReaderName = ResolvePerson(m.ReaderId, personNames, AssignmentConfirmations.KeyWeekend(m.Date, "Reader"));
        row.ClosingPrayerName = ResolvePerson(m.ClosingPrayerId, personNames, AssignmentConfirmations.KeyWeekend(m.Date, "ClosingPrayer"));
        row.HostName = ResolvePerson(m.HostId, personNames, AssignmentConfirmations.KeyWeekend(m.Date, "Host"));
        row.NotesGlyph = string.IsNullOrWhiteSpace(m.Notes) ? "" : NotesGlyphChar;
        ApplyHostConfirm(row, m);
    }

    /// <summary>A ReminderSent jelzést zöld jelölésként jeleníti meg a sorban.</summary>
    private static void ApplyHostConfirm(PublicTalkRow row, PublicTalkMeeting m)
    {
        // The glyph follows ReminderSent; the colour is only set when the glyph is shown.
        if (m.ReminderSent) { row.HostConfirmGlyph = ConfirmedGlyph; row.HostConfirmColor = Color.FromArgb("#2E8B57"); }
        else row.HostConfirmGlyph = "";
    }

    private string ResolvePerson(Guid? id, Dictionary<Guid, string> personNames, string? confirmKey = null)
    {
        // No id or an id with no known name gives an empty string, so no marker appears without a
        // name.
        if (id is not Guid pid) return "";
        var name = personNames.GetValueOrDefault(pid, "");
        if (name.Length == 0 || !_requireConfirm || confirmKey is null) return name;
        // The marker text (first item of the tuple) is put before the name only when confirmations
        // are required and a key was given.
        return AssignmentConfirmations.Marker(_confirm.Status(confirmKey, pid)).Item1 + " " + name;
    }

    /// <summary>
    /// Többsoros, csak olvasható elérhetőség-összefoglaló a szónokról.
    /// </summary>
    private static string BuildSpeakerContact(Speaker speaker, string congregationName)
    {
        // The first line is the name, followed by the congregation when one is known.
        var lines = new List<string>
        {
            string.IsNullOrWhiteSpace(congregationName) ? speaker.Name : speaker.Name + " — " + congregationName
        };
        if (!string.IsNullOrWhiteSpace(speaker.Mobile)) lines.Add("Mobil: " + speaker.Mobile);
        if (!string.IsNullOrWhiteSpace(speaker.Phone)) lines.Add("Tel.: " + speaker.Phone);
        if (!string.IsNullOrWhiteSpace(speaker.Email)) lines.Add("Email: " + speaker.Email);
        // If no phone, mobile or email was added, a placeholder line says there is no contact.
        if (lines.Count == 1) lines.Add("(nincs megadott elérhetőség)");
        return string.Join("\n", lines);
    }

    private static DateOnly FirstOccurrenceOnOrAfter(DateOnly from, DayOfWeek dayOfWeek)
    {
        // Days forward to the wanted weekday: from a Tuesday (2) to Sunday (0) gives (0 - 2 + 7) %
        // 7 = 5, and the same weekday gives 0.
        int offset = ((int)dayOfWeek - (int)from.DayOfWeek + 7) % 7;
        return from.AddDays(offset);
    }

    private static bool IsDarkTheme
    {
        get
        {
            var app = Application.Current;
            // Without a running Application the light palette is used.
            if (app is null) return false;
            return app.RequestedTheme == AppTheme.Dark;
        }
    }

    private static Color DateColorFor(PublicTalkRow r) => r.IsCurrentWeek
        ? (IsDarkTheme ? DateCurrentDark : DateCurrentLight)
        : (IsDarkTheme ? DateNormalDark : DateNormalLight);

    private static Color RowBackgroundFor(PublicTalkRow r) => r.IsCurrentWeek
        ? (IsDarkTheme ? RowCurrentDark : RowCurrentLight)
        : (IsDarkTheme ? RowNormalDark : RowNormalLight);

    private async Task OnRowTappedAsync(PublicTalkRow row)
    {
        if (row is null) return;
        var now = DateTime.UtcNow;
        // A double tap needs the same row tapped twice within DoubleTapWindow.
        bool isDoubleTap = _lastTapRow == row && (now - _lastTapUtc) < DoubleTapWindow;
        _lastTapRow = row;
        _lastTapUtc = now;

        SelectVisual(row);
        // Selection, including its flush and load, finishes before any dialog opens.
        await SelectRowAsync(row);

        if (isDoubleTap)
        {
            // Clearing the row means a third quick tap starts a new pair instead of opening the
            // dialog again.
            _lastTapRow = null;
            await OpenSelectionDialogAsync();
        }
    }

    private async Task SelectRowAsync(PublicTalkRow? row)
    {
        var cts = new CancellationTokenSource();
        // Exchange returns the previous source, which is cancelled so an older, still running
        // selection stops filling the panel.
        Interlocked.Exchange(ref _selectionCts, cts).Cancel();
        var ct = cts.Token;
        await FlushAsync();
        // A newer selection started during the flush wins; this one stops here.
        if (ct.IsCancellationRequested) return;

        // A null row clears the selection, disables the panel and hides publishing.
        if (row is null)
        {
            _selectedRow = null;
            EditPanel.IsEnabled = false;
            DateHeader.Text = "Válassz egy sort a szerkesztéshez";
            PublishRow.IsVisible = false;
            return;
        }

        _selectedRow = row;
        DateHeader.Text = ScheduleFormatting.FormatShortDate(row.Date);
        PublishRow.IsVisible = true;
        // Not awaited, so the panel is loaded without waiting for the publish state.
        _ = ShowPublishForWeekAsync(row.Date);

        // A convention in that week means no meeting: the panel is emptied, disabled, and the
        // header names the event type.
        var event_ = CongregationEventRules.ConventionForWeek(_events, CongregationEventRules.MondayOf(row.Date));
        if (event_ is not null)
        {
            PopulatePanel(null);
            EditPanel.IsEnabled = false;
            DateHeader.Text = ScheduleFormatting.FormatShortDate(row.Date) + " — " + CongregationEventTypes.Label(event_.Type) + ": nincs összejövetel";
            return;
        }

        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // Cancellation is checked after each await, since a newer tap may have come in
            // meanwhile.
            if (ct.IsCancellationRequested) return;
            var meeting = await repo.FindPublicTalkMeetingAsync(row.Date, ct);
            if (ct.IsCancellationRequested) return;
            // A missing meeting fills the panel with empty values but still enables it.
            PopulatePanel(meeting);
            EditPanel.IsEnabled = true;
        }
        catch (OperationCanceledException) { /* expected */ }
        catch (Exception ex) { ShowError("Hiba a betöltéskor: " + ex.Message); }
    }

    // ───────────────────── edit panel ─────────────────────
    private void PopulatePanel(PublicTalkMeeting? meeting)
    {
        // Kept set while the controls are filled below.
        _suppressPanelEvents = true;
        _panelSpeakerId = meeting?.SpeakerId;
        _panelOutlineId = meeting?.OutlineId;
        _panelSpeakerName = meeting?.SpeakerNameOverride;
        _panelOutlineTitle = meeting?.OutlineTitleOverride;
        // The speaker and outline fields must be set before UpdateSelectionButtons reads them.
        UpdateSelectionButtons();
        _panelChairmanId = meeting?.ChairmanId;
        _panelReaderId = meeting?.ReaderId;
        _panelClosingPrayerId = meeting?.ClosingPrayerId;
        _panelHostId = meeting?.HostId;
        _panelHostRequestId = meeting?.HostRequestId;
        _panelHostRequestStatus = meeting?.HostRequestStatus ?? MealHostRequestStatus.None;
        _panelHostResponseNote = meeting?.HostResponseNote;
        ChairmanButton.Text = PersonName(_panelChairmanId, PanelWeekendKey("Chairman"));
        ReaderButton.Text = PersonName(_panelReaderId, PanelWeekendKey("Reader"));
        ClosingPrayerButton.Text = PersonName(_panelClosingPrayerId, PanelWeekendKey("ClosingPrayer"));
        HostButton.Text = PersonName(_panelHostId, PanelWeekendKey("Host"));
        SongEntry.Text = meeting?.SongNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        ReminderCheck.IsChecked = meeting?.ReminderSent ?? false;
        NotesEntry.Text = meeting?.Notes ?? string.Empty;
        ErrorLabel.IsVisible = false;
        // A freshly loaded panel starts with no unsaved changes.
        _dirty = false;
        // Cleared on a later dispatcher turn rather than here, so change notifications raised by
        // the writes above still see it set.
        Dispatcher.Dispatch(() => _suppressPanelEvents = false);
    }

    private string PersonName(Guid? id, string? confirmKey = null)
    {
        // No id, or an id not in the people list, shows a dash.
        if (id is not Guid gid) return "—";
        var person = _people.FirstOrDefault(p => p.Id == gid);
        if (person is null) return "—";
        // The confirmation marker is added only when confirmations are required and a key was
        // given.
        if (!_requireConfirm || confirmKey is null) return person.DisplayName;
        return AssignmentConfirmations.Marker(_confirm.Status(confirmKey, gid)).Item1 + " " + person.DisplayName;
    }

    /// <summary>A kijelölt sor hétvégi visszaigazolási kulcsa az adott szerephez (<see cref="AssignmentConfirmations.KeyWeekend"/>); kijelölés nélkül <c>null</c>.</summary>
    private string? PanelWeekendKey(string role) => _selectedRow is { } row
        ? AssignmentConfirmations.KeyWeekend(row.Date, role)
        : null;

    /// <summary>
    /// Chairman, reader and closing prayer are picked from men only; the host picker lists
    /// everyone.
    /// </summary>
    private async void OnPickChairman(object? sender, EventArgs e)
        => await PickPersonAsync(id => { _panelChairmanId = id; ChairmanButton.Text = PersonName(id, PanelWeekendKey("Chairman")); }, brothersOnly: true);

    private async void OnPickReader(object? sender, EventArgs e)
        => await PickPersonAsync(id => { _panelReaderId = id; ReaderButton.Text = PersonName(id, PanelWeekendKey("Reader")); }, brothersOnly: true);

    private async void OnPickClosingPrayer(object? sender, EventArgs e)
        => await PickPersonAsync(id => { _panelClosingPrayerId = id; ClosingPrayerButton.Text = PersonName(id, PanelWeekendKey("ClosingPrayer")); }, brothersOnly: true);

    private async void OnPickHost(object? sender, EventArgs e)
        => await PickPersonAsync(id => { _panelHostId = id; HostButton.Text = PersonName(id, PanelWeekendKey("Host")); });

    private async Task PickPersonAsync(Action<Guid?> apply, bool brothersOnly = false)
    {
        // Without a selected week there is no date to check conflicts against.
        if (_selectedRow is null) return;
        var labels = new Dictionary<string, Person>();
        var options = new List<string>();
        foreach (var p in _people)
        {
            if (brothersOnly && p.Gender != Gender.Male) continue;
            string? away = AwayWhere(p.Id, _selectedRow.Date);
            // People with a talk elsewhere that week are still listed, with a warning and the
            // place added to their label.
            string label = away is not null ? p.DisplayName + "  ⚠ máshol: " + away : p.DisplayName;
            // The label maps back to the person, since the action sheet only returns the chosen
            // text.
            labels[label] = p;
            options.Add(label);
        }
        // "Mégse" cancels and "—" is the destructive option that clears the assignment.
        var choice = await DisplayActionSheet("Válassz személyt", "Mégse", "—", options.ToArray());
        // An empty result or a cancel leaves the assignment as it was.
        if (string.IsNullOrEmpty(choice) || choice == "Mégse") return;

        // "—" gives null, which clears the role; an unknown label also gives null.
        Guid? chosenId = choice == "—" ? null : labels.TryGetValue(choice, out var picked) ? picked.Id : null;
        if (chosenId is Guid cid)
        {
            string? away = AwayWhere(cid, _selectedRow.Date);
            // Assigning someone who is away that week needs a second confirmation; declining
            // leaves the role unchanged.
            if (away is not null && !await DisplayAlert("Figyelmeztetés",
                    PersonName(cid) + " ezen a hétvégén máshol tart előadást (" + away + "). Biztosan beosztod mégis?", "Mégis beosztom", "Mégse")) return;
        }
        // The chosen id goes into the panel field first, then the panel change handler runs.
        apply(chosenId);
        OnPanelChanged(this, EventArgs.Empty);
    }

    private string? AwayWhere(Guid personId, DateOnly weekend)
    {
        // A person with no talks elsewhere is never reported as away.
        if (!_awayByPerson.TryGetValue(personId, out var occurrences)) return null;
        var monday = CongregationEventRules.MondayOf(weekend);
        // The first engagement in the same Monday-based week as the meeting decides, and its label
        // is returned.
        foreach (var (date, label) in occurrences)
            if (CongregationEventRules.MondayOf(date) == monday) return label;
        return null;
    }

    /// <summary>
    /// Button handler that opens the same selection dialog a double tap opens.
    /// </summary>
    private async void OnOpenSelection(object? sender, EventArgs e) => await OpenSelectionDialogAsync();
}
