using Congregation.App.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class LifeAndMinistrySchedulePage : ContentPage
{
    /// <summary>
    /// Builds one row of the schedule in code; the returned grid is the row template, and every
    /// binding resolves against a LamPartRow as its binding context.
    /// </summary>
    private object LoadPartRowTemplate()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(44)),
                new ColumnDefinition(new GridLength(270)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(200)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
            Padding = new Thickness(10, 5),
            ColumnSpacing = 8,
            MinimumHeightRequest = 40
        };
        // White in light theme, a dark blue-grey in dark theme; the row follows theme changes
        // without being rebuilt.
        grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#1A1A2A"));

        var numberLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.NoWrap,
            FontAttributes = FontAttributes.Bold
        };
        Grid.SetColumn(numberLabel, 0);
        numberLabel.SetBinding(Label.TextProperty, nameof(LamPartRow.NumberPrefix));
        // A dynamic resource, so changing "Fs13" in the resources resizes the text of every row
        // already shown.
        numberLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        numberLabel.SetAppTheme(Label.TextColorProperty, FindThemeResource("TextSecondaryLight"), FindThemeResource("TextSecondaryDark"));
        grid.Children.Add(numberLabel);

        var taskPicker = new MenuPicker();
        Grid.SetColumn(taskPicker, 1);
        taskPicker.SetDynamicResource(Picker.FontSizeProperty, "Fs13");
        taskPicker.SetBinding(Picker.ItemsSourceProperty, nameof(LamPartRow.TaskOptions));
        // Two-way, so a selection made here writes TaskIndex back to the row as well as raising
        // OnTaskChanged.
        taskPicker.SetBinding(Picker.SelectedIndexProperty, nameof(LamPartRow.TaskIndex), BindingMode.TwoWay);
        taskPicker.SelectedIndexChanged += OnTaskChanged;
        grid.Children.Add(taskPicker);

        var titleEntry = new Entry
        {
            Placeholder = "Téma / cím"
        };
        // Shares column 2 with the local-needs picker; TitleVisible and IsLocalNeeds decide which
        // of the two occupies the cell.
        Grid.SetColumn(titleEntry, 2);
        titleEntry.SetDynamicResource(Entry.FontSizeProperty, "Fs13");
        titleEntry.SetBinding(VisualElement.IsVisibleProperty, nameof(LamPartRow.TitleVisible));
        titleEntry.SetBinding(Entry.TextProperty, nameof(LamPartRow.TitleText), BindingMode.TwoWay);
        // Fires on every keystroke, including when the binding itself sets the text, so the
        // handler also runs on load.
        titleEntry.TextChanged += OnTitleChanged;
        grid.Children.Add(titleEntry);

        var localNeedsPicker = new MenuPicker
        {
            Title = "Válassz témát"
        };
        Grid.SetColumn(localNeedsPicker, 2);
        localNeedsPicker.SetDynamicResource(Picker.FontSizeProperty, "Fs13");
        localNeedsPicker.SetBinding(VisualElement.IsVisibleProperty, nameof(LamPartRow.IsLocalNeeds));
        localNeedsPicker.SetBinding(Picker.ItemsSourceProperty, nameof(LamPartRow.LocalNeedsOptions));
        // Two-way, so choosing a topic updates LocalNeedsIndex on the row before or alongside
        // OnLocalNeedsTopicChanged.
        localNeedsPicker.SetBinding(Picker.SelectedIndexProperty, nameof(LamPartRow.LocalNeedsIndex), BindingMode.TwoWay);
        localNeedsPicker.SelectedIndexChanged += OnLocalNeedsTopicChanged;
        grid.Children.Add(localNeedsPicker);

        var assigneeButton = new Button
        {
            Padding = new Thickness(10, 4),
            HorizontalOptions = LayoutOptions.Fill,
            HeightRequest = 34
        };
        // Column 3 is fixed at 200 wide, and Fill stretches the button across the whole of it.
        Grid.SetColumn(assigneeButton, 3);
        assigneeButton.SetBinding(Button.TextProperty, nameof(LamPartRow.AssigneeName));
        assigneeButton.Clicked += OnPickAssignee;
        assigneeButton.SetDynamicResource(Button.FontSizeProperty, "Fs13");
        assigneeButton.SetAppTheme(VisualElement.BackgroundColorProperty, FindThemeResource("PersonButtonLight"), FindThemeResource("PersonButtonDark"));
        assigneeButton.SetAppTheme(Button.TextColorProperty, FindThemeResource("TextPrimaryLight"), FindThemeResource("TextPrimaryDark"));
        grid.Children.Add(assigneeButton);

        var minutesLayout = new HorizontalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center
        };
        // Column 4 is Auto-sized, so its width comes from the 46-wide entry, the 4 spacing and the
        // label.
        Grid.SetColumn(minutesLayout, 4);

        var minutesEntry = new Entry
        {
            WidthRequest = 46,
            Keyboard = Keyboard.Numeric
        };
        minutesEntry.SetBinding(Entry.TextProperty, nameof(LamPartRow.MinutesText), BindingMode.TwoWay);
        minutesEntry.SetDynamicResource(Entry.FontSizeProperty, "Fs12");
        // Runs on each change, so MinutesText can hold partial or non-numeric text; the numeric
        // keyboard does not prevent that.
        minutesEntry.TextChanged += OnMinutesChanged;
        minutesLayout.Children.Add(minutesEntry);

        var minutesLabel = new Label
        {
            Text = "perc",
            VerticalOptions = LayoutOptions.Center
        };
        minutesLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        minutesLabel.SetAppTheme(Label.TextColorProperty, FindThemeResource("TextMutedLight"), FindThemeResource("TextMutedDark"));
        minutesLayout.Children.Add(minutesLabel);
        grid.Children.Add(minutesLayout);

        var assistantLayout = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(assistantLayout, 5);
        // Hides the label and button together, and the Auto column 5 then collapses to zero width.
        assistantLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(LamPartRow.ShowAssistant));

        var assistantLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center
        };
        assistantLabel.SetBinding(Label.TextProperty, nameof(LamPartRow.AssistantLabel));
        assistantLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        assistantLabel.SetAppTheme(Label.TextColorProperty, FindThemeResource("TextSecondaryLight"), FindThemeResource("TextSecondaryDark"));
        assistantLayout.Children.Add(assistantLabel);

        var assistantButton = new Button
        {
            WidthRequest = 200,
            Padding = new Thickness(10, 4),
            HeightRequest = 34
        };
        assistantButton.SetBinding(Button.TextProperty, nameof(LamPartRow.AssistantName));
        assistantButton.Clicked += OnPickAssistant;
        assistantButton.SetDynamicResource(Button.FontSizeProperty, "Fs13");
        assistantButton.SetAppTheme(VisualElement.BackgroundColorProperty, FindThemeResource("PersonButtonLight"), FindThemeResource("PersonButtonDark"));
        assistantButton.SetAppTheme(Button.TextColorProperty, FindThemeResource("TextPrimaryLight"), FindThemeResource("TextPrimaryDark"));
        assistantLayout.Children.Add(assistantButton);
        grid.Children.Add(assistantLayout);

        return grid;
    }

    private object FindThemeResource(string key)
    {
        // Looks in the page's own resources first, so a page-level entry overrides the
        // application-wide one with the same key.
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        // A missing key yields null instead of throwing, so the SetAppTheme call that receives it
        // gets null for that theme.
        return null;
    }
}
