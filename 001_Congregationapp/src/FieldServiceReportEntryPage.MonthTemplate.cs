/*
 * Builds, in code, the row used for each month entry: a padded grid holding a vertically centered
 * label bound to the item's Label text. The grid carries a "CommonStates" visual state group whose
 * Selected state replaces the transparent Normal background with a color that depends on the light
 * or dark app theme. The label takes its font size and text color from application resources.
 * Theme-dependent values come from feeding an AppThemeBindingExtension a hand-built XAML service
 * provider that names the target object and property.
 */
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using Microsoft.Maui.Graphics;

namespace Congregation.App
{
    public partial class FieldServiceReportEntryPage : ContentPage
    {
        private sealed partial class ReportMonthItemTemplate
        {
            internal object LoadDataTemplate()
            {
                var grid = new Grid
                {
                    Padding = new Thickness(14, 9),
                    MinimumHeightRequest = 40.0
                };

                var commonStates = new VisualStateGroup { Name = "CommonStates" };

                var normalState = new VisualState { Name = "Normal" };
                normalState.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = Colors.Transparent
                });
                commonStates.States.Add(normalState);

                var selectedState = new VisualState { Name = "Selected" };
                var selectedBackground = new Setter { Property = VisualElement.BackgroundColorProperty };
                // The Setter and its Value property are passed as the target, so the extension
                // yields a binding for the selected background that follows the app theme.
                selectedBackground.Value = ThemeBinding(
                    selectedBackground,
                    typeof(Setter).GetRuntimeProperty("Value"),
                    Color.FromArgb("#FFF0C2"),
                    Color.FromArgb("#3A3320"));
                selectedState.Setters.Add(selectedBackground);
                commonStates.States.Add(selectedState);

                // Attaching the group to the grid lets the visual state manager apply Normal and
                // Selected to it by name.
                VisualStateManager.GetVisualStateGroups(grid).Add(commonStates);

                var label = new Label
                {
                    VerticalOptions = LayoutOptions.Center
                };
                label.SetBinding(Label.TextProperty, new Binding(nameof(ReportMonthItem.Label)));
                // A dynamic resource reference means the font size follows later replacement of
                // the "Fs14" resource.
                label.SetDynamicResource(Label.FontSizeProperty, "Fs14");
                label.SetBinding(Label.TextColorProperty, ThemeBinding(
                    label,
                    Label.TextColorProperty,
                    FindResource("TextPrimaryLight"),
                    FindResource("TextPrimaryDark")));

                grid.Children.Add(label);
                return grid;
            }

            private static BindingBase ThemeBinding(object target, object targetProperty, object light, object dark)
            {
                var extension = new AppThemeBindingExtension { Light = light, Dark = dark };
                var services = new XamlServiceProvider();
                // ProvideValue reads the target object and property from this provider to build
                // the binding.
                services.Add(typeof(IProvideValueTarget), new ValueTargetProvider(target, targetProperty));
                return ((IMarkupExtension<BindingBase>)extension).ProvideValue(services);
            }

            private static object FindResource(string key)
            {
                // Returns null when there is no current application or the key is absent, so that
                // theme's text color is then null.
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
                {
                    return value;
                }
                return null;
            }
        }
    }
}
