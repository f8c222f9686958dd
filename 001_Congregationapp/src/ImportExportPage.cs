/*
 * Builds the import/export page in code as a scrolling, width-capped stack of cards. Each card has
 * a bold title, a muted description and action buttons whose Clicked events go to the handlers
 * passed in. The helpers share LookupResource, which takes theme colors from page resources before
 * application resources. Font sizes are bound as dynamic resources, so they follow later changes
 * to those keys.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Congregation.App;

public partial class ImportExportPage : ContentPage
{
	/// <summary>
	/// The order of the Children.Add calls is the on-screen order, and the whole stack sits inside
	/// a ScrollView so every card can be reached on short screens.
	/// </summary>
	private void InitializeComponent()
	{
		Title = "Import / Export";

		VerticalStackLayout root = new VerticalStackLayout
		{
			Padding = new Thickness(18.0),
			Spacing = 14.0,
			MaximumWidthRequest = 900.0,
			HorizontalOptions = LayoutOptions.Fill
		};

		Label header = new Label
		{
			Text = "Import / Export",
			FontAttributes = FontAttributes.Bold
		};
		header.SetDynamicResource(Label.FontSizeProperty, "Fs22");
		header.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#2E6E8E"), Color.FromArgb("#7FC3DF"));
		root.Children.Add(header);

		Label intro = new Label
		{
			Text = "Hozd át az adataidat a New World Scheduler-ből (CSV/KML), vagy mentsd ki innen. A sorokat a NEVÜK / SZÁMUK alapján párosítja (meglévőt frissít, újat létrehoz)."
		};
		intro.SetDynamicResource(Label.FontSizeProperty, "Fs12_5");
		SetMutedTextColor(intro);
		root.Children.Add(intro);

		root.Children.Add(CreateCard(
			"👥 Személyek (hírnökök)",
			"Hírnökök listája: név, nem, telefon, e-mail, cím, kinevezés, csoport. Az NWS „Hírnökök / Publishers” exportja.",
			CreateImportExportRow(OnImportPeople, OnExportPeople)));

		root.Children.Add(CreateCard(
			"📇 Elérhetőségek (általános CSV)",
			"Egyszerű névjegyzék: NÉV, CÍM, TELEFONSZÁM, Email oszlopokkal. A sorokat NÉV alapján a meglévő személyekhez párosítja (cím, telefon, e-mail frissül), az ismeretleneket felsorolja, nem hozza létre. A telefonszám a mobil mezőbe kerül.",
			CreateImportExportRow(OnImportContacts, OnExportContacts)));

		root.Children.Add(CreateCard(
			"🏢 Gyülekezetek",
			"Külső gyülekezetek (ahonnan az előadók érkeznek). Az NWS „Gyülekezetek / Congregations” exportja.",
			CreateImportExportRow(OnImportCongregations, OnExportCongregations)));

		root.Children.Add(CreateCard(
			"🎤 Előadók",
			"Nyilvános előadók: név, gyülekezet, elérhetőség, előadásszámok. A hiányzó gyülekezeteket automatikusan létrehozza. Az NWS „Előadók / Speakers” exportja.",
			CreateImportExportRow(OnImportSpeakers, OnExportSpeakers)));

		Button territoryButton = new Button
		{
			Text = "🗺 Területek import / export megnyitása"
		};
		territoryButton.Clicked += OnOpenTerritory;
		territoryButton.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
		territoryButton.HorizontalOptions = LayoutOptions.Start;
		territoryButton.SetDynamicResource(Button.FontSizeProperty, "Fs13");
		territoryButton.BackgroundColor = Color.FromArgb("#6C5CE7");
		territoryButton.TextColor = Colors.White;
		root.Children.Add(CreateCard(
			"🗺 Területek",
			"Területhatárok (KML), területek, címek és kiutalások (CSV) — saját import/export oldalon.",
			territoryButton));

		root.Children.Add(CreateCard(
			"📅 Nyilvános előadások beosztása",
			"Hétvégi beosztás: dátum, előadó, vázlatszám, ének, elnöklő, olvasó, vendéglátó. Előadó/vázlat/személy névre és számra párosítva, dátumra upsertelve.",
			CreateSingleImportButton(OnImportPublicTalks)));

		root.Children.Add(CreateCard(
			"📖 Életünk és szolgálatunk beosztása",
			"Hétközi programterv: hetenként az egyes részek (Elnöklő, imák, Gyöngyszemek, Fejlődjünk, Keresztényi életünk + segítők) személyre bontva, névre párosítva.",
			CreateSingleImportButton(OnImportLam)));

		Label tip = new Label
		{
			Text = "Tipp: a „Nyilvános előadók” NWS-export egy fájlban tartalmazza a külső gyülekezeteket is — az Előadók importálásakor a hiányzó gyülekezetek automatikusan létrejönnek."
		};
		tip.SetDynamicResource(Label.FontSizeProperty, "Fs12");
		SetMutedTextColor(tip);
		tip.Margin = new Thickness(2.0, 0.0, 0.0, 4.0);
		root.Children.Add(tip);

		Button inspectButton = new Button
		{
			Text = "📂 NWS minta oszlopainak megnézése"
		};
		inspectButton.Clicked += OnInspectSample;
		inspectButton.HorizontalOptions = LayoutOptions.Start;
		inspectButton.SetDynamicResource(Button.FontSizeProperty, "Fs12");
		inspectButton.BackgroundColor = Color.FromArgb("#999999");
		inspectButton.TextColor = Colors.White;
		root.Children.Add(inspectButton);

		ScrollView scrollView = new ScrollView
		{
			Content = root
		};
		Content = scrollView;
	}

	/// <summary>
	/// The actions view is added last, below both labels, and can be any view, such as a two-button
	/// row or a single button.
	/// </summary>
	private Border CreateCard(string title, string description, View actions)
	{
		Border border = new Border
		{
			Stroke = new SolidColorBrush(Color.FromArgb("#DDDDDD")),
			StrokeThickness = 1.0,
			Padding = new Thickness(14.0),
			StrokeShape = new RoundRectangle
			{
				CornerRadius = new CornerRadius(10.0, 10.0, 10.0, 10.0)
			}
		};

		VerticalStackLayout stack = new VerticalStackLayout
		{
			Spacing = 6.0
		};

		Label titleLabel = new Label
		{
			Text = title,
			FontAttributes = FontAttributes.Bold
		};
		titleLabel.SetDynamicResource(Label.FontSizeProperty, "Fs16");
		stack.Children.Add(titleLabel);

		Label descriptionLabel = new Label
		{
			Text = description
		};
		descriptionLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
		SetMutedTextColor(descriptionLabel);
		stack.Children.Add(descriptionLabel);

		stack.Children.Add(actions);
		border.Content = stack;
		return border;
	}

	private FlexLayout CreateImportExportRow(EventHandler onImport, EventHandler onExport)
	{
		// With Direction set to Column, the import button sits above the export button.
		FlexLayout row = new FlexLayout
		{
			Wrap = FlexWrap.Wrap,
			Direction = FlexDirection.Column,
			Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
		};

		Button importButton = new Button
		{
			Text = "⤓ Importálás (CSV)"
		};
		importButton.Clicked += onImport;
		importButton.Margin = new Thickness(0.0, 4.0, 8.0, 0.0);
		importButton.SetDynamicResource(Button.FontSizeProperty, "Fs13");
		// The background is read from the "Info" resource once, at build time, so unlike the font
		// size it does not update if that resource is later replaced.
		importButton.SetValue(VisualElement.BackgroundColorProperty, LookupResource("Info"));
		importButton.TextColor = Colors.White;
		row.Children.Add(importButton);

		Button exportButton = new Button
		{
			Text = "⤒ Exportálás (CSV)"
		};
		exportButton.Clicked += onExport;
		exportButton.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
		exportButton.SetDynamicResource(Button.FontSizeProperty, "Fs13");
		exportButton.SetValue(VisualElement.BackgroundColorProperty, LookupResource("Success"));
		exportButton.TextColor = Colors.White;
		row.Children.Add(exportButton);

		return row;
	}

	private Button CreateSingleImportButton(EventHandler onImport)
	{
		Button button = new Button
		{
			Text = "⤓ Importálás (CSV)"
		};
		button.Clicked += onImport;
		button.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
		button.HorizontalOptions = LayoutOptions.Start;
		button.SetDynamicResource(Button.FontSizeProperty, "Fs13");
		button.SetValue(VisualElement.BackgroundColorProperty, LookupResource("Info"));
		button.TextColor = Colors.White;
		return button;
	}

	private void SetMutedTextColor(Label label)
	{
		label.SetAppTheme(Label.TextColorProperty, LookupResource("TextMutedLight"), LookupResource("TextMutedDark"));
	}

	/// <summary>
	/// Page-level resources win over application-level ones for the same key. When neither holds
	/// the key, null is returned and used as the property value.
	/// </summary>
	private object LookupResource(string key)
	{
		if (Resources != null && Resources.TryGetValue(key, out object value))
		{
			return value;
		}
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
		{
			return value;
		}
		return null;
	}
}
