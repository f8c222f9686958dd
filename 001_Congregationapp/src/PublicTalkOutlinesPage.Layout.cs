/*
 * Builds the outlines page's controls in code as a two-column layout. The left column holds the
 * list, the add and delete buttons and the status line. The right column stacks an empty-state
 * label, the edit form and the bulk-import panel in one grid cell, and their visibility decides
 * which one shows. The named controls are kept as fields so the page's handlers can reach them,
 * which means InitializeComponent must run before any handler touches them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Congregation.App;

/// <summary>
/// Manages the congregation's public talk outlines: list every talk, and add, edit or remove ones
/// by number and title.
/// </summary>
public partial class PublicTalkOutlinesPage : ContentPage
{
    /// <summary>
    /// These fields are assigned only in InitializeComponent and stay null until it runs.
    /// </summary>
    private Button DeleteSelectedButton;
    private CollectionView OutlinesList;
    private Label StatusLabel;
    private Label EmptyStateLabel;
    private VerticalStackLayout EditPanel;
    private Label FormTitleLabel;
    private Entry NumberEntry;
    private Editor TitleEditor;
    private Switch ActiveSwitch;
    private Label ErrorLabel;
    private Button SaveButton;
    private Grid ImportPanel;
    private Editor ImportEditor;
    private Label ImportResultLabel;
    private Button ImportButton;

    private void InitializeComponent()
    {
        Title = "Előadások";

        var importJwpubItem = new ToolbarItem { Text = "JWPUB importálás" };
        importJwpubItem.Clicked += OnImportJwpubClicked;
        ToolbarItems.Add(importJwpubItem);

        var bulkImportItem = new ToolbarItem { Text = "Tömeges importálás" };
        bulkImportItem.Clicked += OnShowImportClicked;
        ToolbarItems.Add(bulkImportItem);

        var root = new Grid
        {
            Padding = new Thickness(0),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(GridLength.Star),
            },
        };

        // Left side: header, list and status line.
        var listSide = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(new GridLength(52)),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
        };
        Grid.SetColumn(listSide, 0);
        listSide.SetAppTheme<Color>(VisualElement.BackgroundColorProperty, Color.FromArgb("#F4F4F6"), Color.FromArgb("#1E1E2E"));

        var header = new Grid
        {
            Padding = new Thickness(14, 0, 8, 0),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        Grid.SetRow(header, 0);
        header.SetAppTheme<Color>(VisualElement.BackgroundColorProperty, Color.FromArgb("#EAEAEF"), Color.FromArgb("#17172B"));

        var headerLabel = new Label
        {
            Text = "Előadások",
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(headerLabel, 0);
        headerLabel.SetDynamicResource(Label.FontSizeProperty, "Fs14");
        SetThemedResource(headerLabel, Label.TextColorProperty, "TextPrimaryLight", "TextPrimaryDark");
        header.Children.Add(headerLabel);

        DeleteSelectedButton = new Button
        {
            Text = "−",
            IsVisible = false,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 6, 0),
            TextColor = Colors.White,
        };
        Grid.SetColumn(DeleteSelectedButton, 1);
        DeleteSelectedButton.Clicked += OnDeleteClicked;
        DeleteSelectedButton.SetDynamicResource(VisualElement.WidthRequestProperty, "IconBtn");
        DeleteSelectedButton.SetDynamicResource(VisualElement.HeightRequestProperty, "IconBtn");
        DeleteSelectedButton.SetDynamicResource(Button.CornerRadiusProperty, "IconRad");
        DeleteSelectedButton.SetDynamicResource(Button.FontSizeProperty, "Fs20");
        DeleteSelectedButton.SetValue(VisualElement.BackgroundColorProperty, Resource("Danger"));
        header.Children.Add(DeleteSelectedButton);

        var addButton = new Button
        {
            Text = "+",
            Padding = new Thickness(0),
            TextColor = Colors.White,
        };
        Grid.SetColumn(addButton, 2);
        addButton.Clicked += OnAddClicked;
        addButton.SetDynamicResource(VisualElement.WidthRequestProperty, "IconBtn");
        addButton.SetDynamicResource(VisualElement.HeightRequestProperty, "IconBtn");
        addButton.SetDynamicResource(Button.CornerRadiusProperty, "IconRad");
        addButton.SetDynamicResource(Button.FontSizeProperty, "Fs20");
        addButton.SetValue(VisualElement.BackgroundColorProperty, Resource("Primary"));
        header.Children.Add(addButton);

        listSide.Children.Add(header);

        var emptyListLabel = new Label
        {
            Text = "Nincs még előadás felvéve. Adj hozzá a + gombbal, vagy használd a Tömeges importálást.",
            Padding = new Thickness(14),
            FontAttributes = FontAttributes.Italic,
        };
        emptyListLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        SetThemedResource(emptyListLabel, Label.TextColorProperty, "TextMutedLight", "TextMutedDark");

        OutlinesList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemTemplate = new DataTemplate(new OutlineRowTemplate().LoadDataTemplate),
            EmptyView = emptyListLabel,
        };
        Grid.SetRow(OutlinesList, 1);
        OutlinesList.SelectionChanged += OnOutlineSelected;
        listSide.Children.Add(OutlinesList);

        StatusLabel = new Label { Padding = new Thickness(14, 6) };
        Grid.SetRow(StatusLabel, 2);
        StatusLabel.SetDynamicResource(Label.FontSizeProperty, "Fs11");
        SetThemedResource(StatusLabel, Label.TextColorProperty, "TextMutedLight", "TextMutedDark");
        listSide.Children.Add(StatusLabel);

        root.Children.Add(listSide);

        var divider = new BoxView();
        Grid.SetColumn(divider, 1);
        divider.SetAppTheme<Color>(VisualElement.BackgroundColorProperty, Color.FromArgb("#DDDDDD"), Color.FromArgb("#333333"));
        root.Children.Add(divider);

        // Right side: empty state, editor form and bulk importer share the same cell.
        var detailSide = new Grid { Padding = new Thickness(0) };
        Grid.SetColumn(detailSide, 2);

        EmptyStateLabel = new Label
        {
            Text = "Válassz egy előadást a listából, vagy adj hozzá újat a + gombbal.",
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(40, 0),
        };
        EmptyStateLabel.SetDynamicResource(Label.FontSizeProperty, "Fs15");
        SetThemedResource(EmptyStateLabel, Label.TextColorProperty, "TextMutedLight", "TextMutedDark");
        detailSide.Children.Add(EmptyStateLabel);

        EditPanel = new VerticalStackLayout
        {
            Padding = new Thickness(24, 20),
            Spacing = 8,
            IsVisible = false,
        };

        FormTitleLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 12),
        };
        FormTitleLabel.SetDynamicResource(Label.FontSizeProperty, "Fs18");
        SetThemedResource(FormTitleLabel, Label.TextColorProperty, "TextPrimaryLight", "TextPrimaryDark");
        EditPanel.Children.Add(FormTitleLabel);

        var numberLabel = new Label { Text = "Szám" };
        numberLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        SetThemedResource(numberLabel, Label.TextColorProperty, "TextSecondaryLight", "TextSecondaryDark");
        EditPanel.Children.Add(numberLabel);

        NumberEntry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            Placeholder = "pl. 164",
            WidthRequest = 140,
            HorizontalOptions = LayoutOptions.Start,
        };
        EditPanel.Children.Add(NumberEntry);

        var titleLabel = new Label
        {
            Text = "Téma",
            Margin = new Thickness(0, 8, 0, 0),
        };
        titleLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        SetThemedResource(titleLabel, Label.TextColorProperty, "TextSecondaryLight", "TextSecondaryDark");
        EditPanel.Children.Add(titleLabel);

        TitleEditor = new Editor
        {
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 60,
            Placeholder = "Az előadás címe",
        };
        EditPanel.Children.Add(TitleEditor);

        var activeRow = new HorizontalStackLayout
        {
            Spacing = 10,
            Margin = new Thickness(0, 8, 0, 0),
        };
        ActiveSwitch = new Switch
        {
            IsToggled = true,
            VerticalOptions = LayoutOptions.Center,
        };
        activeRow.Children.Add(ActiveSwitch);
        var activeLabel = new Label
        {
            Text = "Aktív (kiválasztható új beosztásnál)",
            VerticalOptions = LayoutOptions.Center,
        };
        activeLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        activeRow.Children.Add(activeLabel);
        EditPanel.Children.Add(activeRow);

        ErrorLabel = new Label
        {
            IsVisible = false,
            Margin = new Thickness(0, 8, 0, 0),
        };
        ErrorLabel.SetValue(Label.TextColorProperty, Resource("Danger"));
        ErrorLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        EditPanel.Children.Add(ErrorLabel);

        var editButtons = new HorizontalStackLayout
        {
            Spacing = 12,
            Margin = new Thickness(0, 16, 0, 0),
        };
        SaveButton = new Button { Text = "Mentés" };
        SaveButton.Clicked += OnSaveClicked;
        editButtons.Children.Add(SaveButton);
        var cancelEditButton = new Button { Text = "Mégse" };
        cancelEditButton.Clicked += OnCancelClicked;
        editButtons.Children.Add(cancelEditButton);
        EditPanel.Children.Add(editButtons);

        detailSide.Children.Add(EditPanel);

        ImportPanel = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            Padding = new Thickness(24, 20),
            RowSpacing = 10,
            IsVisible = false,
        };

        var importHeader = new VerticalStackLayout { Spacing = 4 };
        Grid.SetRow(importHeader, 0);
        var importTitle = new Label
        {
            Text = "Tömeges importálás",
            FontAttributes = FontAttributes.Bold,
        };
        importTitle.SetDynamicResource(Label.FontSizeProperty, "Fs18");
        SetThemedResource(importTitle, Label.TextColorProperty, "TextPrimaryLight", "TextPrimaryDark");
        importHeader.Children.Add(importTitle);
        var importHint = new Label
        {
            Text = "Illeszd be a listát, soronként egy előadás: szám, majd a cím (pl. „164 - A cím”, „164\tA cím” vagy „164. A cím”). A meglévőket szám szerint frissíti, az újakat hozzáadja.",
        };
        importHint.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        SetThemedResource(importHint, Label.TextColorProperty, "TextMutedLight", "TextMutedDark");
        importHeader.Children.Add(importHint);
        ImportPanel.Children.Add(importHeader);

        ImportEditor = new Editor
        {
            Placeholder = "164 - Még mindig ellenőrzése alatt tartja Isten a földi ügyeket?\n5 - Igazi segítség a családoknak\n...",
        };
        Grid.SetRow(ImportEditor, 1);
        ImportEditor.SetDynamicResource(Editor.FontSizeProperty, "Fs13");
        ImportPanel.Children.Add(ImportEditor);

        ImportResultLabel = new Label { IsVisible = false };
        Grid.SetRow(ImportResultLabel, 2);
        ImportResultLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        SetThemedResource(ImportResultLabel, Label.TextColorProperty, "TextPrimaryLight", "TextPrimaryDark");
        ImportPanel.Children.Add(ImportResultLabel);

        var importButtons = new HorizontalStackLayout
        {
            Spacing = 12,
            Margin = new Thickness(0, 4, 0, 0),
        };
        Grid.SetRow(importButtons, 3);
        ImportButton = new Button { Text = "Importálás" };
        ImportButton.Clicked += OnRunImportClicked;
        importButtons.Children.Add(ImportButton);
        var cancelImportButton = new Button { Text = "Mégse" };
        cancelImportButton.Clicked += OnCancelClicked;
        importButtons.Children.Add(cancelImportButton);
        ImportPanel.Children.Add(importButtons);

        detailSide.Children.Add(ImportPanel);

        root.Children.Add(detailSide);

        Content = root;
    }

    /// <summary>
    /// Both resource values are looked up once, here, and the control switches between them when
    /// the app theme changes.
    /// </summary>
    private static void SetThemedResource(BindableObject target, BindableProperty property, string lightKey, string darkKey)
        => target.SetAppTheme<object?>(property, Resource(lightKey), Resource(darkKey));

    /// <summary>
    /// Gives null when the app or the key is missing, so a control then falls back to its default
    /// value.
    /// </summary>
    private static object? Resource(string key)
        => Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value) ? value : null;
}
