/*
 * Declares the asynchronous storage contract the core uses to read and write congregation records:
 * people and permissions, duty scheduling, meetings, field service, notices and territories. Each
 * record kind gets a small group of members. A Find or Get returns one nullable item, a GetAll,
 * ForPerson or InRange query returns a read-only list, and Save and usually Delete take the record
 * or its key. Every member returns a Task and ends with a CancellationToken that defaults, so
 * callers may leave it out. The contract extends IAsyncDisposable, so a holder releases an
 * instance through DisposeAsync, for example with await using.
 */
using System.Runtime.CompilerServices;
using Congregation.Core.Entities;

namespace Congregation.Core.Storage;

/// <summary>
/// Keys differ by record kind. Most records use a Guid id, but several use a date, an EventType, a
/// device id string, or a person paired with a second value. A Delete call must therefore pass
/// every part of that key, in the order the parameters list it.
/// </summary>
public interface ICongregationRepository : IAsyncDisposable
{
    /// <summary>
    /// Takes only a token and returns a plain Task, so success shows only as completion; failure or
    /// cancellation reaches the caller as a faulted or cancelled task when it is awaited.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Like InitializeAsync it passes no data in or out, so a caller can do nothing with it beyond
    /// awaiting it and observing any exception or cancellation.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task CheckpointAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable Person lets a lookup for an id with no stored person complete with null instead
    /// of an error, so every caller must check the result before reading members from it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<Person?> FindPersonAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The list is declared non-nullable and read-only: callers get Count and indexed access but no
    /// Add or Remove through this type, so any change goes back through SavePersonAsync or
    /// DeletePersonAsync.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Person>> GetAllPeopleAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the Person object is passed, with no separate key, so the identity that a later
    /// FindPersonAsync or DeletePersonAsync uses must travel inside the object itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SavePersonAsync(Person person, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeletePersonAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Contacts are read per person through the personId argument. There is no global list, so a
    /// caller that needs contacts for several people calls this once per person.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<EmergencyContact>> GetEmergencyContactsForPersonAsync(Guid personId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveEmergencyContactAsync(EmergencyContact contact, CancellationToken cancellationToken = default);

    /// <summary>
    /// Contacts are deleted by their own Guid, not by the person id used to list them. A caller
    /// that wants to clear a person's contacts reads the list first, then deletes each entry.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteEmergencyContactAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Service group ids from this list are the values SetCleaningGroupsAsync and the cleaning
    /// assignment members take as serviceGroupIds and serviceGroupId.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<ServiceGroup>> GetAllServiceGroupsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveServiceGroupAsync(ServiceGroup group, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteServiceGroupAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Duty type ids are the dutyTypeId values that the person duty type, meeting task and cleaning
    /// members take, so a Find here is the way to turn such an id back into its DutyType.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<DutyType?> FindDutyTypeAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<DutyType>> GetAllDutyTypesAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveDutyTypeAsync(DutyType dutyType, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteDutyTypeAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Category permissions are listed per person; nothing in this contract lists them for all
    /// people at once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<DutyCategoryPermission>> GetDutyCategoryPermissionsForPersonAsync(Guid personId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveDutyCategoryPermissionAsync(DutyCategoryPermission permission, CancellationToken cancellationToken = default);

    /// <summary>
    /// A category permission has no single id parameter: the pair of person and DutyCategory value
    /// picks what to delete, so callers must pass the same enum value that was saved.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteDutyCategoryPermissionAsync(Guid personId, DutyCategory dutyCategory, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<MenuPermission>> GetMenuPermissionsForPersonAsync(Guid personId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveMenuPermissionAsync(MenuPermission permission, CancellationToken cancellationToken = default);

    /// <summary>
    /// Menu permissions are deleted by the person together with a string menuKey. The string must
    /// match the saved value exactly as the implementation compares it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteMenuPermissionAsync(Guid personId, string menuKey, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<UserActivity>> GetAllUserActivityAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveUserActivityAsync(UserActivity activity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Activity is deleted by personId, not by an entry id. One call targets whatever activity is
    /// stored under that person, while GetAllUserActivityAsync reads it across everyone.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteUserActivityAsync(Guid personId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<MobileAppInstall>> GetAllMobileAppInstallsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveMobileAppInstallAsync(MobileAppInstall install, CancellationToken cancellationToken = default);

