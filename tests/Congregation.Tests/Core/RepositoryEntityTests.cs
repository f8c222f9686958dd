/*
 * Exercises the repository's round trips entity by entity through the fixture's Repo. Each test
 * saves records, reads them back, then changes and re-saves them to check that a save replaces the
 * stored row and its child lists. It then deletes and checks what remains. The tests also pin down
 * read ordering, keys other than Id such as dates, date plus start time or territory, the effects
 * of deleting a person, and that saving a slot queues an outbox entry.
 */
using Congregation.Core.Entities;
using Congregation.Core.MeetingWorkbook;
using static Congregation.Tests.Core.RepositorySyncTests;

namespace Congregation.Tests.Core;

public class RepositoryEntityTests : RepositoryFixture
{
    /// <summary>
    /// A fixed Monday anchors every dated record; week ranges run from Monday to Monday.AddDays(6).
    /// </summary>
    private static readonly DateOnly Monday = new(2025, 3, 3);

    [Fact]
    public async Task People_with_duties_contacts_and_unavailability_and_person_delete_cascade()
    {
        var p = NewPerson("Kovács János");
        // The role list and the extra columns are set before the first save so the read-back below
        // covers each of them.
        p.CongregationRoles = [CongregationRole.Elder, CongregationRole.RegularPioneer];
        p.Latitude = 47.5; p.BaptismDate = new DateOnly(1990, 5, 1); p.FamilyStatus = FamilyStatus.Married; p.IsRemoved = true;
        await Repo.SavePersonAsync(p);
        // The eligibility rule's role and gender lists are stored with the duty type and must come
        // back element for element.
        var duty = new DutyType { Id = Guid.NewGuid(), Name = "Hangosítás", Category = DutyCategory.Meeting, Section = DutySection.Tasks,
            EligibilityRule = new EligibilityRule { AllowedRoles = [CongregationRole.Elder], AllowedGenders = [Gender.Male] } };
        await Repo.SaveDutyTypeAsync(duty);
        await Repo.SavePersonDutyTypeAssignmentAsync(new PersonDutyTypeAssignment { PersonId = p.Id, DutyTypeId = duty.Id });
        var contact = new EmergencyContact { Id = Guid.NewGuid(), PersonId = p.Id, Name = "Kovács Éva", Mobile = "+36301234567" };
        await Repo.SaveEmergencyContactAsync(contact);
        await Repo.SaveUnavailabilityEntryAsync(new UnavailabilityEntry { Id = Guid.NewGuid(), PersonId = p.Id, DateRangeStart = Monday, DateRangeEnd = Monday.AddDays(6), Reason = "Szabadság" });

        var read = (await Repo.FindPersonAsync(p.Id))!;
        Assert.Equal(p.CongregationRoles, read.CongregationRoles);
        // CreatedAt is expected to read back equal to Now.
        Assert.Equal((47.5, p.BaptismDate, FamilyStatus.Married, true, Now), (read.Latitude!.Value, read.BaptismDate, read.FamilyStatus, read.IsRemoved, read.CreatedAt));
        var rule = (await Repo.FindDutyTypeAsync(duty.Id))!.EligibilityRule;
        Assert.Equal([CongregationRole.Elder], rule.AllowedRoles);
        Assert.Equal([Gender.Male], rule.AllowedGenders);
        Assert.Equal(duty.Id, Assert.Single(await Repo.GetDutyTypeAssignmentsForPersonAsync(p.Id)).DutyTypeId);
        Assert.Equal("Szabadság", Assert.Single(await Repo.GetUnavailabilityForPersonAsync(p.Id)).Reason);

        // Clearing CongregationRoles to an empty list and re-saving must leave zero roles, so a
        // save replaces the stored role list rather than merging into it.
        read.DisplayName = "Kovács J."; read.CongregationRoles = [];
        await Repo.SavePersonAsync(read);
        // Setting Mobile to null and re-saving must store null, not keep the earlier number.
        contact.Mobile = null;
        await Repo.SaveEmergencyContactAsync(contact);
        Assert.Equal(("Kovács J.", 0), (Assert.Single(await Repo.GetAllPeopleAsync()).DisplayName, (await Repo.FindPersonAsync(p.Id))!.CongregationRoles.Count));
        Assert.Null(Assert.Single(await Repo.GetEmergencyContactsForPersonAsync(p.Id)).Mobile);
        await Repo.DeleteEmergencyContactAsync(contact.Id);
        Assert.Empty(await Repo.GetEmergencyContactsForPersonAsync(p.Id));

        // Rows pointing at the person (foreign keys are on here) are removed or cleared.
        await Repo.SaveEmergencyContactAsync(contact);
        // The slot carries Guid.Empty as its ScheduleEventId, yet it is read back under ev.Id, so
        // saving an event ties its slots to that event whatever id they hold.
        var ev = new ScheduleEvent { Id = Guid.NewGuid(), Date = Monday, EventType = EventType.MidweekMeeting, UpdatedAt = Now, UpdatedBy = By,
            Slots = [new AssignmentSlot { Id = Guid.NewGuid(), ScheduleEventId = Guid.Empty, DutyTypeId = duty.Id, AssignedPersonId = p.Id }] };
        await Repo.SaveScheduleEventAsync(ev);
        await Repo.SaveFieldServiceAssignmentAsync(new FieldServiceAssignment { Date = Monday, StartTime = new TimeOnly(9, 30), ConductorId = p.Id, UpdatedAt = Now, UpdatedBy = By });
        // Deleting the person removes the contact, duty-type assignment and unavailability entry.
        // The slot and the field-service assignment stay, with their person reference set to null.
        await Repo.DeletePersonAsync(p.Id);
        Assert.Null(await Repo.FindPersonAsync(p.Id));
        Assert.Empty(await Repo.GetEmergencyContactsForPersonAsync(p.Id));
        Assert.Empty(await Repo.GetAllPersonDutyTypeAssignmentsAsync());
        Assert.Empty(await Repo.GetAllUnavailabilityAsync());
        Assert.Null(Assert.Single((await Repo.FindScheduleEventAsync(ev.Id))!.Slots).AssignedPersonId);
        Assert.Null(Assert.Single(await Repo.GetFieldServiceAssignmentsInRangeAsync(Monday, Monday)).ConductorId);
        // Deleting an unknown duty type id raises nothing and leaves the existing duty type in
        // place.
        await Repo.DeleteDutyTypeAsync(Guid.NewGuid());
        Assert.Single(await Repo.GetAllDutyTypesAsync());
    }

