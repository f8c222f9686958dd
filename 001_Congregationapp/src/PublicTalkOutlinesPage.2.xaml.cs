using System;
using System.Collections.Generic;
using System.IO;
using Congregation.Core.Models;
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
    private List<PublicTalkOutline> _outlines = new();
    private int _editingNumber = -1;
    private bool _isNew;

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

    public PublicTalkOutlinesPage()
    {
        InitializeComponent();
    }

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
            ItemTemplate = new DataTemplate(LoadOutlineItemTemplate),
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

    private static void SetThemedResource(BindableObject target, BindableProperty property, string lightKey, string darkKey)
        => target.SetAppTheme<object?>(property, Resource(lightKey), Resource(darkKey));

    /// <summary>
    /// Gives null when the app or the key is missing, so a control then falls back to its default
    /// value.
    /// </summary>
    private static object? Resource(string key)
        => Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value) ? value : null;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Reloads on every appearance so changes made on other pages show up here.
        await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        _outlines = await CongregationApp.Sync.GetPublicTalkOutlinesAsync();
        RefreshList();
    }

    private void RefreshList()
    {
        // A fresh copy is handed to the list each time, because the CollectionView would not
        // notice changes made directly to _outlines.
        OutlinesList.ItemsSource = new List<PublicTalkOutline>(_outlines);
        // Clearing the selection raises SelectionChanged; OnOutlineSelected returns early on null,
        // so the open form stays as it is.
        OutlinesList.SelectedItem = null;
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        // Zero and negative numbers are rejected, so the -1 in _editingNumber can never match a
        // real talk.
        if (!int.TryParse((NumberEntry.Text ?? "").Trim(), out int number) || number <= 0)
        {
            Error("A szám pozitív egész szám legyen.");
            return;
        }
        string title = (TitleEditor.Text ?? "").Trim();
        if (title.Length == 0)
        {
            Error("Add meg az előadás címét.");
            return;
        }
        bool active = ActiveSwitch.IsToggled;

        if (_isNew)
        {
            // A brand-new talk can't share a number with an existing one.
            if (_outlines.Exists(o => o.Number == number))
            {
                Error("Ez a szám már létezik — válassz másik számot, vagy szerkeszd a meglévőt.");
                return;
            }
            _outlines.Add(new PublicTalkOutline { Number = number, Title = title, Active = active });
        }
        else
        {
            // Editing an existing talk — its number is fixed; only the title and active flag change.
            var outline = _outlines.Find(o => o.Number == _editingNumber);
            // The talk can vanish between selecting and saving, for example after a file import
            // reloads the list.
            if (outline == null)
            {
                Error("Ez az előadás már nem létezik.");
                return;
            }
            outline.Title = title;
            outline.Active = active;
        }

        // A failed save leaves the change in _outlines and keeps the form open, so the user can
        // retry without retyping.
        try
        {
            await CongregationApp.Sync.UpdatePublicTalkOutlinesAsync(_outlines);
            CongregationApp.NotifyDataChanged();
            CloseEditor();
            RefreshList();
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = $"Mentési hiba: {ex.Message}";
            ErrorLabel.IsVisible = true;
        }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (OutlinesList.SelectedItem is not PublicTalkOutline outline) return;
        if (!await DisplayAlert("Törlés", $"Biztosan törlöd: {outline.Number} - {outline.Title}?", "Törlés", "Mégsem")) return;
        // The row is removed locally before saving; on failure it is added back at the end of the
        // list, so its position may change until the next load.
        _outlines.Remove(outline);
        try
        {
            await CongregationApp.Sync.UpdatePublicTalkOutlinesAsync(_outlines);
            CongregationApp.NotifyDataChanged();
        }
        catch (Exception ex)
        {
            // Keep the row in the list so the failure is visible instead of silently dropping it.
            _outlines.Add(outline);
            ErrorLabel.Text = $"Törlési hiba (a rekord megmarad): {ex.Message}";
            ErrorLabel.IsVisible = true;
        }
        // Runs after both success and failure, so the editor closes either way; CloseEditor also
        // hides ErrorLabel, so a delete error set just above is hidden straight away.
        CloseEditor();
        RefreshList();
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        CloseEditor();
        // Clearing the selection lets the same row be picked again and reopen the editor.
        OutlinesList.SelectedItem = null;
    }

    private void OnAddClicked(object? sender, EventArgs e)
    {
        _editingNumber = -1;
        _isNew = true;
        // Suggest the next unused number so the common case is just typing a title.
        int next = 1;
        if (_outlines.Count > 0)
        {
            foreach (var o in _outlines) if (o.Number >= next) next = o.Number + 1;
        }
        NumberEntry.Text = next.ToString();
        TitleEditor.Text = "";
        ActiveSwitch.IsToggled = true;
        DeleteSelectedButton.IsVisible = false;
        FormTitleLabel.Text = "Új előadás";
        ErrorLabel.IsVisible = false;
        OpenEditor();
        TitleEditor.Focus();
    }

    private void OnOutlineSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (OutlinesList.SelectedItem is not PublicTalkOutline outline) return;
        _editingNumber = outline.Number;
        _isNew = false;
        NumberEntry.Text = outline.Number.ToString();
        TitleEditor.Text = outline.Title;
        ActiveSwitch.IsToggled = outline.Active;
        DeleteSelectedButton.IsVisible = true;
        FormTitleLabel.Text = "Előadás szerkesztése";
        ErrorLabel.IsVisible = false;
        OpenEditor();
    }

    private void OpenEditor()
    {
        StatusLabel.IsVisible = false;
        EmptyStateLabel.IsVisible = false;
        ImportPanel.IsVisible = false;
        EditPanel.IsVisible = true;
    }

    private void CloseEditor()
    {
        EditPanel.IsVisible = false;
        ImportPanel.IsVisible = false;
        ErrorLabel.IsVisible = false;
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        StatusLabel.Text = $"{_outlines.Count} előadás felvéve.";
        StatusLabel.IsVisible = true;
        EmptyStateLabel.IsVisible = _outlines.Count == 0;
    }

    /// <summary>Reads new talks from a pasted list and merges them in, updating any existing numbers.</summary>
    private async void OnRunImportClicked(object? sender, EventArgs e)
    {
        var result = PublicTalkOutlineParser.Parse(ImportEditor.Text);
        int added = 0, updated = 0;
        // Merges by number: unknown numbers are appended, known ones get only a new title and keep
        // their active flag. With an existing 164, pasting "164 - X" and "5 - Y" gives 1 added, 1
        // updated.
        foreach (var incoming in result.Outlines)
        {
            var existing = _outlines.Find(o => o.Number == incoming.Number);
            if (existing == null) { _outlines.Add(incoming); added++; }
            else { existing.Title = incoming.Title; updated++; }
        }

        // Reports the parser's count, which can differ from added + updated.
        ImportResultLabel.Text = result.Count == 0
            ? "Nem találtam beolvasható előadást."
            : $"{added} hozzáadva, {updated} frissítve ({result.Count} összesen).";
        ImportResultLabel.IsVisible = true;

        // Nothing is saved when no talk was read, so an empty paste never touches stored data.
        if (added + updated == 0) return;
        try
        {
            await CongregationApp.Sync.UpdatePublicTalkOutlinesAsync(_outlines);
            CongregationApp.NotifyDataChanged();
            RefreshList();
        }
        catch (Exception ex)
        {
            ImportResultLabel.Text = $"Mentési hiba: {ex.Message}";
        }
    }

    /// <summary>Toggles the importer, where a list of outlines can be pasted all at once.</summary>
    private void OnShowImportClicked(object? sender, EventArgs e)
    {
        // The toolbar button works as a toggle; closing the importer brings back the status line
        // and, when the list is empty, the empty-state text.
        bool show = !ImportPanel.IsVisible;
        ImportPanel.IsVisible = show;
        EditPanel.IsVisible = false;
        StatusLabel.IsVisible = !show;
        EmptyStateLabel.IsVisible = false;
        if (show)
        {
            ImportEditor.Text = "";
            ImportResultLabel.Text = "";
        }
        else
        {
            RefreshStatus();
        }
    }

    /// <summary>Replaces the public-talk outlines with ones imported from a JWPUB file or JSON.</summary>
    private async void OnImportJwpubClicked(object? sender, EventArgs e)
    {
        try
        {
            var result = await FilePicker.PickAsync(new PickOptions
            {
                PickerTitle = "Válassz JWPUB vagy JSON fájlt",
            });
            if (result == null) return;

            // Unlike the pasted import, a file import replaces the whole list rather than merging,
            // so numbers absent from the file disappear once the user confirms.
            IReadOnlyList<PublicTalkOutline> imported;
            if (result.FileName.EndsWith(".jwpub", StringComparison.OrdinalIgnoreCase))
            {
                await using var stream = await result.OpenReadAsync();
                imported = JwpubParser.ParsePublicTalkOutlines(stream);
            }
            else
            {
                string json = System.Text.Encoding.UTF8.GetString(await File.ReadAllBytesAsync(result.FullPath));
                imported = PublicTalkOutline.ParseList(json);
            }

            // An empty result stops before the confirmation dialog, so an unreadable file can
            // never wipe the existing outlines.
            if (imported.Count == 0)
            {
                ErrorLabel.Text = "Nem találtam beolvasható előadást ebben a fájlban.";
                ErrorLabel.IsVisible = true;
                return;
            }
            if (!await DisplayAlert("Importálás",
                $"Biztosan lecseréled a meglévő {_outlines.Count} előadást {imported.Count} darab importált előadásra?",
                "Importálás", "Mégsem")) return;

            await CongregationApp.Sync.UpdatePublicTalkOutlinesAsync(imported);
            CongregationApp.NotifyDataChanged();
            // Reloads from the sync layer instead of keeping the imported list, so later edits
            // work on what was actually stored.
            _outlines = await CongregationApp.Sync.GetPublicTalkOutlinesAsync();
            CloseEditor();
            RefreshList();
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = $"Importálási hiba: {ex.Message}";
            ErrorLabel.IsVisible = true;
        }
    }
}
