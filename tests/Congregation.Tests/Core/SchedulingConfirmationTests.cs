/*
 * Checks how AssignmentConfirmations turns assignments into confirmation requests, stored as
 * notifications keyed by an assignment key. A request is pending only while the congregation
 * profile requires confirmations and the request's week is published or released for its module.
 * Release and Hold move unanswered requests between pending and not notified, while answered ones
 * keep their answer. Reassigning a key cancels the earlier person's request. LoadAsync builds a
 * snapshot whose Status reads the state for a key and a person.
 */
using Congregation.Core.Entities;
using Congregation.Core.Scheduling;

namespace Congregation.Tests.Core;

public class SchedulingConfirmationTests : RepositoryFixture
{
    static readonly DateOnly Monday = new(2026, 6, 1), Sunday = new(2026, 6, 7);

    /// <summary>
    /// Saves the profile under one fixed id, so each call overwrites the same row and only flips
    /// whether confirmations are required.
    /// </summary>
    Task SetRequireAsync(bool on) => Repo.SaveCongregationProfileAsync(new CongregationProfile
    {
        Id = Guid.Parse("00000000-0000-0000-0000-000000000001"), Code = "X", RequireAssignmentConfirmations = on,
        UpdatedAt = Now, UpdatedBy = By,
    });

    /// <summary>
    /// Plays the assignee answering. Single throws unless exactly one notification returned for the
    /// key has that key as its link.
    /// </summary>
    async Task AnswerAsync(string key, NotificationResponse response)
    {
        Notification n = (await Repo.GetAssignmentNotificationsAsync(key)).Single(x => x.Link == key);
        n.Response = response;
        await Repo.SaveNotificationAsync(n);
    }

    [Fact]
    public async Task PendingOnlyWhenPublished_AnswersReadBack()
    {
        await SetRequireAsync(true);
        Guid p = Guid.NewGuid(), q = Guid.NewGuid();
        string chair = AssignmentConfirmations.KeyWeekend(Sunday, "Chairman"), mid = AssignmentConfirmations.KeyEletunkRole(Monday, "Chairman");
        var published = await PublishGate.LoadPublishedAsync(Repo);
        // No publish state is saved yet, so active is false and the weekend request starts as not
        // notified.
        bool active = PublishGate.IsPublished(published, Sunday, ScheduleModule.Weekend);
        await AssignmentConfirmations.SetAssignmentAsync(Repo, chair, p, "Elnöklő", Sunday, By, active);
        await AssignmentConfirmations.SetAssignmentAsync(Repo, mid, q, "Elnöklő", Monday, By, false);
        Assert.Equal(ConfirmState.NotNotified, (await AssignmentConfirmations.LoadAsync(Repo, "assign|Weekend|")).Status(chair, p));

        await Repo.SaveWeekPublishStateAsync(new WeekPublishState
        {
            Id = WeekPublishState.MakeId(Monday, ScheduleModule.Weekend), WeekStart = Monday, Module = ScheduleModule.Weekend, Published = true, UpdatedAt = Now, UpdatedBy = By,
        });
        published = await PublishGate.LoadPublishedAsync(Repo);
        // The published week runs from Monday 1 June to Sunday 7 June 2026. Sunday counts, but
        // Monday 8 June falls in the next week, and the midweek module is published separately.
        Assert.True(PublishGate.IsPublished(published, Sunday, ScheduleModule.Weekend));
        Assert.False(PublishGate.IsPublished(published, Sunday.AddDays(1), ScheduleModule.Weekend));
        Assert.False(PublishGate.IsPublished(published, Sunday, ScheduleModule.Midweek));

        // Release switches the unanswered weekend requests of the week starting Monday to pending.
        // The empty list adds no task duties.
        await AssignmentConfirmations.ReleaseForModuleAsync(Repo, Monday, ScheduleModule.Weekend, [], By);
        AssignmentConfirmations c = await AssignmentConfirmations.LoadAsync(Repo);
        Assert.Equal(ConfirmState.Pending, c.Status(chair, p));
        Assert.Equal(ConfirmState.NotNotified, c.Status(mid, q)); // another module's week stays held
        await AssignmentConfirmations.HoldForModuleAsync(Repo, Monday, ScheduleModule.Weekend, [], By);
        Assert.Equal(ConfirmState.NotNotified, (await AssignmentConfirmations.LoadAsync(Repo)).Status(chair, p));

        await AssignmentConfirmations.ReleaseForModuleAsync(Repo, Monday, ScheduleModule.Weekend, [], By);
        await AnswerAsync(chair, NotificationResponse.Accepted);
        // Holding after an answer keeps that answer; only unanswered requests go back to not
        // notified.
        await AssignmentConfirmations.HoldForModuleAsync(Repo, Monday, ScheduleModule.Weekend, [], By);
        Assert.Equal(ConfirmState.Accepted, (await AssignmentConfirmations.LoadAsync(Repo)).Status(chair, p));

        // Reassigned: the earlier person's request is cancelled, the new one asked.
        await AssignmentConfirmations.SetAssignmentAsync(Repo, chair, q, "Elnöklő", Sunday, By, true);
        // AnswerAsync needs exactly one matching notification, so this also checks that the
        // reassignment left only the new person's request to answer.
        await AnswerAsync(chair, NotificationResponse.Declined);
        c = await AssignmentConfirmations.LoadAsync(Repo, "assign|Weekend|");
        Assert.Equal(ConfirmState.NotNotified, c.Status(chair, p));
        Assert.Equal(ConfirmState.Declined, c.Status(chair, q));
        Assert.Equal("✗", AssignmentConfirmations.Marker(c.Status(chair, q)).Icon);
    }