    /// <summary>
    /// Installs are deleted by a string device id rather than a Guid, so a caller must keep the
    /// device id from the saved MobileAppInstall to remove it later.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteMobileAppInstallAsync(string deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notifications have three read paths: this one returns all of them,
    /// GetAssignmentNotificationsAsync narrows by an optional link prefix, and
    /// GetNotificationsForPersonAsync narrows by person.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Notification>> GetAllNotificationsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// linkPrefix is optional and defaults to null. Passing nothing and passing null are the same
    /// call, and any filtering the prefix applies happens in the implementation.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Notification>> GetAssignmentNotificationsAsync(string? linkPrefix = null, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Notification>> GetNotificationsForPersonAsync(Guid personId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveNotificationAsync(Notification notification, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteNotificationAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// A global grant is found by person id and comes back nullable. Callers read null as no grant
    /// stored for that person, and deletion uses the same person id.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<GlobalPermissionGrant?> FindGlobalPermissionGrantAsync(Guid personId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveGlobalPermissionGrantAsync(GlobalPermissionGrant grant, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteGlobalPermissionGrantAsync(Guid personId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Meeting schedules are keyed by EventType: Find, Delete and the save target all refer to one
    /// schedule per enum value, and Find returns null when none is stored.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<CongregationMeetingSchedule?> FindCongregationMeetingScheduleAsync(EventType eventType, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<CongregationMeetingSchedule>> GetAllCongregationMeetingSchedulesAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveCongregationMeetingScheduleAsync(CongregationMeetingSchedule schedule, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteCongregationMeetingScheduleAsync(EventType eventType, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<SlotTemplate?> FindSlotTemplateAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Slot templates are listed per EventType, yet found and deleted by their own Guid, so the
    /// enum filters the list while the id picks one template.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<SlotTemplate>> GetSlotTemplatesForEventTypeAsync(EventType eventType, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveSlotTemplateAsync(SlotTemplate template, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteSlotTemplateAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<ScheduleEvent?> FindScheduleEventAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The range takes two DateOnly bounds with no time of day, so events are chosen by calendar
    /// date. Whether each bound is inclusive is left to the implementation.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<ScheduleEvent>> GetScheduleEventsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveScheduleEventAsync(ScheduleEvent scheduleEvent, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteScheduleEventAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Assignment slots declare only save and delete by id. Their swap requests are read separately
    /// through GetSwapRequestsForSlotAsync, using the slot's Guid.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveAssignmentSlotAsync(AssignmentSlot slot, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteAssignmentSlotAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unavailability is read per person or for everyone. The per-person form takes a personId, and
    /// deletion uses the entry's own Guid.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<UnavailabilityEntry>> GetUnavailabilityForPersonAsync(Guid personId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<UnavailabilityEntry>> GetAllUnavailabilityAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveUnavailabilityEntryAsync(UnavailabilityEntry entry, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteUnavailabilityEntryAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Swap requests are listed by the assignmentSlotId they belong to. This contract declares only
    /// save beside that query, so requests are not removed through this interface.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<SwapRequest>> GetSwapRequestsForSlotAsync(Guid assignmentSlotId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveSwapRequestAsync(SwapRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Duty type assignments link a person to a DutyType. They are read per person or all together,
    /// and removed by the pair of personId and dutyTypeId rather than by any id of their own.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<PersonDutyTypeAssignment>> GetDutyTypeAssignmentsForPersonAsync(Guid personId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<PersonDutyTypeAssignment>> GetAllPersonDutyTypeAssignmentsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SavePersonDutyTypeAssignmentAsync(PersonDutyTypeAssignment assignment, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeletePersonDutyTypeAssignmentAsync(Guid personId, Guid dutyTypeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Devices are read per person and only saved; this contract declares no way to delete one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Device>> GetDevicesForPersonAsync(Guid personId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveDeviceAsync(Device device, CancellationToken cancellationToken = default);

    /// <summary>
    /// The sharing config takes no key, so there is one stored value. The nullable result lets a
    /// first read before any save return null, and later saves change that single value.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<CongregationSharingConfig?> GetSharingConfigAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveSharingConfigAsync(CongregationSharingConfig config, CancellationToken cancellationToken = default);

