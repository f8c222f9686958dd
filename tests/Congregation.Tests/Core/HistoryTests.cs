/*
 * Builds per-person assignment histories for life-and-ministry meetings, field service, public
 * witnessing and public talks from in-memory records. Each test checks how the history names its
 * duties and how LastDate answers, where only dates strictly before the given day count.
 */
using Congregation.Core.Entities;
using Congregation.Core.FieldService;
using Congregation.Core.LifeAndMinistry;
using Congregation.Core.MeetingWorkbook;
using Congregation.Core.PublicTalks;
using Congregation.Core.PublicWitnessing;

namespace Congregation.Tests.Core;

public class HistoryTests
{
    private static readonly Guid Anna = Guid.NewGuid(), Bela = Guid.NewGuid();
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    private static LifeAndMinistryMeeting Week(DateOnly monday, params LifeAndMinistryPart[] parts) =>
        new() { WeekStart = monday, UpdatedAt = Now, UpdatedBy = Guid.Empty, Parts = [.. parts] };

    private static LifeAndMinistryPart Part(DateOnly monday, MeetingSection section, string title, Guid? who, Guid? helper = null, string? type = null) =>
        new() { Id = Guid.NewGuid(), WeekStart = monday, Section = section, Title = title, PartType = type, AssigneeId = who, AssistantId = helper };

    [Fact]
    public void Life_and_ministry_history_files_each_slot_under_its_duty_and_finds_the_last_date_before()
    {
        var w1 = new DateOnly(2025, 3, 3); var w2 = w1.AddDays(7); var w3 = w1.AddDays(14);
        var first = Week(w1, Part(w1, MeetingSection.Treasures, "Bibliaolvasás", Bela),
            Part(w1, MeetingSection.ChristianLiving, "Gyülekezeti bibliatanulmányozás", Anna, Bela));
        first.ChairmanId = Anna;
        var second = Week(w2, Part(w2, MeetingSection.Ministry, "Ápold az érdeklődést!", Anna, Bela),
            Part(w2, MeetingSection.ChristianLiving, "Helyi szükségletek", Bela));
        second.OpeningPrayerId = Bela;
        var third = Week(w3); third.ChairmanId = Anna;

        // Anna chairs w1, conducts the study in w1, is the ministry student in w2 and chairs w3.
        // Bela does the Bible reading and is study reader in w1, then gives the prayer, helps in
        // the ministry part and takes the living part in w2. Within a week the chairman and prayer
        // come before the parts, and parts keep their listed order.
        var h = LifeAndMinistryHistory.Build([first, second, third]);

        Assert.Equal([LifeAndMinistryDuties.Chairman, LifeAndMinistryDuties.CbsConductor, LifeAndMinistryDuties.MinistryStudent, LifeAndMinistryDuties.Chairman],
            h.ForPerson(Anna).Select(a => a.DutyName));
        Assert.Equal([LifeAndMinistryDuties.BibleReading, LifeAndMinistryDuties.CbsReader, LifeAndMinistryDuties.Prayer, LifeAndMinistryDuties.Helper, LifeAndMinistryDuties.LivingPart],
            h.ForPerson(Bela).Select(a => a.DutyName));
        // The chairman slot on w3 is not before w3, so the answer falls back to w1. One day later
        // w3 itself counts, and nothing comes before w1.
        Assert.Equal(w1, h.LastDate(Anna, LifeAndMinistryDuties.Chairman, w3));      // strictly before
        Assert.Equal(w3, h.LastDate(Anna, LifeAndMinistryDuties.Chairman, w3.AddDays(1)));
        Assert.Null(h.LastDate(Anna, LifeAndMinistryDuties.Chairman, w1));
        Assert.Null(h.LastDate(Bela, LifeAndMinistryDuties.Chairman, w3));
        Assert.Empty(h.ForPerson(Guid.NewGuid()));
    }

    [Fact]
    public void Part_duty_names_follow_section_title_and_type()
    {
        var d = new DateOnly(2025, 3, 3);
        // In Treasures the title decides: any other title is the talk and the gems title is
        // spiritual gems. In Ministry the PartType decides, whatever the title.
        Assert.Equal(LifeAndMinistryDuties.TreasuresTalk, LifeAndMinistryDuties.DutyNameForPart(Part(d, MeetingSection.Treasures, "Ki a te Istened?", null)));
        Assert.Equal(LifeAndMinistryDuties.SpiritualGems, LifeAndMinistryDuties.DutyNameForPart(Part(d, MeetingSection.Treasures, "Szellemi kincsek", null)));
        Assert.Equal(LifeAndMinistryDuties.MinistryTalk, LifeAndMinistryDuties.DutyNameForPart(Part(d, MeetingSection.Ministry, "x", null, type: "Beszéd")));
        // The study is recognised from PartType even with a chapter title, but its usual title in
        // the Treasures section is not enough. The assistant slot maps to the reader.
        var cbsByType = Part(d, MeetingSection.ChristianLiving, "Fejezet 12", null, type: "Gyülekezeti BT");
        Assert.True(LifeAndMinistryDuties.IsCbs(cbsByType));
        Assert.False(LifeAndMinistryDuties.IsCbs(Part(d, MeetingSection.Treasures, "Gyülekezeti bibliatanulmányozás", null)));
        Assert.Equal(LifeAndMinistryDuties.CbsReader, LifeAndMinistryDuties.DutyNameForPart(cbsByType, assistant: true));
    }

