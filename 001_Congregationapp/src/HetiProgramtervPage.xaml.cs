/*
 * Shows the congregation's program for one Monday-to-Sunday week as a stack of colored sections
 * appended to SectionsHost. LoadWeekAsync runs each load under a one-slot semaphore. It clears the
 * page, rebuilds the person name and address lookups that Name and Address read, and sets the
 * circuit-overseer fields that the midweek, weekend, field service and lunch builders check. A
 * convention week shows only the convention section and stops there. The week buttons move
 * _weekStart by seven days and reload. Printing writes HTML for the same week to the cache
 * directory and opens it.
 */
using System.Globalization;
using System.Text;
using Congregation.App.Storage;
using Congregation.Core;
using Congregation.Core.Entities;
using Congregation.Core.Events;
using Congregation.Core.LifeAndMinistry;
using Congregation.Core.MeetingWorkbook;
using Congregation.Core.Printing;
using Congregation.Core.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Congregation.App;

public partial class HetiProgramtervPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Always a Monday: it starts from MondayOf and only moves in steps of seven days.
    /// </summary>
    private DateOnly _weekStart;
    /// <summary>
    /// One slot, so a reload on appearing and quick week-button taps cannot interleave their
    /// clearing and adding of children.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    // Körzetfelvigyázói látogatáson más résztvevő látja el a megjelölt feladatokat
    private bool _coVisit;
    /// <summary>
    /// Both are set on each load before the section builders run. _coVisit is true exactly when
    /// _coEvent is non-null.
    /// </summary>
    private CongregationEvent? _coEvent;

    /// <summary>
    /// Section header backgrounds; the header text is white.
    /// </summary>
    private static readonly Color Teal = Color.FromArgb("#2E7D8A");
    private static readonly Color Amber = Color.FromArgb("#D9941F");
    private static readonly Color Red = Color.FromArgb("#C0392B");
    private static readonly Color Blue = Color.FromArgb("#2E6DB4");
    private static readonly Color DarkGreen = Color.FromArgb("#1B6E3C");
    private static readonly Color Green = Color.FromArgb("#3DA35D");
    private static readonly Color Purple = Color.FromArgb("#7B2D8E");

    /// <summary>
    /// Evaluated on each access, so only labels created after a theme change get the new colors.
    /// </summary>
    private static bool IsDarkTheme =>
        Application.Current?.RequestedTheme == AppTheme.Dark;
    private static Color LabelColor =>
        IsDarkTheme ? Color.FromArgb("#B8B8C0") : Color.FromArgb("#5A5A5A");
    private static Color ValueColor =>
        IsDarkTheme ? Color.FromArgb("#ECECF2") : Color.FromArgb("#1A1A1A");

    /// <summary>
    /// Rebuilt on each load. Name returns an empty string for any id not found here.
    /// </summary>
    private Dictionary<Guid, string> _personName = new();
    /// <summary>
    /// Holds only people whose address is not blank, with the address trimmed.
    /// </summary>
    private Dictionary<Guid, string> _personAddress = new();

    /// <summary>
    /// Index 0 is a placeholder so that a 1-based month number indexes the array directly.
    /// </summary>
    private static readonly string[] Months =
        ["", "január", "február", "március", "április", "május", "június", "július", "augusztus", "szeptember", "október", "november", "december"];
    /// <summary>
    /// Monday-first, matching the column index counted from _weekStart.
    /// </summary>
    private static readonly string[] WeekdayNames =
        ["hétfő", "kedd", "szerda", "csütörtök", "péntek", "szombat", "vasárnap"];

    // Hogyan ajánlott a feladatokat felsorolni.
    private static readonly string[] TaskOrder =
    [
        "Rendező", "Képtechnikus", "Hangtechnikus", "Mikrofon", "Kapuügyelet"
    ];
    /// <summary>
    /// Display order for cleaning duties. Duties missing from this list sort after the listed ones,
    /// alphabetically.
    /// </summary>
    private static readonly string[] CleaningOrder =
    [
        "Heti terem takarítás", "Összejövetel utáni takarítás", "Havi terem takarítás",
        "Negyedéves terem takarítás", "Síkosságmentesítés", "Kertgondozás"
    ];
    /// <summary>
    /// These duties are listed even when the week has no assignment for them.
    /// </summary>
    private static readonly string[] CleaningAlways =
        ["Heti terem takarítás", "Összejövetel utáni takarítás"];

    public HetiProgramtervPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        // The page opens on the week that contains today.
        _weekStart = MondayOf(DateOnly.FromDateTime(DateTime.Today));
    }

    /// <summary>
    /// The page reloads every time it appears. LoadWeekAsync catches its own errors, so this async
    /// void handler does not throw from the load itself.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async void OnPrevWeek(object? sender, EventArgs e)
    {
        // The step of seven days keeps _weekStart on a Monday.
        _weekStart = _weekStart.AddDays(-7);
        await LoadAsync();
    }

    private async void OnNextWeek(object? sender, EventArgs e)
    {
        _weekStart = _weekStart.AddDays(7);
        await LoadAsync();
    }

    /// <summary>
    /// Builds the printout directly from the repository rather than from the displayed controls.
    /// Any failure is shown in an alert.
    /// </summary>
    private async void OnPrintClicked(object? sender, EventArgs e)
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var html = await WeeklyProgramPrinter.BuildHtmlAsync(repo, _weekStart);
            // The file name depends on the week, so printing the same week again overwrites the
            // same file.
            var path = Path.Combine(FileSystem.Current.CacheDirectory, $"programterv-{_weekStart:yyyy-MM-dd}.html");
            await File.WriteAllTextAsync(path, html, Encoding.UTF8);
            await Launcher.Default.OpenAsync(new OpenFileRequest("Heti programterv", new ReadOnlyFile(path)));
        }
        catch (Exception ex)
        {
            await DisplayAlert("Nyomtatás", "Hiba: " + ex.Message, "OK");
        }
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so (n+6)%7 gives days since Monday. For Wednesday (3) that is
    /// 2 days back; for Sunday (0) it is 6 days back.
    /// </summary>
    private static DateOnly MondayOf(DateOnly d) => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    private async Task LoadAsync()
    {
        // The release sits in finally so that a failed load does not leave the semaphore held.
        await _loadLock.WaitAsync();
        try { await LoadWeekAsync(); }
        finally { _loadLock.Release(); }
    }

    private async Task LoadWeekAsync()
    {
        // Set before the try, so a failing load still shows the week heading followed by the error
        // label.
        WeekLabel.Text = FormatWeek(_weekStart);
        SectionsHost.Children.Clear();

        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var start = _weekStart;
            // Inclusive end date: the Sunday of the same week.
            var end = _weekStart.AddDays(6);

            var people = (await repo.GetAllPeopleAsync()).ToList();
            // ToDictionary throws on a duplicate person id. The catch below turns that into an
            // error label.
            _personName = people.ToDictionary(p => p.Id, p => p.DisplayName);
            _personAddress = people.Where(p => !string.IsNullOrWhiteSpace(p.Address))
                .ToDictionary(p => p.Id, p => p.Address!.Trim());
            var duties = await repo.GetAllDutyTypesAsync();

            var events = await repo.GetAllCongregationEventsAsync();
            // A convention is checked first and overrides every other section.
            var convention = CongregationEventRules.ConventionForWeek(events, start);
            _coEvent = CongregationEventRules.CircuitOverseerForWeek(events, start);
            _coVisit = _coEvent != null;

            // Kongresszus / területi gyűlés: ekkor nincs hétköznapi gyűlés,
            // szántóföldi szolgálat, esti takarítás, keresztényi életünk.
            if (convention != null)
            {
                // This section uses its own fixed color.
                var s = AddSection(CongregationEventTypes.Label(convention.Type), Color.FromArgb("#7E0024"));
                var g = NewKvGrid();
                AddKvRow(g, "Esemény", convention.Name);
                AddKvRow(g, "Dátum", EventDateLabel(convention));
                s.Add(g);
                var note = new Label
                {
                    Text = "Nincs összejövetel ezen a héten.",
                    FontSize = FontScale.Get(13),
                    FontAttributes = FontAttributes.Italic,
                    TextColor = Color.FromArgb("#7E0024"),
                    Margin = new Thickness(0, 4, 0, 0)
                };
                s.Add(note);
                // Returning here skips the event, meeting, task, cleaning, field service and lunch
                // sections.
                return;
            }

            // Gyülekezeti esemény (nem kongresszus): nem változtatja meg
            // a gyűlések napját, csak megjelenik a programterven.
            var gathering = events
                .Where(e => CongregationEventRules.OverlapsWeek(e, start))
                .ToList();
            // Each event that overlaps the week gets one row with its name and date label.
            if (gathering.Count > 0)
            {
                var esemenySection = AddSection("Gyülekezeti esemény", Color.FromArgb("#575A5D"));
                var esemenyGrid = NewKvGrid();
                foreach (var ev in gathering)
                    AddKvRow(esemenyGrid, ev.Name, EventDateLabel(ev));
                esemenySection.Add(esemenyGrid);
            }

            // Each builder appends through AddSection, so this call order is the order of the
            // sections on screen.
            await BuildMidweekAsync(repo, start, end);
            await BuildWeekendAsync(repo, start, end);
            await BuildTasksAsync(repo, duties, start, end);
            await BuildCleaningAsync(repo, duties, start);
            await BuildFieldServiceAsync(repo, start, end);
            BuildCoLunch(start);
        }
        catch (Exception ex)
        {
            // Appended after any sections that were built before the exception.
            SectionsHost.Children.Add(new Label { Text = "Hiba: " + ex.Message, TextColor = Red, Padding = 14 });
        }
    }

    // --- Szakaszok ---

    private async Task BuildMidweekAsync(ICongregationRepository repo, DateOnly start, DateOnly end)
    {
        // Only the first meeting in the range is used. When there is none, all three midweek
        // sections show the empty note.
        var meeting = (await repo.GetLifeAndMinistryMeetingsInRangeAsync(start, end)).FirstOrDefault();

        // Gyöngyszemek Isten Szavából
        var treasures = AddSection("Gyöngyszemek Isten Szavából", Teal);
        if (meeting == null)
        {
            treasures.Add(EmptyNote());
        }
        else
        {
            var g = NewKvGrid();
            AddKvRow(g, "Elnöklő", Name(meeting.ChairmanId));
            AddKvRow(g, "Kezdő ima", Name(meeting.OpeningPrayerId));
            // Parts are filtered by section and sorted by Ordinal in PartsOf.
            foreach (var part in PartsOf(meeting, MeetingSection.Treasures))
                AddKvRow(g, PartLabel(part), PartValue(part));
            AddKvRow(g, "Záró ima", Name(meeting.ClosingPrayerId));
            treasures.Add(g);
        }

        // Fejlődjünk a szolgálatban
        var ministry = AddSection("Fejlődjünk a szolgálatban", Amber);
        if (meeting == null)
        {
            ministry.Add(EmptyNote());
        }
        else
        {
            var g = NewKvGrid();
            foreach (var part in PartsOf(meeting, MeetingSection.Ministry))
            {
                AddKvRow(g, PartLabel(part), PartValue(part));
            }
            ministry.Add(g);
        }

        // Keresztényi életünk
        var life = AddSection("Keresztényi életünk", Red);
        if (meeting == null)
        {
            life.Add(EmptyNote());
        }
        else
        {
            var g = NewKvGrid();
            foreach (var part in PartsOf(meeting, MeetingSection.ChristianLiving))
            {
                // Gyülekezeti bibliatanulmányozás: vezető és olvasó külön sorban,
                // körzetfelvigyázói látogatáskor elmarad.
                if (LifeAndMinistryDuties.IsCbs(part))
                {
                    // In a circuit overseer week the study part gets no row at all. Otherwise the
                    // leader comes from AssigneeId and the reader from AssistantId.
                    if (!_coVisit)
                    {
                        AddKvRow(g, PartLabel(part), Name(part.AssigneeId));
                        AddKvRow(g, "Olvasó", Name(part.AssistantId));
                    }
                    continue;
                }
                AddKvRow(g, PartLabel(part), PartValue(part));
            }
            life.Add(g);
        }
    }

    /// <summary>
    /// Lazy sequence. It is enumerated once by the caller's foreach.
    /// </summary>
    private static IEnumerable<LifeAndMinistryPart> PartsOf(LifeAndMinistryMeeting m, MeetingSection section) =>
        m.Parts.Where(p => p.Section == section).OrderBy(p => p.Ordinal);

    private static string PartLabel(LifeAndMinistryPart p)
    {
        // The title falls back to PartType. With Number 3 and title "X" the label is "3. X";
        // without a number it is just "X".
        var title = string.IsNullOrWhiteSpace(p.Title) ? p.PartType : p.Title;
        return p.Number is { } n ? $"{n}. {title}" : title;
    }

    private string PartValue(LifeAndMinistryPart p)
    {
        var a = Name(p.AssigneeId);
        var b = Name(p.AssistantId);
        // The assistant goes on a second line. If only the assistant resolves, the result is "\n"
        // followed by that name.
        return !string.IsNullOrEmpty(b) ? a + "\n" + b : a;
    }

    private async Task BuildWeekendAsync(ICongregationRepository repo, DateOnly start, DateOnly end)
    {
        var sec = AddSection("Hétvégi összejövetel", Blue);
        var list = await repo.GetPublicTalkMeetingsInRangeAsync(start, end);
        // Only the first public talk meeting in the range is shown.
        var m = list.FirstOrDefault();
        if (m == null)
        {
            sec.Add(EmptyNote());
            return;
        }

        var g = NewKvGrid();
        // A special label replaces the outline, song and speaker rows. The chairman and later rows
        // still follow.
        if (!string.IsNullOrWhiteSpace(m.SpecialLabel))
        {
            AddKvRow(g, "Nyilvános előadás", m.SpecialLabel);
        }
        else
        {
            AddKvRow(g, "Nyilvános előadás", await OutlineLabelAsync(repo, m));
            AddKvRow(g, "Ének", m.SongNumber?.ToString() ?? "");
            AddKvRow(g, "Nyilvános előadó", await SpeakerLabelAsync(repo, m));
        }
        AddKvRow(g, "Elnöklő", Name(m.ChairmanId));
        if (_coVisit)
        {
            // A körzetfelvigyázó ezen a hétvégén teljes értékű résztvevő:
            // nincs 30 perces Őrtorony-felolvasás, és záró előadást tart.
            var coName = string.IsNullOrWhiteSpace(_coEvent?.CircuitOverseerName) ? "Körzetfelvigyázó" : _coEvent!.CircuitOverseerName!;
            var coTitle = _coEvent?.ConcludingTalkTitle?.Trim() ?? "";
            AddKvRow(g, "Őrtorony-tanulmányozás", "30 perc (nincs felolvasás)");
            // With a talk title the value reads "title — name"; without one it is the name alone.
            AddKvRow(g, "Záró előadás", coTitle.Length == 0 ? coName : coTitle + " — " + coName);
            AddKvRow(g, "Záró ima", coName);
        }
        else
        {
            AddKvRow(g, "Olvasó", Name(m.ReaderId));
            AddKvRow(g, "Záró ima", Name(m.ClosingPrayerId));
        }
        // The host row appears in both branches.
        AddKvRow(g, "Vendéglátó", Name(m.HostId));
        sec.Add(g);
    }

    /// <summary>
    /// Resolves the talk title in order: override, then the outline looked up by id as "Number.
    /// Title", else an empty string. It fetches all outlines on each call.
    /// </summary>
    private async Task<string> OutlineLabelAsync(ICongregationRepository repo, PublicTalkMeeting m)
    {
        if (!string.IsNullOrWhiteSpace(m.OutlineTitleOverride))
            return m.OutlineTitleOverride!;
        if (m.OutlineId is { } oid)
        {
            var all = await repo.GetAllPublicTalkOutlinesAsync();
            var o = all.FirstOrDefault(x => x.Id == oid);
            if (o != null) return $"{o.Number}. {o.Title}";
        }
        return "";
    }

    /// <summary>
    /// Resolves the speaker in order: override, then the speaker record. A record with a known
    /// external congregation gives "Name — Congregation". If the congregation is not found, the
    /// name alone is used. An empty string is returned when nothing resolves.
    /// </summary>
    private async Task<string> SpeakerLabelAsync(ICongregationRepository repo, PublicTalkMeeting m)
    {
        if (!string.IsNullOrWhiteSpace(m.SpeakerNameOverride))
            return m.SpeakerNameOverride!;
        if (m.SpeakerId is { } sid)
        {
            var all = await repo.GetAllSpeakersAsync();
            var s = all.FirstOrDefault(x => x.Id == sid);
            if (s != null)
            {
                if (s.CongregationId is { } cid)
                {
                    var cong = (await repo.GetAllExternalCongregationsAsync()).FirstOrDefault(c => c.Id == cid);
                    if (cong != null) return $"{s.Name} — {cong.Name}";
                }
                return s.Name;
            }
        }
        return "";
    }

    private async Task BuildTasksAsync(ICongregationRepository repo, IReadOnlyList<DutyType> duties, DateOnly start, DateOnly end)
    {
        var sec = AddSection("Feladatok", DarkGreen);

        // The weekend meeting weekday comes from the stored schedule, with Sunday as the default.
        // DateForDay turns it into this week's date.
        var meetingDow = (await repo.FindCongregationMeetingScheduleAsync(EventType.WeekendMeeting))?.DayOfWeek ?? DayOfWeek.Sunday;
        var weekendDate = DateForDay(start, meetingDow);

        var all = await repo.GetMeetingTaskAssignmentsInRangeAsync(start, end);
        // Listed task duties always appear. Any other task duty appears only if it has an
        // assignment this week.
        var items = OrderBy(duties.Where(d => d.Section == DutySection.Tasks &&
                (TaskOrder.Contains(d.Name) || all.Any(a => a.DutyTypeId == d.Id))).ToList(), TaskOrder);

        var grid = new Grid
        {
            ColumnDefinitions = Cols(160, GridLength.Star, GridLength.Star),
            ColumnSpacing = 12,
            RowSpacing = 4
        };
        // Header row 0 leaves column 0 empty above the duty names.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.Add(HeaderCell("Hét közbeni"), 1, 0);
        grid.Add(HeaderCell("Hétvégi"), 2, 0);

        int row = 1;
        foreach (var d in items)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Every assignment not on the weekend date goes to the weekday column. Several midweek
            // dates therefore merge into one cell, sorted by Position.
            var weekdayPeople = all.Where(a => a.DutyTypeId == d.Id && a.Date != weekendDate).OrderBy(a => a.Position);
            var weekendPeople = all.Where(a => a.DutyTypeId == d.Id && a.Date == weekendDate).OrderBy(a => a.Position);
            grid.Add(RowLabel(d.Name), 0, row);
            grid.Add(ValueCell(JoinPeople(weekdayPeople)), 1, row);
            grid.Add(ValueCell(JoinPeople(weekendPeople)), 2, row);
            row++;
        }
        sec.Add(grid);
    }

    /// <summary>
    /// People whose id does not resolve to a name are dropped rather than shown as blank lines.
    /// </summary>
    private string JoinPeople(IEnumerable<MeetingTaskAssignment> items) =>
        string.Join("\n", items.Select(a => Name(a.PersonId)).Where(n => !string.IsNullOrEmpty(n)));

    private async Task BuildCleaningAsync(ICongregationRepository repo, IReadOnlyList<DutyType> duties, DateOnly start)
    {
        var sec = AddSection("Takarítás", Green);
        var groups = await repo.GetAllServiceGroupsAsync();
        var groupName = groups.ToDictionary(g => g.Id, g => g.Name);

        // Fetched by date range, then kept only when WeekStart equals this week's Monday exactly.
        var inRange = await repo.GetCleaningAssignmentsInRangeAsync(start, start.AddDays(6));
        var all = inRange.Where(a => a.WeekStart == start).ToList();

        // A heti és az összejövetel utáni takarítás mindig látszik, a többi
        // feladat csak akkor, ha erre a hétre van beosztás.
        var items = OrderBy(duties.Where(d => d.Section == DutySection.Cleaning &&
                (CleaningAlways.Contains(d.Name) || all.Any(a => a.DutyTypeId == d.Id))).ToList(), CleaningOrder);
        // The empty note appears only when no cleaning duty qualifies.
        if (items.Count == 0) { sec.Add(EmptyNote()); return; }

        var grid = NewKvGrid();
        foreach (var d in items)
        {
            // Service group names are joined with commas, and an unknown group shows as "?". A
            // duty with no assignment gets an empty value.
            var names = string.Join(", ", all.Where(a => a.DutyTypeId == d.Id)
                .Select(a => groupName.GetValueOrDefault(a.ServiceGroupId, "?")));
            AddKvRow(grid, d.Name, names);
        }
        sec.Add(grid);
    }

    private async Task BuildFieldServiceAsync(ICongregationRepository repo, DateOnly start, DateOnly end)
    {
        var sec = AddSection("Szántóföldi szolgálat", Purple);

        // Körzetfelvigyázói látogatáskor a látogatás saját szolgálati terve látszik, ha van.
        if (_coVisit && _coEvent is { FieldServicePlan: { Count: > 0 } plan })
        {
            BuildCoFieldService(sec, start, plan);
            return;
        }

        var times = await repo.GetAllFieldServiceMeetingTimesAsync();
        // Keyed by date and start time. Two assignments with the same pair make ToDictionary
        // throw, which the load's catch reports.
        var assignments = (await repo.GetFieldServiceAssignmentsInRangeAsync(start, end))
            .ToDictionary(a => (a.Date, a.StartTime), a => a);

        // The empty note is shown when no meeting times are defined, even if assignments exist.
        if (times.Count == 0) { sec.Add(EmptyNote()); return; }

        var grid = new Grid { ColumnSpacing = 6, RowSpacing = 4 };
        for (int i = 0; i < 7; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // nevek
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // szolgálatok

        for (int col = 0; col < 7; col++)
        {
            var day = start.AddDays(col);
            grid.Add(new Label { Text = WeekdayNames[col], FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(12.5), TextColor = ValueColor }, col, 0);

            var stack = new VerticalStackLayout { Spacing = 6 };
            // Meeting times recur by weekday, while assignments are matched by the exact date of
            // this column.
            foreach (var t in times.Where(t => t.DayOfWeek == day.DayOfWeek).OrderBy(t => t.StartTime))
            {
                // A missing assignment leaves a null. Name(null) then returns "", and SmallLine
                // shows a dash.
                assignments.TryGetValue((day, t.StartTime), out var a);
                var block = new VerticalStackLayout { Spacing = 1 };
                block.Add(new Label { Text = t.StartTime.ToString("H:mm"), FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(12), TextColor = Purple });
                block.Add(SmallLine("Lev.", Name(a?.ConductorId)));
                block.Add(SmallLine("Hely.", Name(a?.HostId)));
                block.Add(SmallLine("Tech.", Name(a?.TechnicianId)));
                stack.Add(block);
            }
            grid.Add(stack, col, 1);
        }
        sec.Add(grid);
    }

    /// <summary>
    /// An empty value is rendered as the prefix followed by a dash.
    /// </summary>
    private static Label SmallLine(string prefix, string value) =>
        new() { Text = string.IsNullOrEmpty(value) ? prefix + " —" : prefix + " " + value, FontSize = FontScale.Get(11.5), TextColor = ValueColor, LineBreakMode = LineBreakMode.WordWrap };

    private void BuildCoFieldService(VerticalStackLayout sec, DateOnly start, IReadOnlyList<CoFieldServiceSlot> plan)
    {
        var grid = new Grid { ColumnSpacing = 6, RowSpacing = 4 };
        for (int i = 0; i < 7; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (int col = 0; col < 7; col++)
        {
            // Column 0 is Monday, so col indexes WeekdayNames, and dow matches slots by their Day.
            var day = start.AddDays(col); // hétfőtől indul, a DayOfWeek-et figyeljük
            var dow = day.DayOfWeek;
            grid.Add(new Label { Text = WeekdayNames[col], FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(12.5), TextColor = ValueColor }, col, 0);

            var stack = new VerticalStackLayout { Spacing = 6 };
            foreach (var slot in plan.Where(s => s.Day == dow).OrderBy(s => s.Time))
            {
                var name = Name(slot.HostId);
                var block = new VerticalStackLayout { Spacing = 1 };
                block.Add(new Label { Text = slot.Time.ToString("H:mm"), FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(12), TextColor = Purple });
                block.Add(new Label { Text = name.Length == 0 ? "—" : name, FontSize = FontScale.Get(11.5), TextColor = ValueColor, LineBreakMode = LineBreakMode.WordWrap });
                // The address line appears only for hosts with a stored, non-blank address.
                var addr = Address(slot.HostId);
                if (addr.Length > 0)
                    block.Add(new Label { Text = addr, FontSize = FontScale.Get(10.5), TextColor = LabelColor, LineBreakMode = LineBreakMode.WordWrap });
                stack.Add(block);
            }
            grid.Add(stack, col, 1);
        }
        sec.Add(grid);
    }

    // Körzetfelvigyázóval ebédelő kiadók külön szakaszban, ha vannak ilyenek.
    private void BuildCoLunch(DateOnly start)
    {
        // Nothing is added unless this is a visit week with a non-empty lunch plan.
        if (!_coVisit || _coEvent is not { LunchPlan: { Count: > 0 } } ev) return;
        // Entries whose person does not resolve to a name are left out. If none remain, the
        // section is not added at all.
        var visible = ev.LunchPlan!.Where(s => Name(s.PersonId).Length > 0).ToList();
        if (visible.Count == 0) return;
        var sec = AddSection("Ebéd a körzetfelvigyázóval", Color.FromArgb("#8A6D3B"));
        var grid = NewKvGrid();
        // Days missing from LunchDayOrder (Monday, Tuesday) get index -1 and sort before
        // Wednesday.
        foreach (var s in visible.OrderBy(s => System.Array.IndexOf(LunchDayOrder, HungarianDay(s.Day))))
            AddKvRow(grid, Capitalize(HungarianDay(s.Day)), Name(s.PersonId));
        sec.Add(grid);
    }

    /// <summary>
    /// Display order for lunch rows.
    /// </summary>
    private static readonly string[] LunchDayOrder = ["szerda", "csütörtök", "péntek", "szombat", "vasárnap"];

    /// <summary>
    /// The default arm covers Sunday and any other value.
    /// </summary>
    private static string HungarianDay(DayOfWeek d) => d switch
    {
        DayOfWeek.Monday => "hétfő",
        DayOfWeek.Tuesday => "kedd",
        DayOfWeek.Wednesday => "szerda",
        DayOfWeek.Thursday => "csütörtök",
        DayOfWeek.Friday => "péntek",
        DayOfWeek.Saturday => "szombat",
        _ => "vasárnap"
    };

    /// <summary>
    /// Uppercases the first character with the current culture; an empty string is returned
    /// unchanged.
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];

    // --- UI segédek ---

    private VerticalStackLayout AddSection(string title, Color color)
    {
        // Appends a colored header label and then an empty body. The caller fills the returned
        // body.
        SectionsHost.Children.Add(new Label
        {
            Text = title,
            FontAttributes = FontAttributes.Bold,
            FontSize = FontScale.Get(14),
            TextColor = Colors.White,
            Padding = new Thickness(14, 7),
            BackgroundColor = color
        });
        var body = new VerticalStackLayout { Padding = new Thickness(16, 8, 16, 14), Spacing = 5 };
        SectionsHost.Children.Add(body);
        return body;
    }

    /// <summary>
    /// Two-column key/value grid: an auto-width label column and a value column that takes the
    /// rest.
    /// </summary>
    private static Grid NewKvGrid()
    {
        var g = new Grid { ColumnSpacing = 16, RowSpacing = 4 };
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        return g;
    }

    private void AddKvRow(Grid g, string label, string value)
    {
        // The new row index is the current row count, so rows always go on the end.
        int row = g.RowDefinitions.Count;
        g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        g.Add(new Label { Text = label, FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(13), VerticalOptions = LayoutOptions.Start,
            LineBreakMode = LineBreakMode.NoWrap, HorizontalTextAlignment = TextAlignment.End, TextColor = LabelColor }, 0, row);
        g.Add(new Label { Text = value, FontSize = FontScale.Get(13), TextColor = ValueColor,
            LineBreakMode = LineBreakMode.WordWrap }, 1, row);
    }

    private static Label HeaderCell(string text) =>
        new() { Text = text, FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(13), TextColor = ValueColor };

    private static Label RowLabel(string text) =>
        new() { Text = text, FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(13), HorizontalTextAlignment = TextAlignment.End, TextColor = LabelColor };

    private static Label ValueCell(string text) =>
        new() { Text = text, FontSize = FontScale.Get(13), TextColor = ValueColor, LineBreakMode = LineBreakMode.WordWrap };

    private static Label EmptyNote() => new()
    {
        Text = "Nincs adat erre a hétre.",
        FontSize = FontScale.Get(12.5),
        FontAttributes = FontAttributes.Italic,
        TextColor = Color.FromArgb("#999")
    };

    /// <summary>
    /// A fixed first column in device units, then two given widths. The tasks grid passes 160 and
    /// two equal star columns.
    /// </summary>
    private static ColumnDefinitionCollection Cols(double first, GridLength a, GridLength b)
    {
        var c = new ColumnDefinitionCollection();
        c.Add(new ColumnDefinition(first));
        c.Add(new ColumnDefinition(a));
        c.Add(new ColumnDefinition(b));
        return c;
    }

    /// <summary>
    /// Names found in order sort by their index, and all others get int.MaxValue. Ties are broken
    /// by name, case-insensitive. With TaskOrder, "Mikrofon" (3) comes before "Kapuügyelet" (4),
    /// and an unlisted duty comes last.
    /// </summary>
    private static List<DutyType> OrderBy(List<DutyType> duties, string[] order) =>
        duties.OrderBy(d => { var idx = Array.IndexOf(order, d.Name); return idx >= 0 ? idx : int.MaxValue; })
              .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// Same Monday-based offset as MondayOf. Sunday (0) gives (0+6)%7 = 6, so weekStart plus 6
    /// days.
    /// </summary>
    private static DateOnly DateForDay(DateOnly weekStart, DayOfWeek day) => weekStart.AddDays(((int)day + 6) % 7);

    /// <summary>
    /// Null and Guid.Empty both count as no person and give an empty string.
    /// </summary>
    private string Name(Guid? id) => id is { } g && g != Guid.Empty && _personName.TryGetValue(g, out var n) ? n : "";
    private string Address(Guid? id) => id is { } g && g != Guid.Empty && _personAddress.TryGetValue(g, out var a) ? a : "";

    private static string EventDateLabel(CongregationEvent e)
    {
        // Invariant culture fixes the digits and separators. A range is shown only for a multi-day
        // event whose end date differs from its start.
        var start = e.StartDate.ToString("yyyy. MM. dd.", CultureInfo.InvariantCulture);
        if (!e.SingleDay && e.EndDate is { } end && end != e.StartDate)
            return start + " - " + end.ToString("yyyy. MM. dd.", CultureInfo.InvariantCulture);
        return start;
    }

    private static string FormatWeek(DateOnly s)
    {
        var e = s.AddDays(6);
        // Within one month this gives "year. month start–end."; across months it gives "month
        // start. – month end." and omits the year.
        return s.Month == e.Month ? $"{s.Year}. {Months[s.Month]} {s.Day}–{e.Day}." : $"{Months[s.Month]} {s.Day}. – {Months[e.Month]} {e.Day}.";
    }
}