    /// <summary>
    /// The profile follows the same single-value pattern as the sharing config: no key, a nullable
    /// read, and a save with no matching delete.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<CongregationProfile?> GetCongregationProfileAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveCongregationProfileAsync(CongregationProfile profile, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<NoticeBoardItem>> GetNoticeBoardItemsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveNoticeBoardItemAsync(NoticeBoardItem item, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteNoticeBoardItemAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Attachment metadata and attachment bytes are read separately: this list takes the notice
    /// item's Guid, and GetNoticeBoardAttachmentDataAsync fetches the bytes for one attachment id.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<NoticeBoardAttachment>> GetNoticeBoardAttachmentsAsync(Guid noticeItemId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The content comes back as a nullable byte array, so an attachment id with no stored data
    /// yields null. Callers must check for it before writing or streaming the bytes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<byte[]?> GetNoticeBoardAttachmentDataAsync(Guid attachmentId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveNoticeBoardAttachmentAsync(NoticeBoardAttachment attachment, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteNoticeBoardAttachmentAsync(Guid attachmentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates only the Drive fields and the updatedAt timestamp of one attachment, leaving the
    /// rest untouched. Both Drive values are nullable, so a caller may pass null for either one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task UpdateNoticeBoardAttachmentDriveAsync(
        Guid attachmentId,
        string? driveFileId,
        string? driveLink,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<PublicTalkOutline>> GetAllPublicTalkOutlinesAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SavePublicTalkOutlineAsync(PublicTalkOutline outline, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeletePublicTalkOutlineAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<ExternalCongregation>> GetAllExternalCongregationsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveExternalCongregationAsync(ExternalCongregation congregation, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteExternalCongregationAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<SpeakerAwayEngagement>> GetAllSpeakerAwayEngagementsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveSpeakerAwayEngagementAsync(SpeakerAwayEngagement engagement, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteSpeakerAwayEngagementAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<FieldServiceReport>> GetAllFieldServiceReportsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports for one month are chosen by separate int year and month arguments rather than a date
    /// range. A caller asking for a month passes both numbers, for example 2024 and 3.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<FieldServiceReport>> GetFieldServiceReportsForMonthAsync(int year, int month, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveFieldServiceReportAsync(FieldServiceReport report, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteFieldServiceReportAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<FieldServiceActivity>> GetFieldServiceActivitiesForPersonAsync(Guid personId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveFieldServiceActivityAsync(FieldServiceActivity activity, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteFieldServiceActivityAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Speaker>> GetAllSpeakersAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveSpeakerAsync(Speaker speaker, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteSpeakerAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Public talk meetings are keyed by a single DateOnly. Find, DeletePublicTalkMeetingAsync and
    /// the range query all refer to meetings by their date.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<PublicTalkMeeting?> FindPublicTalkMeetingAsync(DateOnly date, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<PublicTalkMeeting>> GetPublicTalkMeetingsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<PublicTalkMeeting>> GetAllPublicTalkMeetingsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Life and ministry meetings are keyed by their weekStart date, so finding or deleting one
    /// needs the same week-start value it was saved with, not any other date in that week.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<LifeAndMinistryMeeting?> FindLifeAndMinistryMeetingAsync(DateOnly weekStart, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<LifeAndMinistryMeeting>> GetLifeAndMinistryMeetingsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveLifeAndMinistryMeetingAsync(LifeAndMinistryMeeting meeting, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteLifeAndMinistryMeetingAsync(DateOnly weekStart, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<LocalNeedsTopic>> GetAllLocalNeedsTopicsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveLocalNeedsTopicAsync(LocalNeedsTopic topic, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteLocalNeedsTopicAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<CongregationEvent>> GetAllCongregationEventsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveCongregationEventAsync(CongregationEvent ev, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteCongregationEventAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Attendance can be read by date range and saved; this contract declares no delete for it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<MeetingAttendance>> GetMeetingAttendanceInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveMeetingAttendanceAsync(MeetingAttendance entry, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<CongregationRoleAssignment>> GetAllCongregationRoleAssignmentsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveCongregationRoleAssignmentAsync(CongregationRoleAssignment assignment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mobile app settings and email templates follow the single-value pattern: a keyless nullable
    /// read and a save, with no delete declared.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<MobileAppSettings?> GetMobileAppSettingsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveMobileAppSettingsAsync(MobileAppSettings settings, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<MobileAppUser>> GetAllMobileAppUsersAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveMobileAppUserAsync(MobileAppUser user, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<EmailTemplates?> GetEmailTemplatesAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveEmailTemplatesAsync(EmailTemplates templates, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<MessageTemplate>> GetAllMessageTemplatesAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveMessageTemplateAsync(MessageTemplate template, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteMessageTemplateAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<WeekPublishState>> GetAllWeekPublishStatesAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveWeekPublishStateAsync(WeekPublishState state, CancellationToken cancellationToken = default);

    /// <summary>
    /// Save and delete for public talk meetings sit here, apart from their queries. Delete takes
    /// only the DateOnly key, matching FindPublicTalkMeetingAsync.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SavePublicTalkMeetingAsync(PublicTalkMeeting meeting, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeletePublicTalkMeetingAsync(DateOnly date, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<MeetingTaskAssignment>> GetMeetingTaskAssignmentsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveMeetingTaskAssignmentAsync(MeetingTaskAssignment assignment, CancellationToken cancellationToken = default);

    /// <summary>
    /// A meeting task assignment is picked by three parts: date, dutyTypeId and an int position.
    /// Two assignments for one duty on one date differ only by position, for example 0 and 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteMeetingTaskAssignmentAsync(DateOnly date, Guid dutyTypeId, int position, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<CleaningAssignment>> GetCleaningAssignmentsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes every service group id for one week and one duty type in a single call, together with
    /// the updatedAt time and updatedBy person stamped on the change.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SetCleaningGroupsAsync(DateOnly weekStart, Guid dutyTypeId, IReadOnlyList<Guid> serviceGroupIds, DateTimeOffset updatedAt, Guid updatedBy, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes one cleaning assignment at a time; UpsertCleaningAssignmentAsync and
    /// DeleteCleaningAssignmentAsync work on single records, while SetCleaningGroupsAsync takes a
    /// whole list.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task UpsertCleaningAssignmentAsync(CleaningAssignment assignment, CancellationToken cancellationToken = default);

    /// <summary>
    /// A cleaning assignment is identified by weekStart, dutyTypeId and serviceGroupId together.
    /// The same group can therefore hold different duties in one week, each removed separately.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteCleaningAssignmentAsync(DateOnly weekStart, Guid dutyTypeId, Guid serviceGroupId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<FieldServiceMeetingTime>> GetAllFieldServiceMeetingTimesAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveFieldServiceMeetingTimeAsync(FieldServiceMeetingTime time, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteFieldServiceMeetingTimeAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<FieldServiceAssignment>> GetFieldServiceAssignmentsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveFieldServiceAssignmentAsync(FieldServiceAssignment assignment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Field service assignments are keyed by a date plus a TimeOnly start time, so two sessions on
    /// one day are told apart only by when they start.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteFieldServiceAssignmentAsync(DateOnly date, TimeOnly startTime, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<PublicWitnessingLocation>> GetAllPublicWitnessingLocationsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SavePublicWitnessingLocationAsync(PublicWitnessingLocation location, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeletePublicWitnessingLocationAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<PublicWitnessingShift>> GetPublicWitnessingShiftsInRangeAsync(DateOnly start, DateOnly end, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SavePublicWitnessingShiftAsync(PublicWitnessingShift shift, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeletePublicWitnessingShiftAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<PublicWitnessingSignup>> GetAllPublicWitnessingSignupsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SavePublicWitnessingSignupAsync(PublicWitnessingSignup signup, CancellationToken cancellationToken = default);

    /// <summary>
    /// A witnessing signup is removed by the pair of shift id and person id, so one person has at
    /// most the one signup per shift that this key can address.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeletePublicWitnessingSignupAsync(Guid shiftId, Guid personId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<TerritoryBoundary>> GetAllTerritoryBoundariesAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveTerritoryBoundaryAsync(TerritoryBoundary boundary, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteTerritoryBoundaryAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<Territory>> GetAllTerritoriesAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveTerritoryAsync(Territory territory, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteTerritoryAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<TerritoryAssignment>> GetAllTerritoryAssignmentsAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveTerritoryAssignmentAsync(TerritoryAssignment assignment, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteTerritoryAssignmentAsync(Guid id, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<TerritoryAddress>> GetAllTerritoryAddressesAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveTerritoryAddressAsync(TerritoryAddress address, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteTerritoryAddressAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Territory images are read, and deleted, by territory id rather than an image id, so the key
    /// allows one image per territory. The nullable result means that territory has no image
    /// stored.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<TerritoryImage?> GetTerritoryImageAsync(Guid territoryId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveTerritoryImageAsync(TerritoryImage image, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteTerritoryImageAsync(Guid territoryId, CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task<IReadOnlyList<TerritoryCategory>> GetAllTerritoryCategoriesAsync(CancellationToken cancellationToken = default);

    [MethodImpl(MethodImplOptions.NoInlining)]
    Task SaveTerritoryCategoryAsync(TerritoryCategory category, CancellationToken cancellationToken = default);

    /// <summary>
    /// Territory categories end the list with the usual GetAll, Save and Delete-by-Guid trio that
    /// most record kinds in this contract share.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    Task DeleteTerritoryCategoryAsync(Guid id, CancellationToken cancellationToken = default);
}
