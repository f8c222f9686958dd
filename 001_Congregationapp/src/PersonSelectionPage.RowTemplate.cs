/*
 * Builds the MAUI DataTemplate for rows of a person selection list. Each row is a five-column grid
 * holding an icon, last name, first name and two more text labels. Every value comes from bindings
 * on the row item, so the item must expose RowBackground, IconGlyph, IconColor, WarnText,
 * LastName, FirstName, LastLabel, LastDutyLabel, RowFontSize, RowFont, PrimaryColor and
 * SecondaryColor. A path the item lacks leaves that property at its default instead of throwing.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Congregation.App;

public partial class PersonSelectionPage : ContentPage
{
	private static DataTemplate CreateWarnRowTemplate()
	{
		// The factory runs for each row the list creates, so every row gets its own grid and
		// labels; nothing here reads page state, which is why the method can be static.
		return new DataTemplate(() =>
		{
			// The three fixed columns take 30+110+240=380 units. At width 800, minus 16 of
			// horizontal padding and 16 of column spacing, the two star columns split the
			// remaining 388 into 194 each.
			var weWarnGrid = new Grid
			{
				ColumnDefinitions = 
				{
					new ColumnDefinition { Width = new GridLength(30) },
					new ColumnDefinition { Width = GridLength.Star },
					new ColumnDefinition { Width = GridLength.Star },
					new ColumnDefinition { Width = new GridLength(110) },
					new ColumnDefinition { Width = new GridLength(240) },
				},
				Padding = new Thickness(8, 5),
				ColumnSpacing = 4
				,MinimumHeightRequest = 32
			};
			// The background is bound per item, so rows can be coloured individually without
			// changing the template.
			weWarnGrid.SetBinding(BackgroundColorProperty, new Binding
				{
					Path = "RowBackground"
				});
			
			var weWarnIconLabel = new Label { };
			weWarnGrid.Children.Add(weWarnIconLabel);
			weWarnIconLabel.SetValue(Grid.ColumnProperty, 0);
			weWarnIconLabel.SetBinding(Label.TextProperty, new Binding
				{
					Path = "IconGlyph"
				});
			weWarnIconLabel.SetBinding(Label.TextColorProperty, new Binding
				{
					Path = "IconColor"
				});
			// This label's size follows the Fs14 resource and updates when that resource changes,
			// while the other labels take RowFontSize from the item.
			weWarnIconLabel.SetDynamicResource(Label.FontSizeProperty, "Fs14");
			// Hovering the icon shows WarnText as a tooltip on platforms that support tooltips.
			weWarnIconLabel.SetBinding(ToolTipProperties.TextProperty, new Binding
				{
					Path = "WarnText"
				});
			weWarnIconLabel.FontAttributes = FontAttributes.Bold;
			weWarnIconLabel.VerticalOptions = LayoutOptions.Center;
			weWarnIconLabel.HorizontalTextAlignment = TextAlignment.Center;

			var weWarnNameLabel = new Label { };
			weWarnGrid.Children.Add(weWarnNameLabel);
			// Column 1 shows LastName and column 2 FirstName, so rows read surname first.
			weWarnNameLabel.SetValue(Grid.ColumnProperty, 1);
			weWarnNameLabel.SetBinding(Label.TextProperty, new Binding
				{
					Path = "LastName"
				});
			weWarnNameLabel.SetBinding(Label.FontSizeProperty, new Binding
				{
					Path = "RowFontSize"
				});
			weWarnNameLabel.VerticalOptions = LayoutOptions.Center;
			weWarnNameLabel.SetBinding(Label.FontAttributesProperty, new Binding
				{
					Path = "RowFont"
				});
			// NoWrap keeps each row to one line; text wider than its column is cut off rather than
			// making the row taller.
			weWarnNameLabel.LineBreakMode = LineBreakMode.NoWrap;
			weWarnNameLabel.SetBinding(Label.TextColorProperty, new Binding
				{
					Path = "PrimaryColor"
				});

			var weWarnFirstLabel = new Label { };
			weWarnGrid.Children.Add(weWarnFirstLabel);
			weWarnFirstLabel.SetValue(Grid.ColumnProperty, 2);
			weWarnFirstLabel.SetBinding(Label.TextProperty, new Binding
				{
					Path = "FirstName"
				});
			weWarnFirstLabel.SetBinding(Label.FontSizeProperty, new Binding
				{
					Path = "RowFontSize"
				});
			weWarnFirstLabel.VerticalOptions = LayoutOptions.Center;
			weWarnFirstLabel.SetBinding(Label.FontAttributesProperty, new Binding
				{
					Path = "RowFont"
				});
			weWarnFirstLabel.LineBreakMode = LineBreakMode.NoWrap;
			weWarnFirstLabel.SetBinding(Label.TextColorProperty, new Binding
				{
					Path = "PrimaryColor"
				});

			var weWarnLastLabel = new Label { };
			weWarnGrid.Children.Add(weWarnLastLabel);
			// Columns 3 and 4 use SecondaryColor, which sets them apart from the name columns
			// bound to PrimaryColor.
			weWarnLastLabel.SetValue(Grid.ColumnProperty, 3);
			weWarnLastLabel.SetBinding(Label.TextProperty, new Binding
				{
					Path = "LastLabel"
				});
			weWarnLastLabel.SetBinding(Label.FontSizeProperty, new Binding
				{
					Path = "RowFontSize"
				});
			weWarnLastLabel.VerticalOptions = LayoutOptions.Center;
			weWarnLastLabel.SetBinding(Label.FontAttributesProperty, new Binding
				{
					Path = "RowFont"
				});
			weWarnLastLabel.LineBreakMode = LineBreakMode.NoWrap;
			weWarnLastLabel.SetBinding(Label.TextColorProperty, new Binding
				{
					Path = "SecondaryColor"
				});

			var weWarnWhenLabel = new Label { };
			weWarnGrid.Children.Add(weWarnWhenLabel);
			weWarnWhenLabel.SetValue(Grid.ColumnProperty, 4);
			weWarnWhenLabel.SetBinding(Label.TextProperty, new Binding
				{
					Path = "LastDutyLabel"
				});
			weWarnWhenLabel.SetBinding(Label.FontSizeProperty, new Binding
				{
					Path = "RowFontSize"
				});
			weWarnWhenLabel.VerticalOptions = LayoutOptions.Center;
			weWarnWhenLabel.SetBinding(Label.FontAttributesProperty, new Binding
				{
					Path = "RowFont"
				});
			weWarnWhenLabel.LineBreakMode = LineBreakMode.NoWrap;
			weWarnWhenLabel.SetBinding(Label.TextColorProperty, new Binding
				{
					Path = "SecondaryColor"
				});

			// The grid is the row's root view, and its child labels inherit the item as their
			// BindingContext.
			return weWarnGrid;

		});
	}
}
