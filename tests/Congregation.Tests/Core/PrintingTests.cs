/*
 * Each test saves a few records through the fixture's shared Repo, runs one printer's HTML
 * builder, and checks the result for expected text, page counts and page orientation. The
 * builders' output is HTML-decoded first by D, so expected strings can be written with plain
 * accented letters. Pages turns a document into a sheet count. The helpers P, G, FieldServiceAsync
 * and Report stamp every record with the fixture's Now and By values and a fresh Guid where the
 * entity has one.
 */
using System.Net;
using System.Text.RegularExpressions;
using Congregation.Core.Entities;
using Congregation.Core.MeetingWorkbook;
using Congregation.Core.Printing;

namespace Congregation.Tests.Core;

public class PrintingTests : RepositoryFixture
{
    /// <summary>
    /// 3 March 2025 is a Monday, so Monday.AddDays(5) is Saturday 8 March and AddDays(6) is Sunday
    /// 9 March; most dates below are offsets from it.
    /// </summary>
    private static readonly DateOnly Monday = new(2025, 3, 3);

    // The encoder writes Latin-1 letters (á, é) as entities; the checks read decoded text.
    private static async Task<string> D(Task<string> html) => WebUtility.HtmlDecode(await html);

    /// <summary>
    /// Counts only this exact opening tag, so a section written with other attributes or in another
    /// order would not count as a sheet.
    /// </summary>
    private static int Pages(string html) => Regex.Matches(html, "<section class=\"sp\">").Count;

    /// <summary>
    /// The optional callback runs before the save, so changes it makes (address, status, privilege,
    /// group) are stored with the person.
    /// </summary>
    private async Task<Person> P(string name, Action<Person>? set = null)
    {
        var p = new Person { Id = Guid.NewGuid(), DisplayName = name, FullName = name, Gender = Gender.Male, CreatedAt = Now, UpdatedAt = Now, UpdatedBy = By };
        set?.Invoke(p);
        await Repo.SavePersonAsync(p);
        return p;
    }

    private async Task<ServiceGroup> G(string name)
    {
        var g = new ServiceGroup { Id = Guid.NewGuid(), Name = name, CreatedAt = Now, UpdatedAt = Now };
        await Repo.SaveServiceGroupAsync(g);
        return g;
    }

