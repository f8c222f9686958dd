/*
 * Builds the per-row template that shows a speaker's name in a padded grid, with page resources
 * falling back to application resources for the theme colours.
 */
using Congregation.Core.Entities;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Congregation.App;

public partial class CongregationsAndSpeakersPage : ContentPage
{
	private DataTemplate CreateSpeakerNameTemplate()
	{
		// The factory runs once per displayed item, so each row gets its own label and grid.
		return new DataTemplate(() =>
		{
			var nameLabel = new Label
			{
				VerticalOptions = LayoutOptions.Center,
				LineBreakMode = LineBreakMode.NoWrap
			};
			nameLabel.SetBinding(Label.TextProperty, static (Speaker speaker) => speaker.Name);
			// A dynamic resource follows later changes to "Fs14"; the colours below are looked up
			// only once, when each row is built.
			nameLabel.SetDynamicResource(Label.FontSizeProperty, "Fs14");
			nameLabel.SetAppTheme(Label.TextColorProperty, FindResource("TextPrimaryLight"), FindResource("TextPrimaryDark"));

			var grid = new Grid
			{
				Padding = new Thickness(12, 2, 4, 2),
				MinimumHeightRequest = 40
			};
			grid.Children.Add(nameLabel);
			return grid;
		});
	}

	private object? FindResource(string key)
	{
		if (Resources.TryGetValue(key, out var value))
			return value;
		// Yields null when the key exists in neither dictionary or there is no current
		// application.
		return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
	}
}
