/*
 * Edits one schedule occurrence in memory and hands the result back to the schedule. The current
 * field holds an immutable Occurrence that each pick or switch change replaces with a copy, after
 * which RefreshValues redraws the conductor, technician, host and group labels. PickAsync builds
 * each person picker and marks people who are away on the row's date or serving at another start
 * time that day. Save passes current to the schedule's SetOccurrence and Revert passes null, and
 * the modal page is popped after either.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Congregation.Core.Entities;
using Congregation.FieldService.Scheduling;
using Microsoft.Maui.Controls;

namespace Congregation.FieldService.Pages;

/// <summary>
/// Per-occurrence override page. Starts from the supplied occurrence,
/// lets the user change the conductor, technician and host, or revert
/// to the rotation's default values.
/// </summary>
public sealed class OccurrenceEditPage : ContentPage
{
    private readonly FieldServiceSchedule schedule;
    private readonly ScheduleRow row;
    /// <summary>
    /// Replaced with copies through with-expressions rather than mutated; this is the value passed
    /// back on save.
    /// </summary>
    private Occurrence current;
    private readonly Label conductorLabel = new();
    private readonly Label technicianLabel = new();
    private readonly Label hostLabel = new();
    private readonly Label groupsSummaryLabel = new();
    /// <summary>
    /// Kept as a field, unlike the other buttons, because the groups switch enables and disables
    /// it.
    /// </summary>
    private readonly Button hostButton = new() { Text = "Change host" };

    public OccurrenceEditPage(FieldServiceSchedule schedule,
        ScheduleRow row, Occurrence current)
    {
        this.schedule = schedule;
        this.row = row;
        this.current = current;
        Title = "Edit occurrence";

        var conductorButton = new Button { Text = "Change conductor" };
        conductorButton.Clicked += OnPickConductor;
        var technicianButton = new Button { Text = "Change technician" };
        technicianButton.Clicked += OnPickTechnician;
        hostButton.Clicked += OnPickHost;

        // The switch starts on when the occurrence already has a host person or is held at the
        // Kingdom Hall.
        var groupsSwitch = new Switch { IsToggled = current.HostId != null || current.HostIsKingdomHall };
        hostButton.IsEnabled = groupsSwitch.IsToggled;
        groupsSwitch.Toggled += (sender, e) =>
        {
            hostButton.IsEnabled = e.Value;
            // Turning the switch back on only re-enables the host button; it does not restore the
            // host that was cleared.
            if (!e.Value)
            {
                // Turning groups off clears the host and with it the group, since the group is
                // always taken from the chosen host.
                this.current = this.current with { HostId = null, HostIsKingdomHall = false };
            }
            RefreshValues();
        };

        var revertButton = new Button { Text = "Revert to rotation" };
        // Null asks the schedule to drop the override; the page closes once SetOccurrence
        // finishes.
        revertButton.Clicked += (sender, e) => Complete(null);
        var saveButton = new Button { Text = "Save" };
        saveButton.Clicked += (sender, e) => Complete(this.current);

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 16,
                Spacing = 8,
                Children =
                {
                    new Label { Text = "Conductor", FontAttributes = FontAttributes.Bold },
                    conductorLabel,
                    conductorButton,
                    new Label { Text = "Technician", FontAttributes = FontAttributes.Bold },
                    technicianLabel,
                    technicianButton,
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new Label { Text = "Meet in groups", VerticalOptions = LayoutOptions.Center },
                            groupsSwitch,
                        },
                    },
                    hostLabel,
                    hostButton,
                    groupsSummaryLabel,
                    saveButton,
                    revertButton,
                },
            },
        };

        RefreshValues();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    private void RefreshValues()
    {
        // Names are shown only when their id is set.
        conductorLabel.Text = schedule.NameOf(current.ConductorId) ?? "None";

        technicianLabel.Text = schedule.NameOf(current.TechnicianId) ?? "None";

        // HostLabel may return null, and "No host" is then shown.
        hostLabel.Text = schedule.HostLabel(current) ?? "No host";

        RefreshGroupsLabel();
    }

    private void RefreshGroupsLabel()
    {
        var labels = new List<string>();
        // At most one group is listed: the host's own group; the list form keeps the join ready
        // for more.
        var hostGroup = schedule.People.FirstOrDefault(p => p.Id == current.HostId)?.ServiceGroupId;
        // The group is the ServiceGroupId of the person whose id equals HostId. With no host
        // person, as for a Kingdom Hall host, or with a host who has no group, the label reads "No
        // groups".
        if (schedule.Groups.FirstOrDefault(g => g.Id == hostGroup) is { } group)
            labels.Add(group.Name);

        if (labels.Count == 0)
        {
            groupsSummaryLabel.Text = "No groups";
        }
        else
        {
            groupsSummaryLabel.Text
                = $"Sent to: {(labels.Count == 1 ? labels[0] : String.Join(", ", labels))}";
        }
    }

    private async void OnPickConductor(object? sender, EventArgs e)
    {
        // A cancelled pick returns null and leaves current unchanged; the labels are refreshed
        // either way.
        if (await PickAsync("Conductor", schedule.Conductors, current.ConductorId, false) is { } chosen)
            current = current with { ConductorId = chosen.PersonId };
        RefreshValues();
    }

    private async void OnPickTechnician(object? sender, EventArgs e)
    {
        if (await PickAsync("Technician", schedule.Technicians, current.TechnicianId, false) is { } chosen)
            current = current with { TechnicianId = chosen.PersonId };
        RefreshValues();
    }

    private async void OnPickHost(object? sender, EventArgs e)
    {
        // Only the host pick offers the Kingdom Hall, and its result sets both HostId and
        // HostIsKingdomHall.
        if (await PickAsync("Host", schedule.Hosts, current.HostId, true) is { } chosen)
            current = current with { HostId = chosen.PersonId, HostIsKingdomHall = chosen.IsKingdomHall };
        RefreshValues();
    }

    /// <summary>
    /// Opens the person picker over everyone: the role's pool is eligible unless away that day or
    /// already serving in another meeting of the day; Cancel returns null.
    /// </summary>
    private async Task<PersonPickerPage.PersonPickResult?> PickAsync(string role, List<Person> pool, Guid? currentId, bool offerKingdomHall)
    {
        // Maps each person id to the reasons shown in the picker; one person can gather several
        // reasons.
        var conflicts = new Dictionary<Guid, List<string>>();
        void Note(Guid? id, string reason)
        {
            if (id is not { } v) return;
            if (!conflicts.TryGetValue(v, out var list)) conflicts[v] = list = [];
            list.Add(reason);
        }
        // Both ends of the unavailability range are inclusive, so a range ending on the row's date
        // still blocks that person. The reason text is appended when present.
        foreach (var u in schedule.Unavailability.Where(u => u.DateRangeStart <= row.Date && row.Date <= u.DateRangeEnd))
            Note(u.PersonId, string.IsNullOrWhiteSpace(u.Reason) ? "Nem elérhető" : "Nem elérhető: " + u.Reason);
        // Assignments on the same date but at a different start time count as taken. Distinct
        // stops a person who holds two roles in one assignment from being noted twice for it, and
        // Note skips null ids.
        foreach (var a in schedule.Assignments.Values.Where(a => a.Date == row.Date && a.StartTime != row.StartTime))
            foreach (var id in new[] { a.ConductorId, a.HostId, a.TechnicianId }.Distinct())
                Note(id, $"Taken on {a.Date:yyyy-MM-dd} {a.StartTime:H:mm}");
        // Only the role's pool minus anyone with a conflict may be chosen, while the picker still
        // receives all people and the conflict reasons. For example, a pool of A, B and C with B
        // away gives A and C as allowed.
        var allowed = pool.Select(p => p.Id).Where(id => !conflicts.ContainsKey(id)).ToHashSet();
        var picker = new PersonPickerPage(role, $"{row.DateLabel} {row.TimeLabel}", row.Groups, schedule.People, allowed, conflicts, currentId,
            offerKingdomHall: offerKingdomHall);
        // When the picker's Result is already complete on construction, no modal is shown and that
        // result is returned directly.
        if (!picker.Result.IsCompleted)
            await Navigation.PushModalAsync(picker);
        return await picker.Result;
    }

    private async void Complete(Occurrence? value)
    {
        // The schedule update is awaited before closing, so the page stays open until
        // SetOccurrence finishes.
        await schedule.SetOccurrence(row, value);
        await Navigation.PopModalAsync();
    }
}