    [Fact]
    public void Field_service_history_uses_the_given_duty_names_and_skips_the_kingdom_hall_host()
    {
        var d = new DateOnly(2025, 5, 6);
        FieldServiceAssignment A(DateOnly date, bool hall) => new()
        {
            Date = date, StartTime = new TimeOnly(9, 30), ConductorId = Anna, HostId = Bela, HostIsKingdomHall = hall,
            TechnicianId = Bela, UpdatedAt = Now, UpdatedBy = Guid.Empty,
        };
        // Anna conducts on both dates, and Bela hosts and does the technical duty on both, but the
        // second date's host is the kingdom hall.
        var h = FieldServiceHistory.Build([A(d, false), A(d.AddDays(7), true)], "Szántóföldi vezető", null);

        // The passed duty name replaces FieldServiceHistory.Duty for conductors, so the default
        // name finds nothing.
        Assert.Equal(d.AddDays(7), h.LastDate(Anna, "Szántóföldi vezető", d.AddDays(8)));
        Assert.Null(h.LastDate(Anna, FieldServiceHistory.Duty, d.AddDays(8)));
        // Hosting stops at d because the hall-hosted date is skipped, while the technician entry
        // on that date still counts.
        Assert.Equal(d, h.LastDate(Bela, FieldServiceHistory.HostDuty, d.AddDays(30)));
        Assert.Equal(d.AddDays(7), h.LastDate(Bela, FieldServiceHistory.TechnicianDuty, d.AddDays(30)));
        // The label is a fixed word followed by the start time in two-digit hours and minutes,
        // whatever duty name was passed.
        Assert.Equal("Levezető 09:30", h.ForPerson(Anna)[0].Label);
    }

    [Fact]
    public void Public_witnessing_history_dates_sign_ups_by_their_shift()
    {
        var shift = new PublicWitnessingShift { Id = Guid.NewGuid(), LocationId = Guid.NewGuid(), Date = new DateOnly(2025, 6, 2), StartTime = new TimeOnly(8, 0), UpdatedAt = Now, UpdatedBy = Guid.Empty };
        PublicWitnessingSignup S(Guid shiftId) => new() { ShiftId = shiftId, PersonId = Anna, UpdatedAt = Now, UpdatedBy = Guid.Empty };

        // The second sign-up points at a shift that is not passed in, so it is dropped. The kept
        // one takes its date from its shift.
        var h = PublicWitnessingHistory.Build([shift], [S(shift.Id), S(Guid.NewGuid())]);

        Assert.Single(h.ForPerson(Anna));
        Assert.Equal(shift.Date, h.LastDate(Anna, PublicWitnessingHistory.Duty, shift.Date.AddDays(1)));
    }

    [Fact]
    public void Public_talk_history_counts_held_and_earlier_planned_talks_but_not_the_date_being_planned()
    {
        var today = new DateOnly(2025, 4, 10);
        Guid o1 = Guid.NewGuid(), o2 = Guid.NewGuid(), o3 = Guid.NewGuid();
        PublicTalkMeeting M(DateOnly date, Guid outline) => new() { Date = date, SpeakerId = Anna, OutlineId = outline, UpdatedAt = Now, UpdatedBy = Guid.Empty };
        var forDate = today.AddDays(30);
        var meetings = new[] { M(today.AddDays(-60), o1), M(today.AddDays(-7), o1), M(today.AddDays(10), o2), M(forDate, o3), M(forDate.AddDays(7), o3) };

        var h = PublicTalkHistory.Build(meetings, today, forDate);

        // o1 was used 60 and 7 days ago, so its last use is the later one. o2 counts even though
        // it is after today, because it comes before forDate. o3 exists only on and after forDate,
        // so it is absent, and the speaker's last date and outline set follow the same cut.
        Assert.Equal(new OutlineLastUse(today.AddDays(-7), Anna), h.ForOutline(o1));
        Assert.Equal(today.AddDays(10), h.ForOutline(o2)!.Date);
        Assert.Null(h.ForOutline(o3));
        var speaker = h.ForSpeaker(Anna)!;
        Assert.Equal(today.AddDays(10), speaker.LastDate);
        Assert.True(speaker.OutlineIdsGiven.SetEquals([o1, o2]));
        Assert.Null(h.ForSpeaker(Bela));
    }
}
