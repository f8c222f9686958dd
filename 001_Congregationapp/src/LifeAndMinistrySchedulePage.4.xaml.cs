using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Congregation.Core.Models;
using Congregation.Core.Services;
using Congregation.Core.ViewModels;

namespace Congregation.App;

// ==================================================
// PREDIKACIJA SCHEDULE PAGE
// ==================================================
public partial class LifeAndMinistrySchedulePage : ContentPage
{
    private readonly MainViewModel _vm;

    /// <summary>
    /// Two-week columns displayed in the header
    /// </summary>
    public ObservableCollection<LamColumn> Columns { get; } = new();

    /// <summary>
    /// Combined rows (one per action/parts row)
    /// Each row contains a DataRows collection (one row per auditorium) 
    /// </summary>
    public ObservableCollection<LamSchedule> Schedule { get; } = new();

    /// <summary>
    /// Resolves the view model from the app's services and opens on the current month.
    /// </summary>
    public LifeAndMinistrySchedulePage() : this(MauiProgram.Services.GetRequiredService<MainViewModel>(),
                                                DateTime.Now.Year,
                                                DateTime.Now.Month)
    {
    }

    public LifeAndMinistrySchedulePage(MainViewModel vm, int year, int month)
    {
        InitializeComponent();
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));

        // The page is its own binding source, so the XAML binds directly to Columns and Schedule.
        BindingContext = this;

        // Set initial status immediately so the page is never blank
        SetStatus("Initializing...");

        HandlerChanged += OnHandlerChanged;

        // Loading runs on the thread pool so the constructor returns at once, and every UI change
        // it makes is dispatched back to the main thread.
        _ = Task.Run(async () => await LoadScheduleAsync(year, month));
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        // Unsubscribing first means the row template is built only once, the first time a handler
        // is attached, even if the handler changes again later.
        HandlerChanged -= OnHandlerChanged;
        LamScheduleList.ItemTemplate = CreateScheduleRowTemplate();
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

    public void OnPickAssignee(object? sender, EventArgs e)
    {
        // Clicks are ignored unless a button whose row is a LamPartRow raised them.
        if (sender is not Button btn || btn.BindingContext is not LamPartRow row) return;

        BindableProperty bindableObj = Button.TextProperty;

        // get a reference to this page
        Page? page = this;

        AssignmentCombinationPage combinationsPage = new AssignmentCombinationPage(row, page, bindableObj);

        Navigation.PushAsync(combinationsPage);

        // Close the combination page when changes are done and return here with changes in place
        combinationsPage.InfoChanged += OnCombinationsPage_InfoChanged;
    }

    /// <summary>
    /// Event handler that receives the selection from the combination page and update the respective database record.
    /// </summary>
    private void OnCombinationsPage_InfoChanged(object? sender, EventArgs e)
    {
        // The sender must be the combination page subscribed in OnPickAssignee; any other sender
        // makes this cast throw.
        AssignmentCombinationPage combPage = (AssignmentCombinationPage)sender!;

        // Delay: 500 milliseconds (adjust as needed)
        int delayMilliseconds = 500;

        // Fire-and-forget async task (no await, so it doesn't block)
        _ = Task.Delay(delayMilliseconds).ContinueWith(async (t) =>
        {
            // This code runs on a background thread after the delay
            // UI updates should be dispatched to the main thread

            // Close the combination page (it's now hidden behind the details page)
            while (Navigation.NavigationStack.Count > 1 && Navigation.NavigationStack[^1] != this) await Navigation.PopAsync();

            // Close the details page
            await Navigation.PopAsync();

        });

        // Each picker page gets a fresh subscription, so removing it here makes the handler run
        // once per page and lets that page be released.
        combPage.InfoChanged -= OnCombinationsPage_InfoChanged;
    }
    private void SetStatus(string text, bool isError = false)
    {
        // Returns silently if the label has not been created.
        if (StatusLabel == null) return;
        StatusLabel.Text = text;
        StatusLabel.TextColor = isError
            ? (Color)Application.Current!.Resources["ErrorText"]
            : (Color)Application.Current!.Resources["TextMutedLight"];
    }

    private async Task LoadScheduleAsync(int year, int month)
    {
        // A non-null result signals failure and carries ErrMessage, while null means success. Year
        // and month are narrowed to ushort, so values outside 0–65535 wrap rather than throw.
        var spReturn = await _vm.planner.LifeAndMinistryAsync((ushort)year, (ushort)month);
        if (spReturn != null)
        {
            Dispatcher.Dispatch(() =>
            {
                // Both collections are emptied so earlier rows are not shown beside the error.
                Columns.Clear();
                Schedule.Clear();
                SetStatus($"Failed: {spReturn.ErrMessage}", isError: true);
            });
        }
        else
        {
            // Ensure UI updates execute on the main thread
            Dispatcher.Dispatch(BuildUIFromSchedule);
        }
    }
}