    [Fact]
    public async Task FieldOccurrence_Clear_AndConfirmationsOff()
    {
        await SetRequireAsync(true);
        Guid p = Guid.NewGuid(), q = Guid.NewGuid();
        TimeOnly nine = new(9, 30);
        string conductor = AssignmentConfirmations.KeyField(Sunday, nine, "Conductor"), host = AssignmentConfirmations.KeyField(Sunday, nine, "Host");
        await AssignmentConfirmations.SetAssignmentAsync(Repo, conductor, p, "Levezető", Sunday, By, false);
        await AssignmentConfirmations.SetAssignmentAsync(Repo, host, q, "Helyszín", Sunday, By, false);
        // Activating the 9:30 Sunday occurrence turns both of its role requests pending at once,
        // though each was set inactive.
        await AssignmentConfirmations.SetFieldOccurrenceActiveAsync(Repo, Sunday, nine, true, By);
        AssignmentConfirmations c = await AssignmentConfirmations.LoadAsync(Repo, "assign|Field|");
        Assert.Equal(ConfirmState.Pending, c.Status(conductor, p));
        Assert.Equal(ConfirmState.Pending, c.Status(host, q));

        // The page's cache follows a change the same way.
        c.NoteAssigned(conductor, q, false);
        Assert.Equal(ConfirmState.NotNotified, c.Status(conductor, p));

        // A meeting task goes with its duty's area.
        DutyType tech = new() { Id = Guid.NewGuid(), Name = "Hangtechnikus", Category = DutyCategory.Meeting, EligibilityRule = new() };
        string task = AssignmentConfirmations.KeyTask(Sunday, tech.Id, 1);
        await AssignmentConfirmations.SetAssignmentAsync(Repo, task, p, "Hangtechnikus", Sunday, By, false);
        // Passes the tech duty so that the task key of that duty is released along with the
        // module's week.
        await AssignmentConfirmations.ReleaseForModuleAsync(Repo, Monday, ScheduleModule.TasksAudioVideo, [tech], By);
        Assert.Equal(ConfirmState.Pending, (await AssignmentConfirmations.LoadAsync(Repo, "assign|Task|")).Status(task, p));

        await AnswerAsync(host, NotificationResponse.Accepted);
        // Clearing resets every unanswered request to not notified but keeps the host's accepted
        // answer.
        await AssignmentConfirmations.ClearAllPendingAsync(Repo);
        c = await AssignmentConfirmations.LoadAsync(Repo, "assign|Field|");
        Assert.Equal(ConfirmState.NotNotified, c.Status(conductor, p));
        Assert.Equal(ConfirmState.Accepted, c.Status(host, q));

        // With confirmations no longer required, even an active assignment creates no
        // notification.
        await SetRequireAsync(false);
        await AssignmentConfirmations.SetAssignmentAsync(Repo, conductor, p, "Levezető", Sunday, By, true);
        Assert.Empty((await Repo.GetAssignmentNotificationsAsync(conductor)));
    }
}
