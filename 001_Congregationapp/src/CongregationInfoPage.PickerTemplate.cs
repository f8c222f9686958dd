/*
 * Builds the view for one picker item: a theme-colored Grid holding a vertically centered label
 * that shows the item itself. Label text colors come from application resources via
 * FindAppResource.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public partial class CongregationInfoPage : global::Microsoft.Maui.Controls.ContentPage
{
  private sealed partial class PickerItemTemplate
  {
    internal object LoadDataTemplate()
    {
      Label label = new Label
      {
        VerticalOptions = LayoutOptions.Center
      };
      // "." binds Text to the item object itself rather than to one of its properties.
      label.SetBinding(Label.TextProperty, new Binding("."));
      // Dynamic, so the size follows later changes to the "Fs16" resource.
      label.SetDynamicResource(Label.FontSizeProperty, "Fs16");
      label.SetAppTheme<object>(
        Label.TextColorProperty,
        FindAppResource("TextPrimaryLight"),
        FindAppResource("TextPrimaryDark")
      );

      Grid grid = new Grid
      {
        Padding = new Thickness(16, 14),
        MinimumHeightRequest = 50.0
      };
      grid.SetAppThemeColor(
        VisualElement.BackgroundColorProperty,
        Color.FromArgb("#F4F4F6"),
        Color.FromArgb("#26263C")
      );
      grid.Children.Add(label);
      return grid;
    }

    private static object FindAppResource(string key)
    {
      // Returns null when there is no current application or the key is missing.
      return Application.Current != null && Application.Current.Resources.TryGetValue(key, out object value)
        ? value
        : null;
    }
  }
}
