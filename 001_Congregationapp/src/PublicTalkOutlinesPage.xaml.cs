/*
 * Lists stored public talk outlines and lets the user add, edit, delete and bulk-import them
 * through the repository obtained from the provider. LoadAsync reloads the cached _outlines list,
 * which RefreshList turns into list rows and which the save and import checks use for number
 * clashes and Id reuse. The empty-state label, edit form and import panel are switched so that
 * only one of them shows, and _editingId tells the form whether it edits an existing outline or
 * creates a new one. Both import paths, a picked file parsed off the UI thread and pasted text,
 * feed UpsertOutlinesAsync, which matches outlines by number, and each then reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.PublicTalks;
using Congregation.Core.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Congregation.App;

public partial class PublicTalkOutlinesPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Copy of every outline from the last successful LoadAsync. The duplicate-number checks and
    /// the upsert match only against this copy, so they see nothing saved elsewhere until the next
    /// reload.
    /// </summary>
    private List<PublicTalkOutline> _outlines = new();
    /// <summary>
    /// Null while the form creates a new outline. Otherwise it holds the Id that OnSaveClicked
    /// reuses and leaves out of the duplicate check.
    /// </summary>
    private Guid? _editingId;

    public PublicTalkOutlinesPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
    }

    /// <summary>
    /// Reloads every time the page appears, so the list reflects the current repository contents.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    /// <summary>
    /// Errors go to the status label instead of propagating to the async void handlers that call
    /// this. If the fetch throws, _outlines keeps its previous contents.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var outlines = await repo.GetAllPublicTalkOutlinesAsync();
            _outlines = outlines.ToList();
            RefreshList();
            StatusLabel.Text = $"{_outlines.Count} előadás";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba: " + ex.Message;
        }
    }

    private void RefreshList()
    {
        // Inactive outlines get a suffix on their title, so number 12 with title "X" shows as "X
        // (inaktív)".
        OutlinesList.ItemsSource = _outlines
            .Select(o => new OutlineListItem(o.Id, o.Number, o.Number.ToString(CultureInfo.InvariantCulture), o.IsActive ? o.Title : o.Title + "  (inaktív)"))
            .ToList();
    }

    private void ShowEmpty()
    {
        EmptyStateLabel.IsVisible = true;
        EditPanel.IsVisible = false;
        ImportPanel.IsVisible = false;
    }

    /// <summary>
    /// A null outline means a new entry: blank fields with the active switch on. Any error left
    /// from an earlier attempt is hidden.
    /// </summary>
    private void ShowEdit(PublicTalkOutline? outline)
    {
        EmptyStateLabel.IsVisible = false;
        ImportPanel.IsVisible = false;
        EditPanel.IsVisible = true;
        ErrorLabel.IsVisible = false;

        _editingId = outline?.Id;

        FormTitleLabel.Text = outline is null ? "Új előadás" : "Előadás szerkesztése";
        NumberEntry.Text = outline?.Number.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        TitleEditor.Text = outline?.Title ?? string.Empty;
        ActiveSwitch.IsToggled = outline?.IsActive ?? true;
    }

    private void OnAddClicked(object? sender, EventArgs e)
    {
        OutlinesList.SelectedItem = null;
        DeleteSelectedButton.IsVisible = false;
        // ShowEdit blanks the number, and the line below replaces it with one past the highest.
        // Stored numbers 1, 5 and 7 suggest 8, gaps are not filled, and an empty list suggests 1.
        ShowEdit(null);
        // Suggest the next unused number so the common case is just typing a title.
        NumberEntry.Text = (_outlines.Count == 0 ? 1 : _outlines.Max(o => o.Number) + 1).ToString(CultureInfo.InvariantCulture);
    }

    private void OnOutlineSelected(object? sender, SelectionChangedEventArgs e)
    {
        // An empty selection, or an item that is not a row, hides the delete button.
        var item = e.CurrentSelection.FirstOrDefault() as OutlineListItem;
        if (item is null)
        {
            DeleteSelectedButton.IsVisible = false;
            return;
        }

        DeleteSelectedButton.IsVisible = true;
        // Finds the full entity in the cache by Id. If it is missing there, the form is left
        // unchanged.
        var outline = _outlines.FirstOrDefault(o => o.Id == item.Id);
        if (outline is not null)
        {
            ShowEdit(outline);
        }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        // Delete acts on the list selection, not on whatever the form shows.
        if (OutlinesList.SelectedItem is not OutlineListItem item)
        {
            return;
        }

        var confirm = await DisplayAlertAsync("Törlés", $"Törlöd a(z) {item.Number}. előadást?", "Törlés", "Mégse");
        if (!confirm)
        {
            return;
        }

        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.DeletePublicTalkOutlineAsync(item.Id);
            // Closes the form only if it shows the deleted outline, so it cannot keep editing that
            // outline.
            if (_editingId == item.Id)
            {
                ShowEmpty();
            }

            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba a törléskor: " + ex.Message;
        }
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        ErrorLabel.IsVisible = false;

        // Trimmed input is parsed as an invariant-culture integer: " 12 " gives 12, while "0",
        // "-3", "1.5" or blank are rejected.
        if (!int.TryParse(NumberEntry.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number <= 0)
        {
            ShowError("A szám érvényes pozitív szám legyen.");
            return;
        }

        var title = TitleEditor.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(title))
        {
            ShowError("A cím nem lehet üres.");
            return;
        }

        var repo = await _repositoryProvider.GetRepositoryAsync();
        Guid id;
        // Editing may keep the outline's own number, but not take another outline's.
        if (_editingId is { } existingId)
        {
            // Check for a different outline already using this number.
            var taken = _outlines.FirstOrDefault(o => o.Number == number && o.Id != existingId);
            if (taken is not null)
            {
                ShowError($"Ilyen sorszámmal már létezik előadás: {taken.Title}");
                return;
            }

            id = existingId;
        }
        else
        {
            // For a new outline, any cached outline with the same number blocks the save.
            var taken = _outlines.FirstOrDefault(o => o.Number == number);
            if (taken is not null)
            {
                ShowError($"Ilyen sorszámmal már létezik előadás: {taken.Title}");
                return;
            }

            id = Guid.NewGuid();
        }

        // The whole entity is rebuilt from the form and stamped with the current UTC time.
        var outline = new PublicTalkOutline
        {
            Id = id,
            Number = number,
            Title = title,
            IsActive = ActiveSwitch.IsToggled,
            UpdatedAt = DateTimeOffset.UtcNow,
            UpdatedBy = Guid.Empty
        };

        try
        {
            await repo.SavePublicTalkOutlineAsync(outline);
            // The form closes only after a successful save. On failure it stays open with the
            // error, so the input is kept.
            ShowEmpty();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowError("Hiba a mentéskor: " + ex.Message);
        }
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        ShowEmpty();
        OutlinesList.SelectedItem = null;
    }

    private async void OnImportJwpubClicked(object? sender, EventArgs e)
    {
        FileResult? file;
        try
        {
            // The filter is per platform: the file extension on Windows, a generic data type on
            // Apple platforms, and several MIME types including a wildcard on Android.
            var fileType = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                [DevicePlatform.WinUI] = new[] { ".jwpub" },
                [DevicePlatform.MacCatalyst] = new[] { "public.data" },
                [DevicePlatform.macOS] = new[] { "public.data" },
                [DevicePlatform.iOS] = new[] { "public.data" },
                [DevicePlatform.Android] = new[] { "application/octet-stream", "application/zip", "*/*" }
            });

            file = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Válaszd ki az S-34 (Nyilvános előadások) JWPUB fájlt",
                FileTypes = fileType
            });
        }
        catch (Exception ex)
        {
            // A picker failure is reported and nothing is parsed.
            await DisplayAlertAsync("JWPUB importálás", "A fájl kiválasztása nem sikerült: " + ex.Message, "OK");
            return;
        }

        if (file is null)
        {
            return; // user cancelled
        }

        StatusLabel.Text = "JWPUB beolvasása…";
        try
        {
            // Parsing is blocking, keep the UI responsive.
            var parsed = await Task.Run(() => JwpubOutlineReader.ReadFromFile(file.FullPath));

            // Reloading here also replaces the "reading" status text.
            if (parsed.Outlines.Count == 0)
            {
                await DisplayAlertAsync("JWPUB importálás", "A fájlból nem sikerült előadást kiolvasni.", "OK");
                await LoadAsync();
                return;
            }

            // Execution is back on the UI context after the awaited parse, so the upsert and
            // reload can touch page controls.
            var (added, updated) = await UpsertOutlinesAsync(parsed.Outlines);

            await LoadAsync();
            // The skipped part appears only when some lines were invalid.
            var skipped = parsed.InvalidLines.Count > 0 ? $", {parsed.InvalidLines.Count} kihagyva" : string.Empty;
            await DisplayAlertAsync("JWPUB importálás", $"Kész: {added} új, {updated} frissítve{skipped}.", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("JWPUB importálás", "Hiba a beolvasáskor: " + ex.Message, "OK");
            // The upsert saves one outline at a time, so some may be stored before an error.
            // Reloading shows them and resets the status.
            await LoadAsync();
        }
    }

    private void OnShowImportClicked(object? sender, EventArgs e)
    {
        // Opens the import panel alone and clears earlier text and results.
        OutlinesList.SelectedItem = null;
        EmptyStateLabel.IsVisible = false;
        EditPanel.IsVisible = false;
        ImportPanel.IsVisible = true;
        ImportResultLabel.IsVisible = false;
        ImportEditor.Text = string.Empty;
    }

    private async void OnRunImportClicked(object? sender, EventArgs e)
    {
        // Nothing is saved unless at least one line parses. The message tells an all-invalid paste
        // from an empty one.
        var parsed = OutlineImportParser.Parse(ImportEditor.Text);
        if (parsed.Outlines.Count == 0)
        {
            ImportResultLabel.Text = parsed.InvalidLines.Count > 0
                ? $"Nem sikerült értelmezni egyetlen sort sem ({parsed.InvalidLines.Count} hibás)."
                : "Nincs beilleszthető sor.";
            ImportResultLabel.IsVisible = true;
            return;
        }

        // The import button is disabled for the run so a second click cannot start an overlapping
        // import. The finally block enables it again.
        ImportButton.IsEnabled = false;
        try
        {
            var (added, updated) = await UpsertOutlinesAsync(parsed.Outlines);

            await LoadAsync();
            var skipped = parsed.InvalidLines.Count > 0 ? $", {parsed.InvalidLines.Count} hibás sor kihagyva" : string.Empty;
            ImportResultLabel.Text = $"Kész: {added} új, {updated} frissítve{skipped}.";
            ImportResultLabel.IsVisible = true;
        }
        catch (Exception ex)
        {
            ImportResultLabel.Text = "Hiba az importáláskor: " + ex.Message;
            ImportResultLabel.IsVisible = true;
        }
        finally
        {
            ImportButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Matches parsed outlines to cached ones by number. A match keeps its Id but takes the parsed
    /// title and is forced active, and anything else gets a new Guid. One timestamp covers the
    /// batch, and the method returns how many were added and updated.
    /// </summary>
    private async Task<(int Added, int Updated)> UpsertOutlinesAsync(IReadOnlyList<ParsedOutline> parsedOutlines)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();

        // number -> existing outline (frissítéshez ugyanazt az Id-t tartjuk meg)
        var existingByNumber = _outlines.ToDictionary(o => o.Number);

        var now = DateTimeOffset.UtcNow;
        var added = 0;
        var updated = 0;

        foreach (var parsed in parsedOutlines)
        {
            var exists = existingByNumber.TryGetValue(parsed.Number, out var existing);
            var outline = new PublicTalkOutline
            {
                Id = exists ? existing!.Id : Guid.NewGuid(),
                Number = parsed.Number,
                Title = parsed.Title,
                IsActive = true,
                UpdatedAt = now,
                UpdatedBy = Guid.Empty
            };

            // Saves run one by one, so an exception leaves the earlier ones stored and the counts
            // are not returned.
            await repo.SavePublicTalkOutlineAsync(outline);
            if (exists) updated++; else added++;
            existingByNumber[parsed.Number] = outline;
        }

        return (added, updated);
    }

    /// <summary>
    /// The message stays until the next save attempt or ShowEdit hides it.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }
}