    /// <summary>
    /// Stores a weekly time on the weekday of date and a dated assignment for that date; the
    /// assignment copies the time's 9:30 StartTime, which is what joins the two. Pass kingdomHall
    /// to mark the meeting as held in the hall rather than at the host.
    /// </summary>
    private async Task<FieldServiceMeetingTime> FieldServiceAsync(DateOnly date, Guid? conductor, Guid? host, bool kingdomHall = false)
    {
        var t = new FieldServiceMeetingTime { Id = Guid.NewGuid(), DayOfWeek = date.DayOfWeek, StartTime = new TimeOnly(9, 30), GroupIds = [], Location = "Piactér", UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveFieldServiceMeetingTimeAsync(t);
        await Repo.SaveFieldServiceAssignmentAsync(new FieldServiceAssignment { Date = date, StartTime = t.StartTime, ConductorId = conductor, HostId = host, HostIsKingdomHall = kingdomHall, UpdatedAt = Now, UpdatedBy = By });
        return t;
    }

    [Fact]
    public async Task Weekly_program_prints_the_week_and_several_weeks_on_one_landscape_sheet()
    {
        var chair = await P("Elnök Elek");
        var student = await P("Diák Dénes");
        var host = await P("Gazda Gábor", p => p.Address = "Fő utca 1.");
        // The midweek meeting has a chairman and a single part, number 3, assigned to the student,
        // which the print shows as "3. Bibliaolvasás".
        await Repo.SaveLifeAndMinistryMeetingAsync(new LifeAndMinistryMeeting { WeekStart = Monday, ChairmanId = chair.Id, UpdatedAt = Now, UpdatedBy = By,
            Parts = [new LifeAndMinistryPart { Id = Guid.NewGuid(), WeekStart = Monday, Section = MeetingSection.Treasures, Number = 3, Title = "Bibliaolvasás", AssigneeId = student.Id }] });
        var outline = new PublicTalkOutline { Id = Guid.NewGuid(), Number = 12, Title = "Isten szeret", UpdatedAt = Now, UpdatedBy = By };
        await Repo.SavePublicTalkOutlineAsync(outline);
        var cong = new ExternalCongregation { Id = Guid.NewGuid(), Name = "Szeged", UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveExternalCongregationAsync(cong);
        var speaker = new Speaker { Id = Guid.NewGuid(), Name = "Vendég Viktor", CongregationId = cong.Id, UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveSpeakerAsync(speaker);
        await Repo.SavePublicTalkMeetingAsync(new PublicTalkMeeting { Date = Monday.AddDays(6), SpeakerId = speaker.Id, OutlineId = outline.Id, UpdatedAt = Now, UpdatedBy = By });
        var duty = new DutyType { Id = Guid.NewGuid(), Name = "Hangosítás", Category = DutyCategory.Meeting, EligibilityRule = new EligibilityRule() };
        await Repo.SaveDutyTypeAsync(duty);
        await Repo.SaveMeetingTaskAssignmentAsync(new MeetingTaskAssignment { Date = Monday.AddDays(3), DutyTypeId = duty.Id, Position = 0, PersonId = student.Id, UpdatedAt = Now, UpdatedBy = By });
        // Monday+5 is a Saturday, which is why the print is expected to show "szombat 9:30" and
        // the host's name with his address.
        await FieldServiceAsync(Monday.AddDays(5), chair.Id, host.Id);

        // Sunday 9 March maps back to Monday 3 March, so a week runs Monday to Sunday and
        // WeekLabel shows "3. – 9.".
        Assert.Equal(Monday, WeeklyProgramPrinter.MondayOf(Monday.AddDays(6)));
        Assert.Equal("2025. március 3. – 9.", WeeklyProgramPrinter.WeekLabel(Monday));
        var html = await D(WeeklyProgramPrinter.BuildHtmlAsync(Repo, Monday));
        foreach (var text in new[] { "Elnök Elek", "3. Bibliaolvasás", "Diák Dénes", "12. Isten szeret", "Vendég Viktor — Szeged", "Hangosítás", "szombat 9:30", "Gazda Gábor, Fő utca 1.", "size:A4 portrait" })
            Assert.Contains(text, html);
        // Two weeks fit on one landscape sheet, so there is one section, and the second week
        // carries the label for 10–16 March.
        var two = await D(WeeklyProgramPrinter.BuildMultiWeekHtmlAsync(Repo, Monday, 2));
        Assert.Equal((1, true), (Pages(two), two.Contains("size:A4 landscape")));
        Assert.Contains("2025. március 10. – 16.", two);
    }

    [Fact]
    public async Task Weekly_overview_options_field_service_address_and_landscape()
    {
        var host = await P("Gazda Gábor", p => p.Address = "Fő utca 1.");
        await FieldServiceAsync(Monday.AddDays(1), null, host.Id);
        // Two weeks; the first two runs, portrait, give one sheet per week.
        DateOnly[] weeks = [Monday, Monday.AddDays(7)];

        var full = await D(WeeklyOverviewPrinter.BuildHtmlAsync(Repo, weeks, true, true, false));
        Assert.Equal(2, Pages(full));
        Assert.Contains("Gazda Gábor, Fő utca 1.", full);
        // Same call with only the second flag turned off: the host name stays and the address
        // goes.
        var noAddress = await D(WeeklyOverviewPrinter.BuildHtmlAsync(Repo, weeks, true, false, false));
        Assert.Contains("Gazda Gábor", noAddress);
        Assert.DoesNotContain("Fő utca", noAddress);
        // With the first flag off and the third on, both weeks share one landscape sheet and the
        // field service heading is absent.
        var landscape = await D(WeeklyOverviewPrinter.BuildHtmlAsync(Repo, weeks, false, true, true));
        Assert.Equal((1, true, false), (Pages(landscape), landscape.Contains("size:A4 landscape"), landscape.Contains("Szántóföldi szolgálat")));
    }

    [Fact]
    public async Task People_list_privileges_inactive_people_and_page_breaks()
    {
        var g = await G("Észak");
        await P("Aladár Vén", p => { p.Privilege = CongregationPrivilege.Elder; p.ServiceGroupId = g.Id; p.MobilePhone = "+3630111"; });
        await P("Béla Tétlen", p => p.Status = PersonStatus.Inactive);

        // Flags (true, false): the row reads name, group, mobile, the privilege column shows
        // "Vén", and the inactive person is left out.
        var html = await D(PeopleListPrinter.BuildHtmlAsync(Repo, true, false));
        Assert.Contains("Aladár Vén</td><td>Észak</td><td>+3630111", html);
        Assert.Contains("<td>Vén</td>", html);
        Assert.DoesNotContain("Béla Tétlen", html);
        // Flags (false, true): the inactive person appears and the privilege header "Kiváltság"
        // does not.
        var plain = await D(PeopleListPrinter.BuildHtmlAsync(Repo, false, true));
        Assert.Contains("Béla Tétlen", plain);
        Assert.DoesNotContain("Kiváltság", plain);

        // Forty more active people plus Aladár make 41 rows with inactive people hidden, and that
        // must spill onto a second sheet.
        for (var i = 0; i < 40; i++) await P($"Hírnök {i:D2}");
        Assert.Equal(2, Pages(await D(PeopleListPrinter.BuildHtmlAsync(Repo, false, false))));
    }

    [Fact]
    public async Task Field_service_groups_options_reach_their_parameters_in_the_callers_order()
    {
        var g = await G("Észak");
        await P("Aladár Vén", p => { p.Privilege = CongregationPrivilege.Elder; p.ServiceGroupId = g.Id; });
        await P("Béla Tétlen", p => { p.Status = PersonStatus.Inactive; p.ServiceGroupId = g.Id; });

        // The print page passes (withPrivileges, withSummary, includeInactive).
        var html = await D(FieldServiceGroupsPrinter.BuildHtmlAsync(Repo, true, false, false));
        // With privileges on, the elder count for the group is 1; Béla is inactive and, with
        // inactive people off, is neither listed nor counted.
        Assert.Contains("Vének</b></td><td>1", html);
        Assert.Contains("Aladár Vén", html);
        Assert.DoesNotContain("Béla Tétlen", html);
        Assert.DoesNotContain("Összesítés", html);
        // With summary and inactive on, both members are joined in one comma-separated cell and
        // the member count reads "2 fő", while the privilege rows disappear.
        var other = await D(FieldServiceGroupsPrinter.BuildHtmlAsync(Repo, false, true, true));
        Assert.Contains("Aladár Vén, Béla Tétlen", other);
        Assert.Contains("Tagok</b></td><td>2 fő", other);
        Assert.DoesNotContain("Vének", other);
        // GroupsListPrinter given (false, true) must produce exactly the same decoded HTML as the
        // run above.
        Assert.Equal(other, await D(GroupsListPrinter.BuildHtmlAsync(Repo, false, true)));
    }

    [Fact]
    public async Task Congregation_roles_print_person_helpers_and_custom_titles_one_page_per_group()
    {
        var a = await P("Titkár Tamás");
        var b = await P("Segítő Sándor");
        // A fixed role key prints its own title "Titkár", and Helper1Id adds the helper after the
        // holder in the same cell.
        await Repo.SaveCongregationRoleAssignmentAsync(new CongregationRoleAssignment { RoleKey = "SEC.Secretary", PersonId = a.Id, Helper1Id = b.Id, UpdatedAt = Now, UpdatedBy = By });
        // A custom role key prints the CustomTitle instead; roles nobody holds, such as
        // "Szolgálatfelvigyázó", are not printed at all.
        await Repo.SaveCongregationRoleAssignmentAsync(new CongregationRoleAssignment { RoleKey = "Custom.1", CustomTitle = "Kertész", PersonId = b.Id, UpdatedAt = Now, UpdatedBy = By });

        var html = await D(CongregationRolesPrinter.BuildHtmlAsync(Repo));
        Assert.Contains("<td>Titkár</td><td class=\"n1\">Titkár Tamás, Segítő Sándor</td>", html);
        Assert.Contains("<td>Kertész</td><td class=\"n1\">Segítő Sándor</td>", html);
        Assert.DoesNotContain("Szolgálatfelvigyázó", html);
        // The two roles land on two sheets, one per role group.
        Assert.Equal(2, Pages(html));
    }

    [Fact]
    public async Task Congregation_events_in_range_with_group_and_page_breaks()
    {
        var g = await G("Dél");
        // Ten events on consecutive days, 3 to 12 March at 18:00, all in group Dél; ten of them
        // fill two sheets.
        for (var i = 0; i < 10; i++)
            await Repo.SaveCongregationEventAsync(new CongregationEvent { Id = Guid.NewGuid(), Name = $"Esemény {i}", StartDate = Monday.AddDays(i), StartTime = new TimeOnly(18, 0), ServiceGroupId = g.Id, UpdatedAt = Now, UpdatedBy = By });
        // 3 June lies outside the 3 March to 3 April range, so "Későbbi" must not appear.
        await Repo.SaveCongregationEventAsync(new CongregationEvent { Id = Guid.NewGuid(), Name = "Későbbi", StartDate = Monday.AddMonths(3), UpdatedAt = Now, UpdatedBy = By });

        var html = await D(CongregationEventsPrinter.BuildHtmlAsync(Repo, Monday, Monday.AddMonths(1)));
        Assert.Contains("Esemény 9", html);
        Assert.Contains("Csoport: Dél", html);
        Assert.Contains("hétfő, 2025. március 3. 18:00", html);
        Assert.DoesNotContain("Későbbi", html);
        Assert.Equal(2, Pages(html));
    }

    [Fact]
    public async Task Public_talk_schedule_defaults_to_upcoming_meetings_and_honours_a_range()
    {
        var chair = await P("Elnök Elek", p => { p.FirstName = "Elek"; p.LastName = "Elnök"; });
        var speaker = new Speaker { Id = Guid.NewGuid(), Name = "Vendég Viktor", UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveSpeakerAsync(speaker);
        // Built from today's date so the meetings are always in the future when the default,
        // upcoming-only print runs.
        var soon = DateOnly.FromDateTime(DateTime.Today).AddDays(7);
        await Repo.SavePublicTalkMeetingAsync(new PublicTalkMeeting { Date = soon, SpeakerId = speaker.Id, ChairmanId = chair.Id, OutlineTitleOverride = "Különleges előadás", SongNumber = 41, UpdatedAt = Now, UpdatedBy = By });
        // Seventy days after the first, so the default print reaches at least that far ahead,
        // while the single-day range soon..soon leaves this meeting out.
        await Repo.SavePublicTalkMeetingAsync(new PublicTalkMeeting { Date = soon.AddDays(70), SpecialLabel = "Kongresszus", UpdatedAt = Now, UpdatedBy = By });
        // The sender line is built from the profile as "Name (Number)".
        await Repo.SaveCongregationProfileAsync(new CongregationProfile { Id = Guid.NewGuid(), Code = "X", Name = "Budapest-Dél", Number = "1234", UpdatedAt = Now, UpdatedBy = By });

        var html = await D(PublicTalkSchedulePrinter.BuildHtmlAsync(Repo));
        foreach (var text in new[] { "Küldő: Budapest-Dél (1234)", "Elnök Elek", "Vendég Viktor", "Különleges előadás", "<td>41</td>", "Kongresszus" })
            Assert.Contains(text, html);
        var ranged = await D(PublicTalkSchedulePrinter.BuildHtmlAsync(Repo, soon, soon));
        Assert.DoesNotContain("Kongresszus", ranged);

        // Each meeting's table is counted once against the page: five meetings fit one sheet.
        foreach (var week in new[] { 14, 21, 28 })
            await Repo.SavePublicTalkMeetingAsync(new PublicTalkMeeting { Date = soon.AddDays(week), SpecialLabel = "Körzetfelvigyázó", UpdatedAt = Now, UpdatedBy = By });
        // Decoding is skipped here because Pages only looks at tags.
        Assert.Equal(1, Pages(await PublicTalkSchedulePrinter.BuildHtmlAsync(Repo)));
    }

    [Fact]
    public async Task Field_service_schedule_splits_hall_and_home_meetings_and_clips_days()
    {
        var conductor = await P("Vezető Vilmos");
        var host = await P("Gazda Gábor", p => p.Address = "Fő utca 1.");
        // A hall meeting on Tuesday with a conductor and a home meeting on Saturday with a host
        // give one table of each kind.
        await FieldServiceAsync(Monday.AddDays(1), conductor.Id, null, kingdomHall: true);
        await FieldServiceAsync(Monday.AddDays(5), null, host.Id);

        // The third argument false gives portrait; the host is printed as "name — address".
        var html = await D(FieldServiceSchedulePrinter.BuildHtmlAsync(Repo, [Monday], false));
        Assert.Contains("<th>Vezető</th><th>Techn.</th>", html);
        Assert.Contains("Vezető Vilmos", html);
        Assert.Contains("Gazda Gábor — Fő utca 1.", html);
        Assert.Contains("size:A4 portrait", html);
        // With clipEnd Wednesday 5 March the Saturday home meeting falls outside the clipped days,
        // so its host is gone.
        var clipped = await D(FieldServiceSchedulePrinter.BuildHtmlAsync(Repo, [Monday], true, clipEnd: Monday.AddDays(2)));
        Assert.Contains("size:A4 landscape", clipped);
        Assert.DoesNotContain("Gazda Gábor", clipped);

        // Each table is counted once against the page: eight weeks with two evenings fit one sheet.
        foreach (var day in new[] { 2, 3 })
            await Repo.SaveCongregationEventAsync(new CongregationEvent { Id = Guid.NewGuid(), Name = "Közösségi est", StartDate = Monday.AddDays(day), UpdatedAt = Now, UpdatedBy = By });
        // Eight weeks, 3 March to 21 April, with the two extra evenings on Wednesday and Thursday
        // of the first week.
        Assert.Equal(1, Pages(await FieldServiceSchedulePrinter.BuildHtmlAsync(Repo, [.. Enumerable.Range(0, 8).Select(w => Monday.AddDays(7 * w))], false)));
    }

    [Fact]
    public async Task Attendance_modes_split_midweek_and_weekend_months()
    {
        // Service year 2025: September 2024 to August 2025.
        foreach (var (date, n) in new[] { (new DateOnly(2024, 9, 5), 40), (new DateOnly(2024, 9, 12), 50), (new DateOnly(2024, 9, 8), 70), (new DateOnly(2025, 9, 4), 99) })
            await Repo.SaveMeetingAttendanceAsync(new MeetingAttendance { Date = date, InPerson = n - 5, Online = 5, UpdatedAt = Now, UpdatedBy = By });

        // Each record totals n, as InPerson n−5 plus Online 5. Thursdays 5 and 12 September sum to
        // 40 + 50 = 90, averaging 45 over two meetings; Sunday 8 September gives one meeting of
        // 70. 4 September 2025 belongs to service year 2026, so 99 never appears.
        var html = await D(AttendancePrinter.BuildHtmlAsync(Repo, 2025, AttendancePrinter.Mode.Combined));
        Assert.Contains("<td>Szep</td><td>2</td><td>90</td><td>90</td><td>180</td><td>45</td>", html);
        Assert.Contains("<td>Szep</td><td>1</td><td>70</td><td>70</td><td>140</td><td>70</td>", html);
        Assert.DoesNotContain("99", html);
        // Weekend mode prints only the weekend table.
        var weekend = await D(AttendancePrinter.BuildHtmlAsync(Repo, 2025, AttendancePrinter.Mode.Weekend));
        Assert.Equal((false, true), (weekend.Contains("Hét közbeni"), weekend.Contains("Hétvégi")));
    }

    [Fact]
    public async Task Territory_record_lists_the_last_four_assignments_per_territory()
    {
        var p = await P("Kiadó Kálmán");
        var t2 = new Territory { Id = Guid.NewGuid(), Number = "2", Name = "Belváros", UpdatedAt = Now, UpdatedBy = By };
        var t10 = new Territory { Id = Guid.NewGuid(), Number = "10", UpdatedAt = Now, UpdatedBy = By };
        // Territory 10 is saved first, yet 2 must be listed before it, so the order follows the
        // numbers and neither the save order nor text order, where "10" sorts before "2".
        await Repo.SaveTerritoryAsync(t10);
        await Repo.SaveTerritoryAsync(t2);
        // Five assignments, 2020 to 2024, each returned on 1 March; only the four latest (2021 to
        // 2024) are listed, so 2020's dates must be absent.
        for (var i = 0; i < 5; i++)
            await Repo.SaveTerritoryAssignmentAsync(new TerritoryAssignment { Id = Guid.NewGuid(), TerritoryId = t2.Id, PersonId = p.Id, DateOut = new DateOnly(2020 + i, 1, 10), DateReturned = new DateOnly(2020 + i, 3, 1), UpdatedAt = Now, UpdatedBy = By });

        var html = await D(TerritoryRecordPrinter.BuildHtmlAsync(Repo));
        Assert.True(html.IndexOf(">2<br>Belváros") < html.IndexOf(">10<"));
        Assert.Contains("<td>2024.03.01.</td>", html);
        Assert.DoesNotContain("2020.01.10.", html);
        Assert.Contains("Kiadó Kálmán<br>2021.01.10. – 2021.03.01.", html);
    }

    [Fact]
    public async Task Circuit_overseer_agenda_lists_the_visit_day_meetings_and_the_weekend()
    {
        var conductor = await P("Vezető Vilmos");
        // Both meeting schedules sit on Tuesday at 18:00, the visit day, so the agenda has
        // meetings to list for that day.
        foreach (var type in new[] { EventType.MidweekMeeting, EventType.WeekendMeeting })
            await Repo.SaveCongregationMeetingScheduleAsync(new CongregationMeetingSchedule { EventType = type, DayOfWeek = DayOfWeek.Tuesday, StartTime = new TimeOnly(18, 0), IsActive = true, HorizonDays = 90, UpdatedAt = Now, UpdatedBy = By });
        await Repo.SaveCongregationEventAsync(new CongregationEvent { Id = Guid.NewGuid(), Name = "Látogatás", Type = CongregationEventType.CircuitOverseerVisit, StartDate = Monday.AddDays(1), UpdatedAt = Now, UpdatedBy = By });
        // The visit day's 9:30 field service meeting and its conductor must appear under "kedd,
        // március 4.", and Saturday and Sunday make up the weekend entry.
        await FieldServiceAsync(Monday.AddDays(1), conductor.Id, null);

        var html = await D(CircuitOverseerWeekAgendaPrinter.BuildHtmlAsync(Repo, Monday, Monday.AddDays(6)));
        Assert.Contains("kedd, március 4.<br>9:30 — Vezető Vilmos", html);
        Assert.Contains("szombat, március 8.<br>vasárnap, március 9.", html);
        Assert.Equal(1, Pages(html));
    }

    /// <summary>
    /// Every report is marked as participated; hours may be null, which prints as an empty cell.
    /// </summary>
    private Task Report(Person p, int year, int month, int? hours, int studies = 0, bool aux = false) =>
        Repo.SaveFieldServiceReportAsync(new FieldServiceReport { Id = Guid.NewGuid(), PersonId = p.Id, Year = year, Month = month, Participated = true, Hours = hours, BibleStudies = studies, AuxiliaryPioneer = aux, UpdatedAt = Now, UpdatedBy = By });

    [Fact]
    public async Task Field_service_summary_totals_each_category_of_the_month()
    {
        var pioneer = await P("Úttörő Ödön", p => p.PioneerStatus = PioneerStatus.Regular);
        var publisher = await P("Hírnök Hugó");
        await Report(pioneer, 2025, 3, 50, 2);
        // The publisher's March report has no hours, so the publisher row shows an empty hours
        // cell and one study; the April report lies outside the month.
        await Report(publisher, 2025, 3, null, 1);
        await Report(publisher, 2025, 4, 10);

        var html = await D(FieldServiceSummaryPrinter.BuildHtmlAsync(Repo, 2025, 3));
        Assert.Contains("Március hónap", html);
        Assert.Contains("Hírnökök</strong></td><td style='text-align:center;'>1</td><td style='text-align:center;'></td><td style='text-align:center;'>1</td>", html);
        Assert.Contains("Általános úttörők</strong></td><td style='text-align:center;'>1</td><td style='text-align:center;'>50</td><td style='text-align:center;'>2</td>", html);
        // Totals: 2 reports, 50 hours (only the pioneer's), and 2 + 1 = 3 studies.
        Assert.Contains("Összesen</strong></td><td style='text-align:center;'>2</td><td style='text-align:center;'>50</td><td style='text-align:center;'>3</td>", html);
    }

    [Fact]
    public async Task Analysis_report_sums_the_service_year()
    {
        var a = await P("Aktív Anna");
        await P("Tétlen Tamás");
        // Six months, March to August 2025, at 5 hours each make the 30 service hours of service
        // year 2025 (September 2024 to August 2025).
        for (var m = 3; m <= 8; m++) await Report(a, 2025, m, 5, 1);
        // August 2024 belongs to service year 2024, so its 99 hours stay out of the total.
        await Report(a, 2024, 8, 99);
        // 6 October 2024 is a Sunday, so 60 in person plus 20 online give the weekend figure of
        // 80.
        await Repo.SaveMeetingAttendanceAsync(new MeetingAttendance { Date = new DateOnly(2024, 10, 6), InPerson = 60, Online = 20, UpdatedAt = Now, UpdatedBy = By });
        var t = new Territory { Id = Guid.NewGuid(), Number = "1", UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveTerritoryAsync(t);
        await Repo.SaveTerritoryAssignmentAsync(new TerritoryAssignment { Id = Guid.NewGuid(), TerritoryId = t.Id, PersonId = a.Id, DateOut = new DateOnly(2024, 11, 1), DateReturned = new DateOnly(2025, 1, 5), UpdatedAt = Now, UpdatedBy = By });

        // Tamás has no reports and is counted inactive; Anna is active. The regex allows any text
        // in the middle cell and checks the value in the third.
        var html = await D(AnalysisReportPrinter.BuildHtmlAsync(Repo, 2025));
        foreach (var (title, value) in new[] { ("Hétvégi összejövetel", 80), ("Aktív hírnökök", 1), ("Tétlen hírnökök", 1), ("Szolgálati órák", 30), ("Bejárt területek", 1) })
            Assert.Matches($"{title}</td><td>[^<]*</td><td class=\"n1\">{value}<", html);
    }
}
