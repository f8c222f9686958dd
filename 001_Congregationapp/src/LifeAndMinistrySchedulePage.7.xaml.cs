using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class LifeAndMinistrySchedulePage : Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// Item template for the week list: the week label, plus a dot for weeks
    /// that have a meeting. The selected row gets a theme-dependent highlight.
    /// </summary>
    private DataTemplate CreateWeekItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                Padding = new Thickness(22, 8, 12, 8),
                MinimumHeightRequest = 36,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            // Selected row highlight: pale yellow in light theme, dark olive in dark theme.
            var selectedBackground = Application.Current?.RequestedTheme == AppTheme.Dark
                ? Color.FromArgb("#4A471E")
                : Color.FromArgb("#FFF3B0");

            var selectedState = new VisualState { Name = "Selected" };
            selectedState.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = selectedBackground
            });

            // The "Normal" state has no setters but is needed: leaving "Selected" goes back to it,
            // which clears the highlight background.
            var commonStates = new VisualStateGroup { Name = "CommonStates" };
            commonStates.States.Add(new VisualState { Name = "Normal" });
            commonStates.States.Add(selectedState);
            // The group sits on the grid because it is the template's root.
            VisualStateManager.GetVisualStateGroups(grid).Add(commonStates);

            // Week label.
            var weekLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            weekLabel.SetBinding(Label.TextProperty, nameof(LamWeekItem.Label));
            weekLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            // A key missing from both page and app resources gives a null color here.
            weekLabel.SetAppThemeColor(
                Label.TextColorProperty,
                FindPageResource("TextPrimaryLight") as Color,
                FindPageResource("TextPrimaryDark") as Color);
            grid.Add(weekLabel, 0);

            // Meeting indicator.
            var meetingDot = new Label
            {
                Text = "●",
                VerticalOptions = LayoutOptions.Center,
                TextColor = FindPageResource("Success") as Color
            };
            // With HasMeeting false the dot is hidden, and the Auto column takes no width, so the
            // label gets the full row.
            meetingDot.SetBinding(VisualElement.IsVisibleProperty, nameof(LamWeekItem.HasMeeting));
            meetingDot.SetDynamicResource(Label.FontSizeProperty, "Fs11");
            grid.Add(meetingDot, 1);

            return grid;
        });
    }

    private object? FindPageResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;

        // Page resources take precedence over application ones. The result is null when neither
        // holds the key or there is no current application.
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }
}