    [Fact]
    public async Task Groups_meeting_times_field_service_assignments_and_cleaning()
    {
        var north = new ServiceGroup { Id = Guid.NewGuid(), Name = "Észak", CreatedAt = Now, UpdatedAt = Now };
        var south = new ServiceGroup { Id = Guid.NewGuid(), Name = "Dél", CreatedAt = Now, UpdatedAt = Now };
        await Repo.SaveServiceGroupAsync(north);
        await Repo.SaveServiceGroupAsync(south);
        // GroupIds is a list stored with the meeting time and must come back with the same
        // contents.
        var time = new FieldServiceMeetingTime { Id = Guid.NewGuid(), DayOfWeek = DayOfWeek.Saturday, StartTime = new TimeOnly(9, 30), Location = "Királyság-terem", GroupIds = [north.Id, south.Id], UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveFieldServiceMeetingTimeAsync(time);
        var fs = new FieldServiceAssignment { Date = Monday.AddDays(5), StartTime = time.StartTime, GroupId = north.Id, Combined = true, UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveFieldServiceAssignmentAsync(fs);

        // Groups come back ordered by name, so Dél precedes Észak even though north was saved
        // first.
        Assert.Equal(["Dél", "Észak"], (await Repo.GetAllServiceGroupsAsync()).Select(g => g.Name));
        Assert.Equal(time.GroupIds, Assert.Single(await Repo.GetAllFieldServiceMeetingTimesAsync()).GroupIds);
        var readFs = Assert.Single(await Repo.GetFieldServiceAssignmentsInRangeAsync(Monday, Monday.AddDays(6)));
        Assert.Equal((north.Id, true, new TimeOnly(9, 30)), (readFs.GroupId, readFs.Combined, readFs.StartTime));

        // Re-saving must update the same rows: the group is renamed, GroupIds is replaced by south
        // alone, and the assignment, found again by date and start time, gains the note.
        north.Name = "Észak-kelet"; time.GroupIds = [south.Id]; fs.Note = "Piac";
        await Repo.SaveServiceGroupAsync(north);
        await Repo.SaveFieldServiceMeetingTimeAsync(time);
        await Repo.SaveFieldServiceAssignmentAsync(fs);
        Assert.Contains(await Repo.GetAllServiceGroupsAsync(), g => g.Name == "Észak-kelet");
        Assert.Equal([south.Id], Assert.Single(await Repo.GetAllFieldServiceMeetingTimesAsync()).GroupIds);
        Assert.Equal("Piac", Assert.Single(await Repo.GetFieldServiceAssignmentsInRangeAsync(Monday, Monday.AddDays(6))).Note);

        var cleaning = new DutyType { Id = Guid.NewGuid(), Name = "Takarítás", Category = DutyCategory.Cleaning, EligibilityRule = new EligibilityRule { AllowedRoles = [], AllowedGenders = [] } };
        await Repo.SaveDutyTypeAsync(cleaning);
        // SetCleaningGroupsAsync sets the whole group list for a date and duty type: the second
        // call with only south removes north's row, leaving a single assignment.
        await Repo.SetCleaningGroupsAsync(Monday, cleaning.Id, [north.Id, south.Id], Now, By);
        await Repo.SetCleaningGroupsAsync(Monday, cleaning.Id, [south.Id], Now, By);
        Assert.Equal(south.Id, Assert.Single(await Repo.GetCleaningAssignmentsInRangeAsync(Monday, Monday)).ServiceGroupId);
        // One cleaning assignment is removed by date, duty type and group together.
        await Repo.DeleteCleaningAssignmentAsync(Monday, cleaning.Id, south.Id);

        // Field-service assignments are deleted by date and start time, not by an Id.
        await Repo.DeleteFieldServiceAssignmentAsync(fs.Date, fs.StartTime);
        await Repo.DeleteFieldServiceMeetingTimeAsync(time.Id);
        await Repo.DeleteServiceGroupAsync(north.Id);
        // Empty because south's cleaning row was deleted above.
        Assert.Empty(await Repo.GetCleaningAssignmentsInRangeAsync(Monday, Monday));
        Assert.Empty(await Repo.GetFieldServiceAssignmentsInRangeAsync(Monday, Monday.AddDays(6)));
        Assert.Empty(await Repo.GetAllFieldServiceMeetingTimesAsync());
        Assert.Equal("Dél", Assert.Single(await Repo.GetAllServiceGroupsAsync()).Name);
    }

    [Fact]
    public async Task Meetings_with_parts_and_schedule_events_with_slots()
    {
        var chairman = NewPerson("Nagy Péter");
        await Repo.SavePersonAsync(chairman);
        // Local factory for Treasures parts of the same week that differ only in ordinal and
        // title.
        LifeAndMinistryPart Part(int ordinal, string title) => new() { Id = Guid.NewGuid(), WeekStart = Monday, Ordinal = ordinal, Section = MeetingSection.Treasures, Title = title, Minutes = 10 };
        var meeting = new LifeAndMinistryMeeting { WeekStart = Monday, WeekLabel = "március 3–9.", OpeningSong = 12, ChairmanId = chairman.Id, UpdatedAt = Now, UpdatedBy = By,
            Parts = [Part(2, "Bibliaolvasás"), Part(1, "Kincsek")] };
        await Repo.SaveLifeAndMinistryMeetingAsync(meeting);
        var read = (await Repo.FindLifeAndMinistryMeetingAsync(Monday))!;
        Assert.Equal((12, chairman.Id), (read.OpeningSong, read.ChairmanId));
        // The parts were saved with ordinals 2 then 1, and they come back sorted by Ordinal rather
        // than in insertion order.
        Assert.Equal(["Kincsek", "Bibliaolvasás"], read.Parts.Select(p => p.Title));

        // Dropping the second part and re-saving must delete it from storage, while the new
        // assignee and draft flag must persist.
        read.Parts.RemoveAt(1);
        read.Parts[0].AssigneeId = chairman.Id;
        read.IsDraft = true;
        await Repo.SaveLifeAndMinistryMeetingAsync(read);
        read = Assert.Single(await Repo.GetLifeAndMinistryMeetingsInRangeAsync(Monday, Monday.AddDays(6)));
        Assert.True(read.IsDraft);
        Assert.Equal(chairman.Id, Assert.Single(read.Parts).AssigneeId);
        // Meetings are keyed by WeekStart, so delete and find both take the Monday.
        await Repo.DeleteLifeAndMinistryMeetingAsync(Monday);
        Assert.Null(await Repo.FindLifeAndMinistryMeetingAsync(Monday));

        var duty = new DutyType { Id = Guid.NewGuid(), Name = "Rendfenntartó", Category = DutyCategory.Meeting, EligibilityRule = new EligibilityRule { AllowedRoles = [], AllowedGenders = [] } };
        await Repo.SaveDutyTypeAsync(duty);
        // The event is saved without slots; the slot is added on its own afterwards, pointing at
        // the event through ScheduleEventId.
        var ev = new ScheduleEvent { Id = Guid.NewGuid(), Date = Monday, EventType = EventType.MidweekMeeting, UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveScheduleEventAsync(ev);
        var slot = new AssignmentSlot { Id = Guid.NewGuid(), ScheduleEventId = ev.Id, DutyTypeId = duty.Id, Status = AssignmentSlotStatus.Published };
        await Repo.SaveAssignmentSlotAsync(slot);
        Assert.Equal(AssignmentSlotStatus.Published, Assert.Single((await Repo.FindScheduleEventAsync(ev.Id))!.Slots).Status);
        // Saving a slot queues an outbox entry of type ScheduleEvent whose UTF-8 payload contains
        // the slot id, so the change is recorded against the parent event.
        Assert.Contains(await Repo.GetOutboxAsync(), e => e.EntityType == "ScheduleEvent" && e.Payload.Length > 0 && System.Text.Encoding.UTF8.GetString(e.Payload).Contains(slot.Id.ToString()));
        await Repo.DeleteAssignmentSlotAsync(slot.Id);
        // Deleting the slot leaves the event in place with an empty Slots list.
        Assert.Empty(Assert.Single(await Repo.GetScheduleEventsInRangeAsync(Monday, Monday)).Slots);
        await Repo.DeleteScheduleEventAsync(ev.Id);
        Assert.Null(await Repo.FindScheduleEventAsync(ev.Id));
    }

    [Fact]
    public async Task Talks_speakers_and_congregations()
    {
        var outline = new PublicTalkOutline { Id = Guid.NewGuid(), Number = 17, Title = "Dicsőítsd Istent!", IsActive = true, UpdatedAt = Now, UpdatedBy = By };
        var cong = new ExternalCongregation { Id = Guid.NewGuid(), Name = "Szeged-Kelet", UpdatedAt = Now, UpdatedBy = By };
        var speaker = new Speaker { Id = Guid.NewGuid(), Name = "Tóth Ádám", CongregationId = cong.Id, Privilege = CongregationPrivilege.Elder, TalkNumbers = "17,25", UpdatedAt = Now, UpdatedBy = By };
        await Repo.SavePublicTalkOutlineAsync(outline);
        await Repo.SaveExternalCongregationAsync(cong);
        await Repo.SaveSpeakerAsync(speaker);
        var sunday = Monday.AddDays(6);
        // Public talk meetings are keyed by date: find and delete below take the Sunday, and the
        // override name and host request status are stored with the row.
        var talk = new PublicTalkMeeting { Date = sunday, SpeakerId = speaker.Id, OutlineId = outline.Id, SongNumber = 3, HostRequestStatus = MealHostRequestStatus.Pending, SpeakerNameOverride = "T. Ádám", UpdatedAt = Now, UpdatedBy = By };
        await Repo.SavePublicTalkMeetingAsync(talk);

        Assert.Equal(17, Assert.Single(await Repo.GetAllPublicTalkOutlinesAsync()).Number);
        Assert.Equal(("17,25", cong.Id, CongregationPrivilege.Elder), (Assert.Single(await Repo.GetAllSpeakersAsync()).TalkNumbers, speaker.CongregationId!.Value, speaker.Privilege));
        var read = (await Repo.FindPublicTalkMeetingAsync(sunday))!;
        Assert.Equal((speaker.Id, outline.Id, 3, MealHostRequestStatus.Pending, "T. Ádám"), (read.SpeakerId!.Value, read.OutlineId!.Value, read.SongNumber!.Value, read.HostRequestStatus, read.SpeakerNameOverride));

        // Clearing SongNumber must be stored as null rather than leaving the old number.
        read.SongNumber = null; read.Notes = "Vendég";
        await Repo.SavePublicTalkMeetingAsync(read);
        speaker.IsActive = false;
        await Repo.SaveSpeakerAsync(speaker);
        read = Assert.Single(await Repo.GetPublicTalkMeetingsInRangeAsync(Monday, sunday));
        Assert.Equal((null, "Vendég"), (read.SongNumber, read.Notes));
        Assert.False(Assert.Single(await Repo.GetAllSpeakersAsync()).IsActive);

        // Deletes run in this order: the meeting before the speaker and outline it references, and
        // the speaker before its congregation.
        await Repo.DeletePublicTalkMeetingAsync(sunday);
        await Repo.DeleteSpeakerAsync(speaker.Id);
        await Repo.DeleteExternalCongregationAsync(cong.Id);
        await Repo.DeletePublicTalkOutlineAsync(outline.Id);
        Assert.Empty(await Repo.GetAllPublicTalkMeetingsAsync());
        Assert.Empty(await Repo.GetAllSpeakersAsync());
        Assert.Empty(await Repo.GetAllExternalCongregationsAsync());
        Assert.Empty(await Repo.GetAllPublicTalkOutlinesAsync());
    }

    [Fact]
    public async Task Territories_with_addresses_assignments_images_and_boundaries()
    {
        var publisher = NewPerson("Szabó Anna");
        await Repo.SavePersonAsync(publisher);
        var t = new Territory { Id = Guid.NewGuid(), Number = "12", Name = "Belváros", AssignmentType = TerritoryAssignmentType.Letter, UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveTerritoryAsync(t);
        var address = new TerritoryAddress { Id = Guid.NewGuid(), TerritoryId = t.Id, Address = "Fő utca 1.", Status = TerritoryAddressStatus.DoNotCall, UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveTerritoryAddressAsync(address);
        var assignment = new TerritoryAssignment { Id = Guid.NewGuid(), TerritoryId = t.Id, PersonId = publisher.Id, DateOut = Monday, UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveTerritoryAssignmentAsync(assignment);
        // Images are keyed by TerritoryId alone and are read, replaced and deleted by the
        // territory id.
        await Repo.SaveTerritoryImageAsync(new TerritoryImage { TerritoryId = t.Id, Data = [1, 2, 3], FileName = "12.png", UpdatedAt = Now, UpdatedBy = By });
        // The boundary uses the fixed TerritoryBoundary.MainId instead of a new Guid, and
        // PointsText is stored as given.
        var boundary = new TerritoryBoundary { Id = TerritoryBoundary.MainId, Name = "Gyülekezet", PointsText = "47.1,19.2;47.2,19.3", UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveTerritoryBoundaryAsync(boundary);
        await Repo.SaveTerritoryCategoryAsync(new TerritoryCategory { Id = Guid.NewGuid(), Name = "Üzleti", UpdatedAt = Now, UpdatedBy = By });

        Assert.Equal(TerritoryAssignmentType.Letter, Assert.Single(await Repo.GetAllTerritoriesAsync()).AssignmentType);
        Assert.Equal(TerritoryAddressStatus.DoNotCall, Assert.Single(await Repo.GetAllTerritoryAddressesAsync()).Status);
        // A new assignment has no DateReturned until one is set.
        Assert.Null(Assert.Single(await Repo.GetAllTerritoryAssignmentsAsync()).DateReturned);
        Assert.Equal([1, 2, 3], (await Repo.GetTerritoryImageAsync(t.Id))!.Data);
        Assert.Equal(boundary.PointsText, Assert.Single(await Repo.GetAllTerritoryBoundariesAsync()).PointsText);
        Assert.Equal("Üzleti", Assert.Single(await Repo.GetAllTerritoryCategoriesAsync()).Name);

        assignment.DateReturned = Monday.AddDays(30);
        await Repo.SaveTerritoryAssignmentAsync(assignment);
        // Saving a second image for the same territory replaces the first, so the read returns
        // only the new bytes.
        await Repo.SaveTerritoryImageAsync(new TerritoryImage { TerritoryId = t.Id, Data = [9], UpdatedAt = Now, UpdatedBy = By });
        Assert.Equal(Monday.AddDays(30), Assert.Single(await Repo.GetAllTerritoryAssignmentsAsync()).DateReturned);
        Assert.Equal([9], (await Repo.GetTerritoryImageAsync(t.Id))!.Data);

        // The category saved above is never deleted, so only the other tables are checked for
        // emptiness.
        await Repo.DeleteTerritoryImageAsync(t.Id);
        await Repo.DeleteTerritoryAssignmentAsync(assignment.Id);
        await Repo.DeleteTerritoryAddressAsync(address.Id);
        await Repo.DeleteTerritoryBoundaryAsync(boundary.Id);
        await Repo.DeleteTerritoryAsync(t.Id);
        Assert.Null(await Repo.GetTerritoryImageAsync(t.Id));
        Assert.Empty(await Repo.GetAllTerritoriesAsync());
        Assert.Empty(await Repo.GetAllTerritoryAddressesAsync());
        Assert.Empty(await Repo.GetAllTerritoryBoundariesAsync());
    }

    [Fact]
    public async Task Notifications_by_link_prefix_and_recipient()
    {
        Guid anna = Guid.NewGuid(), bela = Guid.NewGuid();
        // Local factory: every notification requires a response, and CreatedAt is offset by the
        // given minutes, which sets the order they are read back in.
        Notification N(Guid to, NotificationKind kind, string link, int minutes) => new()
        {
            Id = Guid.NewGuid(), RecipientPersonId = to, Kind = kind, Title = "Feladat", Link = link, RequiresResponse = true,
            CreatedAt = Now.AddMinutes(minutes), UpdatedAt = Now, UpdatedBy = By,
        };
        var field = N(anna, NotificationKind.Assignment, "assign|Field|2025-03-08", 2);
        await Repo.SaveNotificationAsync(field);
        // This link matches up to Field but lacks the separator after it, so a search on the full
        // prefix must skip it.
        await Repo.SaveNotificationAsync(N(bela, NotificationKind.Assignment, "assign|FieldX2025", 1));
        // A Message with a matching link shows that the prefix search returns Assignment
        // notifications only.
        await Repo.SaveNotificationAsync(N(anna, NotificationKind.Message, "assign|Field|x", 0));

        // Only anna's assignment matches: bela's link differs after Field, and anna's other
        // notification is the wrong kind.
        Assert.Equal(field.Id, Assert.Single(await Repo.GetAssignmentNotificationsAsync("assign|Field|")).Id);
        // The underscore must match literally; as a SQL LIKE wildcard it would match the pipe in
        // the stored links and return a row.
        Assert.Empty(await Repo.GetAssignmentNotificationsAsync("assign_Field"));
        // Without a prefix, every Assignment notification is returned, here two.
        Assert.Equal(2, (await Repo.GetAssignmentNotificationsAsync()).Count);
        // A person's notifications come back in CreatedAt order: the message at +0 minutes before
        // the assignment at +2.
        Assert.Equal([NotificationKind.Message, NotificationKind.Assignment], (await Repo.GetNotificationsForPersonAsync(anna)).Select(n => n.Kind));

        field.Response = NotificationResponse.Accepted; field.RespondedAt = Now.AddHours(1); field.ResponseChoice = "igen";
        await Repo.SaveNotificationAsync(field);
        // Last() is the field notification, the later-created one.
        var read = (await Repo.GetNotificationsForPersonAsync(anna)).Last();
        // Body was never set and reads back as an empty string; CreatedAt keeps its +2 minutes.
        Assert.Equal((NotificationResponse.Accepted, Now.AddHours(1), "igen", "", Now.AddMinutes(2)), (read.Response, read.RespondedAt!.Value, read.ResponseChoice, read.Body, read.CreatedAt));
        await Repo.DeleteNotificationAsync(field.Id);
        // Two of the three remain: bela's assignment and anna's message.
        Assert.Equal(2, (await Repo.GetAllNotificationsAsync()).Count);
    }

    [Fact]
    public async Task Events_keep_their_circuit_overseer_plans()
    {
        var host = Guid.NewGuid();
        // The three plan lists hold positional slot values, compared element by element after the
        // round trip.
        var ev = new CongregationEvent
        {
            Id = Guid.NewGuid(), Type = CongregationEventType.CircuitOverseerVisit, Name = "Körzetfelvigyázói látogatás", StartDate = Monday, EndDate = Monday.AddDays(6),
            StartTime = new TimeOnly(18, 0), FieldServicePlan = [new CoFieldServiceSlot(DayOfWeek.Tuesday, new TimeOnly(9, 30), host, true)],
            LunchPlan = [new CoLunchSlot(DayOfWeek.Wednesday, host)],
            OutreachPlan = [new CoOutreachSlot(DayOfWeek.Thursday, new TimeOnly(15, 0), CoOutreachWith.Spouse, CoOutreachType.Pastoral, host)],
            UpdatedAt = Now, UpdatedBy = By,
        };
        await Repo.SaveCongregationEventAsync(ev);
        var read = Assert.Single(await Repo.GetAllCongregationEventsAsync());
        Assert.Equal((CongregationEventType.CircuitOverseerVisit, Monday.AddDays(6), new TimeOnly(18, 0)), (read.Type, read.EndDate!.Value, read.StartTime!.Value));
        Assert.Equal(ev.FieldServicePlan, read.FieldServicePlan!);
        Assert.Equal(ev.LunchPlan, read.LunchPlan!);
        Assert.Equal(ev.OutreachPlan, read.OutreachPlan!);

        // Setting OutreachPlan to null must read back as null, not as an empty list.
        read.Name = "Látogatás"; read.OutreachPlan = null;
        await Repo.SaveCongregationEventAsync(read);
        read = Assert.Single(await Repo.GetAllCongregationEventsAsync());
        Assert.Equal(("Látogatás", null), (read.Name, read.OutreachPlan));
        await Repo.DeleteCongregationEventAsync(ev.Id);
        Assert.Empty(await Repo.GetAllCongregationEventsAsync());
    }

    [Fact]
    public async Task Settings_singletons_profile_and_sharing_config()
    {
        // Access is a dictionary keyed by section name, and its entries must survive the round
        // trip.
        var settings = new MobileAppSettings { CongregationPin = "4321", ShowTerritories = true, Access = new() { ["territories"] = 2 }, UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveMobileAppSettingsAsync(settings);
        await Repo.SaveEmailTemplatesAsync(new EmailTemplates { MessageSubject = "Üzenet", MessageBody = "Kedves {{firstName}}!", AutoSendAssignmentEmails = true, UpdatedAt = Now, UpdatedBy = By });
        var profile = new CongregationProfile { Id = Guid.NewGuid(), Code = "HU-123", Name = "Pécs-Dél", RequireAssignmentConfirmations = true, UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveCongregationProfileAsync(profile);
        // The sharing config is stored with its salt byte arrays and its envelope format version.
        await Repo.SaveSharingConfigAsync(new CongregationSharingConfig { CongregationId = Guid.NewGuid(), Region = "eu", SharingEnabled = true, EncryptionSalt = [1, 2], AuthSalt = [3], SyncEnvelopeFormatVersion = 1 });

        var s = (await Repo.GetMobileAppSettingsAsync())!;
        Assert.Equal(("4321", true, 2), (s.CongregationPin, s.ShowTerritories, s.Access["territories"]));
        Assert.Equal(("Kedves {{firstName}}!", true), ((await Repo.GetEmailTemplatesAsync())!.MessageBody, (await Repo.GetEmailTemplatesAsync())!.AutoSendAssignmentEmails));
        Assert.Equal(("HU-123", true), ((await Repo.GetCongregationProfileAsync())!.Code, (await Repo.GetCongregationProfileAsync())!.RequireAssignmentConfirmations));
        var cfg = (await Repo.GetSharingConfigAsync())!;
        Assert.Equal(("eu", true, (byte)1), (cfg.Region, cfg.SharingEnabled, cfg.SyncEnvelopeFormatVersion));
        Assert.Equal([1, 2], cfg.EncryptionSalt);

        // Each settings object is one stored record: saving again overwrites it, and a profile
        // saved with the same Id has its name updated.
        s.CongregationPin = "0000";
        await Repo.SaveMobileAppSettingsAsync(s);
        profile.Name = "Pécs";
        await Repo.SaveCongregationProfileAsync(profile);
        // A config with a different CongregationId replaces the stored one: the read returns it,
        // with SharingEnabled at its default false.
        var other = new CongregationSharingConfig { CongregationId = Guid.NewGuid(), Region = "us" };
        await Repo.SaveSharingConfigAsync(other);
        Assert.Equal("0000", (await Repo.GetMobileAppSettingsAsync())!.CongregationPin);
        Assert.Equal("Pécs", (await Repo.GetCongregationProfileAsync())!.Name);
        Assert.Equal((other.CongregationId, false), ((await Repo.GetSharingConfigAsync())!.CongregationId, (await Repo.GetSharingConfigAsync())!.SharingEnabled));
    }

    [Fact]
    public async Task Field_service_reports_and_activity()
    {
        var p = NewPerson("Varga Éva");
        await Repo.SavePersonAsync(p);
        // This report has participation and studies but no Hours; the March one has hours only, so
        // the test checks that null numbers are kept.
        var report = new FieldServiceReport { Id = Guid.NewGuid(), PersonId = p.Id, Year = 2025, Month = 2, Participated = true, BibleStudies = 2, UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveFieldServiceReportAsync(report);
        await Repo.SaveFieldServiceReportAsync(new FieldServiceReport { Id = Guid.NewGuid(), PersonId = p.Id, Year = 2025, Month = 3, Hours = 50, UpdatedAt = Now, UpdatedBy = By });
        var activity = new FieldServiceActivity { Id = Guid.NewGuid(), PersonId = p.Id, Date = Monday, Minutes = 90, Note = "Kocsival", UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveFieldServiceActivityAsync(activity);

        // Reports are fetched by year and month, so only February's comes back.
        var feb = Assert.Single(await Repo.GetFieldServiceReportsForMonthAsync(2025, 2));
        Assert.Equal((true, 2, null), (feb.Participated, feb.BibleStudies!.Value, feb.Hours));
        // All reports come back in month order.
        Assert.Equal([2, 3], (await Repo.GetAllFieldServiceReportsAsync()).Select(r => r.Month));
        Assert.Equal((90, "Kocsival"), (Assert.Single(await Repo.GetFieldServiceActivitiesForPersonAsync(p.Id)).Minutes, activity.Note));

        // Setting hours, clearing BibleStudies to null and marking ReportedLate must all replace
        // the stored values when re-saved under the same Id.
        report.Hours = 12; report.BibleStudies = null; report.ReportedLate = true;
        await Repo.SaveFieldServiceReportAsync(report);
        activity.CreditMinutes = 30;
        await Repo.SaveFieldServiceActivityAsync(activity);
        feb = Assert.Single(await Repo.GetFieldServiceReportsForMonthAsync(2025, 2));
        Assert.Equal((12, null, true), (feb.Hours!.Value, feb.BibleStudies, feb.ReportedLate));
        Assert.Equal(30, Assert.Single(await Repo.GetFieldServiceActivitiesForPersonAsync(p.Id)).CreditMinutes);

        await Repo.DeleteFieldServiceReportAsync(report.Id);
        await Repo.DeleteFieldServiceActivityAsync(activity.Id);
        // Only the March report remains after the delete.
        Assert.Equal(3, Assert.Single(await Repo.GetAllFieldServiceReportsAsync()).Month);
        Assert.Empty(await Repo.GetFieldServiceActivitiesForPersonAsync(p.Id));
    }
}
