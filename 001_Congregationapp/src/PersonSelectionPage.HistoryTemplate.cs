/*
 * Builds in code the row view for one person history entry: a grid with a date column 92 units
 * wide and a text column that takes the rest, both bound to a PersonHistItem. Background and text
 * colors follow the light or dark app theme.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App
{
    public partial class PersonSelectionPage : ContentPage
    {
		private sealed partial class PersonHistItemTemplate
		{
			private readonly object root;

			/// <summary>
			/// The root is kept only so GetColor can search its resources, and any object is
			/// accepted.
			/// </summary>
			internal PersonHistItemTemplate(object root) => this.root = root;

			internal object LoadDataTemplate()
			{
				var grid = new Grid
				{
					ColumnDefinitions = new ColumnDefinitionCollection(
						new ColumnDefinition(new GridLength(92)),
						new ColumnDefinition(GridLength.Star)),
					Padding = new Thickness(4, 4),
					ColumnSpacing = 4
				};
				grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#1A1A2A"));

				var dateLabel = new Label();
				Grid.SetColumn(dateLabel, 0);
				dateLabel.SetBinding(Label.TextProperty, static (PersonHistItem item) => item.DateLabel);
				dateLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
				dateLabel.VerticalOptions = LayoutOptions.Center;
				dateLabel.SetAppThemeColor(Label.TextColorProperty, GetColor("TextSecondaryLight"), GetColor("TextSecondaryDark"));
				grid.Children.Add(dateLabel);

				var textLabel = new Label();
				Grid.SetColumn(textLabel, 1);
				textLabel.SetBinding(Label.TextProperty, static (PersonHistItem item) => item.Label);
				textLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
				textLabel.VerticalOptions = LayoutOptions.Center;
				// NoWrap keeps each row on one line, so long text is cut off instead of wrapping.
				textLabel.LineBreakMode = LineBreakMode.NoWrap;
				textLabel.SetAppThemeColor(Label.TextColorProperty, GetColor("TextPrimaryLight"), GetColor("TextPrimaryDark"));
				grid.Children.Add(textLabel);

				return grid;
			}

			private Color GetColor(string key)
			{
				// The page's own resources are checked first, then the application's, and either
				// value must be a Color for the cast.
				if (root is VisualElement page && page.Resources.TryGetValue(key, out var value))
					return (Color)value;
				return (Color)Application.Current!.Resources[key];
			}
		}
    }
}
