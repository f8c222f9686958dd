using System;
using System.Collections.Generic;
using System.Linq;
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
    private Occurrence current;
    private readonly Label conductorLabel = new();
    private readonly Label technicianLabel = new();
    private readonly Label hostLabel = new();
    private readonly Label groupsSummaryLabel = new();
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

        // The switch starts on only when the occurrence already has a host.
        var groupsSwitch = new Switch { IsToggled = !string.IsNullOrEmpty(current.HostIdText) };
        hostButton.IsEnabled = groupsSwitch.IsToggled;
        groupsSwitch.Toggled += (sender, e) =>
        {
            hostButton.IsEnabled = e.Value;
            if (!e.Value)
            {
                // Turning groups off clears the host and the group together, since the group is
                // always taken from the chosen host.
                this.current.HostIdText = null;
                this.current.HostName = null;
                this.current.GroupIdText = null;
                this.current.GroupName = null;
            }
            RefreshValues();
        };

        var revertButton = new Button { Text = "Revert to rotation" };
        // Null passed to SetOccurrence means the occurrence drops its own values and follows the
        // rotation again.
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
        // Names are shown only when their id is set; an empty id shows "None" even if a stale name
        // remains.
        conductorLabel.Text = string.IsNullOrEmpty(current.ConductorIdText)
            ? "None"
            : current.ConductorName;

        technicianLabel.Text = string.IsNullOrEmpty(current.TechnicianIdText)
            ? "None"
            : current.TechnicianName;

        hostLabel.Text = string.IsNullOrEmpty(current.HostIdText)
            ? "No host"
            : current.HostName;

        RefreshGroupsLabel();
    }

    private void RefreshGroupsLabel()
    {
        var labels = new List<string>();
        // At most one group is listed, and only when both its id and name are set; the list form
        // keeps the join ready for more.
        if (!string.IsNullOrEmpty(current.GroupIdText) && !string.IsNullOrEmpty(current.GroupName))
            labels.Add(current.GroupName);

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
        var eligible = schedule.Members.Where(m => m.IsEligible).ToArray();
        var choice = await DisplayActionSheet(
            "Pick overseer", "Cancel", null,
            eligible.Select(m => m.Name).ToArray());
        // The choice is matched back by name, so among eligible members sharing a name the first
        // one wins. Cancel or dismissal matches no one and leaves the value unchanged.
        var chosen = eligible.FirstOrDefault(m => m.Name == choice);
        if (chosen is null) return;
        current.ConductorIdText = chosen.Id.ToString();
        current.ConductorName = chosen.Name;
        RefreshValues();
    }

    private async void OnPickTechnician(object? sender, EventArgs e)
    {
        var eligible = schedule.Members.Where(m => m.IsEligible).ToArray();
        var choice = await DisplayActionSheet(
            "Pick technician", "Cancel", null,
            eligible.Select(m => m.Name).ToArray());
        var chosen = eligible.FirstOrDefault(m => m.Name == choice);
        if (chosen is null) return;
        current.TechnicianIdText = chosen.Id.ToString();
        current.TechnicianName = chosen.Name;
        RefreshValues();
    }

    private async void OnPickHost(object? sender, EventArgs e)
    {
        var eligible = schedule.Members.Where(m => m.IsEligible).ToArray();
        var choice = await DisplayActionSheet(
            "Pick host of groups", "Cancel", null,
            eligible.Select(m => m.Name).ToArray());
        var member = eligible.FirstOrDefault(m => m.Name == choice);
        if (member is null) return;
        current.HostIdText = member.Id.ToString();
        current.HostName = member.Name;
        // A host with no group clears the group fields, so no group from an earlier host is left
        // behind.
        current.GroupIdText = member.GroupId is { } g ? g.ToString() : null;
        current.GroupName = member.GroupName;
        RefreshValues();
    }

    private void Complete(Occurrence? value)
    {
        schedule.SetOccurrence(row, value);
        // Closing always pops the modal stack, so this page has to be shown with PushModalAsync.
        Navigation.PopModalAsync();
    }
}
