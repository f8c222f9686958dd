using Microsoft.Maui.Controls;
using Congregation.App.Storage;
using Congregation.Core.MeetingWorkbook;

namespace Congregation.App;

public partial class LifeAndMinistrySchedulePage : ContentPage
{
    /// <summary>
    /// Resolves the page's services (the repository provider and the workbook importer) from the
    /// app's services; the page opens on the current week.
    /// </summary>
    public LifeAndMinistrySchedulePage() : this(MauiProgram.Services.GetRequiredService<CongregationRepositoryProvider>(),
                                                MauiProgram.Services.GetRequiredService<MeetingWorkbookWebImporter>())
    {
    }

    /// <summary>
    /// Template for a single part row: header, assignee button and minutes label
    /// </summary>
    private DataTemplate CreatePartRowTemplate() => new(() =>
    {
        // The header takes the remaining width, beside fixed columns of 200 for the assignee and
        // 80 for the minutes.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(200)),
                new ColumnDefinition(new GridLength(80))
            },
            Padding = new Thickness(10, 5),
            ColumnSpacing = 10,
            MinimumHeightRequest = 38
        };
        grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#1A1A2A"));

        var headerLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.NoWrap
        };
        headerLabel.SetBinding(Label.TextProperty, nameof(LamPartRow.Header));
        headerLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        headerLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("TextPrimaryLight"), ResourceColor("TextPrimaryDark"));
        grid.Add(headerLabel, 0);

        var assigneeButton = new Button
        {
            Padding = new Thickness(10, 4),
            HorizontalOptions = LayoutOptions.Fill,
            HeightRequest = 34
        };
        assigneeButton.SetBinding(Button.TextProperty, nameof(LamPartRow.AssigneeName));
        assigneeButton.Clicked += OnPickAssignee;
        assigneeButton.SetDynamicResource(Button.FontSizeProperty, "Fs13");
        assigneeButton.SetAppThemeColor(VisualElement.BackgroundColorProperty, ResourceColor("PersonButtonLight"), ResourceColor("PersonButtonDark"));
        assigneeButton.SetAppThemeColor(Button.TextColorProperty, ResourceColor("TextPrimaryLight"), ResourceColor("TextPrimaryDark"));
        grid.Add(assigneeButton, 1);

        var minutesLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center
        };
        minutesLabel.SetBinding(Label.TextProperty, nameof(LamPartRow.MinutesLabel));
        minutesLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        minutesLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("TextMutedLight"), ResourceColor("TextMutedDark"));
        grid.Add(minutesLabel, 2);

        return grid;
    });

    /// <summary>
    /// Needs Application.Current to be set, and the key must exist and hold a Color, or this
    /// throws.
    /// </summary>
    private static Color ResourceColor(string key) => (Color)Application.Current!.Resources[key];
}
