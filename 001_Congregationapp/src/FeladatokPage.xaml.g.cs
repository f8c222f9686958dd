using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace Congregation.App {
    
    
    public partial class FeladatokPage : global::Microsoft.Maui.Controls.ContentPage {
        
        private object LoadDataTemplate() {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(200)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(18)),
                    new ColumnDefinition(GridLength.Star)
                },
                Padding = new Thickness(10, 4),
                ColumnSpacing = 8,
                MinimumHeightRequest = 40
            };

            var label = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.End
            };
            Grid.SetColumn(label, 0);
            label.SetBinding(Label.TextProperty, nameof(FeladatEditorItem.DutyName));
            label.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            label.SetAppThemeColor(Label.TextColorProperty, LookupColor("TextSecondaryLight"), LookupColor("TextSecondaryDark"));
            grid.Children.Add(label);

            var button = new Button
            {
                Padding = new Thickness(10, 4),
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 34
            };
            Grid.SetColumn(button, 1);
            button.SetBinding(Button.TextProperty, nameof(FeladatEditorItem.Person1));
            button.Clicked += OnPickPos1;
            button.SetBinding(VisualElement.IsEnabledProperty, nameof(FeladatEditorItem.Editable));
            button.SetDynamicResource(Button.FontSizeProperty, "Fs13");
            button.SetAppThemeColor(VisualElement.BackgroundColorProperty, LookupColor("PersonButtonLight"), LookupColor("PersonButtonDark"));
            button.SetAppThemeColor(Button.TextColorProperty, LookupColor("TextPrimaryLight"), LookupColor("TextPrimaryDark"));
            grid.Children.Add(button);

            var label0 = new Label
            {
                Text = "&",
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(label0, 2);
            label0.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            label0.SetAppThemeColor(Label.TextColorProperty, LookupColor("TextMutedLight"), LookupColor("TextMutedDark"));
            grid.Children.Add(label0);

            var button0 = new Button
            {
                Padding = new Thickness(10, 4),
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 34
            };
            Grid.SetColumn(button0, 3);
            button0.SetBinding(Button.TextProperty, nameof(FeladatEditorItem.Person2));
            button0.Clicked += OnPickPos2;
            button0.SetBinding(VisualElement.IsEnabledProperty, nameof(FeladatEditorItem.Editable));
            button0.SetDynamicResource(Button.FontSizeProperty, "Fs13");
            button0.SetAppThemeColor(VisualElement.BackgroundColorProperty, LookupColor("PersonButtonAltLight"), LookupColor("PersonButtonAltDark"));
            button0.SetAppThemeColor(Button.TextColorProperty, LookupColor("TextPrimaryLight"), LookupColor("TextPrimaryDark"));
            grid.Children.Add(button0);

            return grid;
        }

        private Color LookupColor(string key) {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value as Color;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                return appValue as Color;
            return null;
        }
    }
}
