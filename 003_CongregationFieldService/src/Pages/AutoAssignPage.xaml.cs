using System;
using Congregation.FieldService.Themes;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Congregation.FieldService.Pages;

public sealed partial class AutoAssignPage : ContentPage
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public AutoAssignPage(
        int conductorCount,
        int hostCount,
        int technicianCount,
        DateOnly? preselect = null)
    {
        // Index 0 is the middle-morning slot, always allowed; index 1 gates the afternoon slot on
        // the Thursday day-off rule for the preselected date, or for the default date when none is
        // given.
        bool[] afternoonsAllowed =
        [
            true,
            ThursdayDayOff.AfternoonAssignmentAllowed(preselect ?? default, TimeOnly.FromDateTime(DateTime.Now))
        ];
        BackgroundColor = ColorOf("BackgroundAltColor");

        var root = new ScrollView();
        var form = new VerticalStackLayout { Padding = 24, Spacing = 16 };

        form.Add(new Label { Text = "Auto-assign", FontAttributes = FontAttributes.Bold, FontSize = 28 });
        form.Add(new Label
        {
            Text = "Choose the days and times to fill. Compatibility and time conflicts are skipped "
                + "automatically. Predefined Sundays stay as they are; Wednesday assignments already "
                + "published to the web app are never overwritten.",
            FontSize = 14
        });

        var fromRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 16
        };
        // With a preselected date both pickers start on that day, so the range covers a single
        // date; otherwise it runs from today to three months ahead.
        var from = new DatePicker { Date = preselect?.ToDateTime(TimeOnly.MinValue) ?? DateTime.Today };
        var to = new DatePicker { Date = preselect?.ToDateTime(TimeOnly.MinValue) ?? DateTime.Today.AddMonths(3) };
        fromRow.Add(BlockWithLabel("From", from), 0, 0);
        fromRow.Add(BlockWithLabel("To", to), 1, 0);
        form.Add(fromRow);

        var zoneBlock = new VerticalStackLayout { Spacing = 4 };
        zoneBlock.Add(LabelWithAccent("DAYS AND TIMES TO FILL"));
        zoneBlock.Add(new Label
        {
            Text = "Anything already filled is left untouched.",
            FontSize = 12,
            TextColor = ColorOf("TextSubColor")
        });

        // The afternoon cell starts unchecked when the Thursday rule forbids it at the current
        // time of day.
        var checkboxLayout = new DaysAndTimesGrid(
            (GridCell.MiddleMorning, true),
            (GridCell.Afternoon, afternoonsAllowed[1]));
        Grid.SetRow(checkboxLayout, 2);
        zoneBlock.Add(checkboxLayout);
        form.Add(zoneBlock);

        var kingdomHallHosts = new CheckBox
        {
            VerticalOptions = LayoutOptions.Center,
            IsChecked = true
        };
        var kingdomHallRow = new HorizontalStackLayout { Spacing = 8 };
        kingdomHallRow.Add(kingdomHallHosts);
        kingdomHallRow.Add(new Label { Text = "Use congregation Kingdom Hall for host", FontSize = 18, TextColor = ColorOf("TextColor") });
        form.Add(BlockWithLabel("Host zone", kingdomHallRow));

        var usMidweek = new CheckBox { VerticalOptions = LayoutOptions.Center, IsChecked = false };
        var usMidweekRow = new HorizontalStackLayout { Spacing = 8 };
        usMidweekRow.Add(usMidweek);
        usMidweekRow.Add(new Label { Text = "Midweek combined ATM (public talk + ATM)", FontSize = 18, TextColor = ColorOf("TextColor") });
        form.Add(BlockWithLabel("Zone ATM oratio", usMidweekRow));

        form.Add(new Label
        {
            Text = "Only days that still need filling are included. Compatible partners are assigned automatically.",
            FontSize = 12,
            TextColor = ColorOf("TextSubColor")
        });

        var actions = new HorizontalStackLayout
        {
            Spacing = 12,
            HorizontalOptions = LayoutOptions.Start
        };

        var cancel = new Button { Text = "Cancel", BackgroundColor = ColorOf("CardColor"), TextColor = ColorOf("TextColor") };
        cancel.Clicked += (_, _) => Complete(null);

        var autoAssign = new Button { Text = "Auto-assign", BackgroundColor = ColorOf("PrimaryColor"), TextColor = Colors.White };
        autoAssign.Clicked += (_, _) =>
        {
            // The middle-morning cell feeds the midweek flag and the display-slot cell feeds the
            // weekend flag.
            bool midweek = checkboxLayout.IsMiddleMorningChecked;
            bool weekend = checkboxLayout.IsDisplaySlotChecked;
            bool useKingdomHall = kingdomHallHosts.IsChecked;
            bool combined = usMidweek.IsChecked;
            bool hasTimeSlot = midweek || weekend;
            // A host zone counts only when Kingdom Hall hosting is ticked and at least one host
            // exists; a technician zone needs the combined box and at least one technician.
            bool hasHostZone = useKingdomHall && hostCount > 0;
            bool hasTechnicianZone = combined && technicianCount > 0;
            // With no conductors, no time slot, or neither zone usable, the click does nothing and
            // the page stays open without feedback.
            if (conductorCount <= 0 || !hasTimeSlot ||
                !(hasHostZone || hasTechnicianZone))
            {
                return;
            }

            // Picker dates are cut to the calendar day, dropping any time part. The combined
            // checkbox sets both of its option fields; the other flags are fixed to false and both
            // lists start empty.
            var assignment = new AutoAssignOptions(
                new DateOnly(from.Date!.Value.Year, from.Date.Value.Month, from.Date.Value.Day),
                new DateOnly(to.Date!.Value.Year, to.Date.Value.Month, to.Date.Value.Day),
                midweek,
                weekend,
                useKingdomHall,
                false,
                combined,
                combined,
                false,
                [],
                []);
            Complete(assignment);
        };
        actions.Add(cancel);
        actions.Add(autoAssign);

        form.Add(actions);
        root.Content = form;
        Content = root;
    }

    /// <summary>
    /// Leaving the page by any route completes with null, so a back navigation reads as a cancel.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override void OnDisappearing()
    {
        Complete(null);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Complete(AutoAssignOptions? value)
    {
        return;
    }

}
