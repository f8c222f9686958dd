using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.App;

public partial class FaliujsagPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly EmailService _email;
    private NoticeCategory _category = NoticeCategory.Announcement;
    private List<NoticeBoardItem> _items = new();
    private NoticeBoardItem? _selected;
    /// <summary>Set while the editor is filled from the selected item, so its own change events save nothing.</summary>
    private bool _suppress;

    public FaliujsagPage(CongregationRepositoryProvider repositoryProvider, EmailService email)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _email = email;
        UpdateCategoryToggle();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadAsync(_selected?.Id); }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private void UpdateCategoryToggle()
    {
        CategoryToggle.Text = _category == NoticeCategory.Announcement ? "📢 Bejelentések" : "📄 Dokumentumok";
        ListHeaderLabel.Text = _category == NoticeCategory.Announcement ? "Bejelentés" : "Dokumentum";
    }

    private async Task LoadAsync(Guid? select)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        _items = (await repo.GetNoticeBoardItemsAsync()).Where(i => i.Category == _category).OrderBy(i => i.Ordinal).ToList();
        ItemsList.ItemsSource = _items;
        var keep = _items.FirstOrDefault(i => i.Id == select);
        ItemsList.SelectedItem = keep;
        if (keep is null) Select(null);
    }

    private async void OnToggleCategory(object? sender, EventArgs e)
    {
        _category = _category == NoticeCategory.Announcement ? NoticeCategory.Document : NoticeCategory.Announcement;
        UpdateCategoryToggle();
        try { await LoadAsync(null); }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async void OnNew(object? sender, EventArgs e)
    {
        var item = new NoticeBoardItem
        {
            Id = Guid.NewGuid(),
            Category = _category,
            Title = _category == NoticeCategory.Announcement ? "Új bejelentés" : "Új dokumentum",
            DisplayDate = DateOnly.FromDateTime(DateTime.Today),
            Ordinal = _items.Count == 0 ? 0 : _items.Max(i => i.Ordinal) + 1,
            UpdatedAt = DateTimeOffset.UtcNow,
            UpdatedBy = Guid.Empty,
        };
        await (await _repositoryProvider.GetRepositoryAsync()).SaveNoticeBoardItemAsync(item);
        await LoadAsync(item.Id);
    }

    private async void OnDelete(object? sender, EventArgs e)
    {
        if (_selected is null) return;
        if (!await DisplayAlert("Törlés", $"Törlöd ezt a bejegyzést: „{_selected.Title}”?", "Törlés", "Mégse")) return;
        await (await _repositoryProvider.GetRepositoryAsync()).DeleteNoticeBoardItemAsync(_selected.Id);
        await LoadAsync(null);
    }

    private async void OnItemSelected(object? sender, SelectionChangedEventArgs e)
    {
        Select(e.CurrentSelection.FirstOrDefault() as NoticeBoardItem);
        await LoadAttachmentsAsync();
    }

    /// <summary>A row's expiry button: that row's expiry date is picked.</summary>
    private void OnItemClicked(object? sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not NoticeBoardItem item) return;
        ItemsList.SelectedItem = item;
        OnPickExpiryDate(sender, e);
    }

    private void Select(NoticeBoardItem? item)
    {
        _selected = item;
        DeleteButton.IsVisible = item is not null;
        EditorPanel.IsVisible = item is not null;
        if (item is null) return;
        _suppress = true;
        TitleEntry.Text = item.Title;
        LinkEntry.Text = item.Link ?? "";
        DisplayDateCheck.IsChecked = item.DisplayDate is not null;
        ExpiryDateCheck.IsChecked = item.ExpiryDate is not null;
        _suppress = false;
        UpdateDateButtons();
    }

    private void UpdateDateButtons()
    {
        if (_selected is null) return;
        DisplayDateButton.Text = DateFormat.Short(_selected.DisplayDate) is { Length: > 0 } shown ? shown : "—";
        DisplayDateButton.IsEnabled = _selected.DisplayDate is not null;
        ExpiryDateButton.Text = DateFormat.Short(_selected.ExpiryDate) is { Length: > 0 } expires ? expires : "—";
        ExpiryDateButton.IsEnabled = _selected.ExpiryDate is not null;
    }

    private async Task SaveSelectedAsync()
    {
        if (_selected is null) return;
        _selected.UpdatedAt = DateTimeOffset.UtcNow;
        await (await _repositoryProvider.GetRepositoryAsync()).SaveNoticeBoardItemAsync(_selected);
        UpdateDateButtons();
        // The rows show the saved values once the list is set again; the selection comes back with it.
        var saved = _selected;
        ItemsList.ItemsSource = null;
        ItemsList.ItemsSource = _items;
        ItemsList.SelectedItem = saved;
    }

    private async void OnMoveUp(object? sender, EventArgs e) => await MoveAsync(-1);

    private async void OnMoveDown(object? sender, EventArgs e) => await MoveAsync(1);

    /// <summary>Swaps the selected item's place with its neighbour's; the list is renumbered in its new order.</summary>
    private async Task MoveAsync(int delta)
    {
        if (_selected is null) return;
        var index = _items.IndexOf(_selected);
        var other = index + delta;
        if (index < 0 || other < 0 || other >= _items.Count) return;
        (_items[index], _items[other]) = (_items[other], _items[index]);
        var repo = await _repositoryProvider.GetRepositoryAsync();
        for (var i = 0; i < _items.Count; i++)
        {
            if (_items[i].Ordinal == i) continue;
            _items[i].Ordinal = i;
            _items[i].UpdatedAt = DateTimeOffset.UtcNow;
            await repo.SaveNoticeBoardItemAsync(_items[i]);
        }
        await LoadAsync(_selected.Id);
    }

    private async void OnFieldUnfocused(object? sender, FocusEventArgs e)
    {
        if (_suppress || _selected is null) return;
        var title = TitleEntry.Text?.Trim() ?? "";
        _selected.Title = title.Length > 0 ? title : _selected.Title;
        _selected.Link = LinkEntry.Text?.Trim() ?? "";
        await SaveSelectedAsync();
    }

    private async void OnDisplayDateToggled(object? sender, CheckedChangedEventArgs e)
    {
        if (_suppress || _selected is null) return;
        _selected.DisplayDate = e.Value ? _selected.DisplayDate ?? DateOnly.FromDateTime(DateTime.Today) : null;
        await SaveSelectedAsync();
    }

    private async void OnExpiryDateToggled(object? sender, CheckedChangedEventArgs e)
    {
        if (_suppress || _selected is null) return;
        _selected.ExpiryDate = e.Value ? _selected.ExpiryDate ?? DateOnly.FromDateTime(DateTime.Today.AddDays(30)) : null;
        await SaveSelectedAsync();
    }

    private async void OnPickDisplayDate(object? sender, EventArgs e)
    {
        if (_selected is null) return;
        var picked = await new CalendarModalPage(_selected.DisplayDate ?? DateOnly.FromDateTime(DateTime.Today), "Megjelenítés").ShowAsync(Navigation);
        if (picked is null) return;
        _selected.DisplayDate = picked;
        _suppress = true;
        DisplayDateCheck.IsChecked = true;
        _suppress = false;
        await SaveSelectedAsync();
    }

    private async void OnPickExpiryDate(object? sender, EventArgs e)
    {
        if (_selected is null) return;
        var picked = await new CalendarModalPage(_selected.ExpiryDate ?? DateOnly.FromDateTime(DateTime.Today), "Lejárati dátum").ShowAsync(Navigation);
        if (picked is null) return;
        _selected.ExpiryDate = picked;
        _suppress = true;
        ExpiryDateCheck.IsChecked = true;
        _suppress = false;
        await SaveSelectedAsync();
    }

    /// <summary>Google Drive: the attachments are uploaded with the Google account of the e-mail settings, each keeping its Drive id and link.</summary>
    private async void OnDriveSettings(object? sender, EventArgs e)
    {
        if (!_email.Google.IsSignedIn)
        {
            await DisplayAlert("Google Drive", "A mellékletek Google Drive-ra töltéséhez előbb jelentkezz be Google-fiókkal az E-mail beállítás oldalon.", "OK");
            return;
        }
        if (!await DisplayAlert("Google Drive", $"A még fel nem töltött mellékletek feltöltése ide: {_email.Google.SenderAddress}.", "Feltöltés", "Mégse")) return;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var uploaded = 0;
            foreach (var item in await repo.GetNoticeBoardItemsAsync())
                foreach (var attachment in (await repo.GetNoticeBoardAttachmentsAsync(item.Id)).Where(a => string.IsNullOrEmpty(a.DriveFileId)))
                {
                    var data = await repo.GetNoticeBoardAttachmentDataAsync(attachment.Id);
                    if (data is null) continue;
                    var (id, link) = await _email.Google.UploadToDriveAsync(attachment.FileName, attachment.ContentType ?? "application/octet-stream", data);
                    await repo.UpdateNoticeBoardAttachmentDriveAsync(attachment.Id, id, link, DateTimeOffset.UtcNow);
                    uploaded++;
                }
            AttachmentStatusLabel.Text = $"Google Drive: {uploaded} melléklet feltöltve.";
            await LoadAttachmentsAsync();
        }
        catch (Exception ex)
        {
            AttachmentStatusLabel.Text = $"Hiba: {ex.Message}";
        }
    }

    private async Task LoadAttachmentsAsync()
    {
        AttachmentsContainer.Children.Clear();
        if (_selected is null) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        foreach (var attachment in await repo.GetNoticeBoardAttachmentsAsync(_selected.Id))
        {
            var drive = string.IsNullOrEmpty(attachment.DriveLink) ? "" : " ☁";
            var open = new Button { Text = $"📄 {attachment.FileName} ({attachment.Size / 1024.0:0.#} KB){drive}", HorizontalOptions = LayoutOptions.Start };
            open.Clicked += async (_, _) => await OpenAttachmentAsync(attachment);
            var remove = new Button { Text = "✕", Padding = new Thickness(10, 0) };
            remove.Clicked += async (_, _) =>
            {
                await repo.DeleteNoticeBoardAttachmentAsync(attachment.Id);
                await LoadAttachmentsAsync();
            };
            AttachmentsContainer.Children.Add(new HorizontalStackLayout { Spacing = 6, Children = { open, remove } });
        }
    }

    private async void OnAddAttachment(object? sender, EventArgs e)
    {
        if (_selected is null) return;
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Melléklet kiválasztása" });
            if (file is null) return;
            await using var stream = File.OpenRead(file.FullPath);
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            await (await _repositoryProvider.GetRepositoryAsync()).SaveNoticeBoardAttachmentAsync(new NoticeBoardAttachment
            {
                Id = Guid.NewGuid(),
                NoticeItemId = _selected.Id,
                FileName = file.FileName,
                ContentType = file.ContentType ?? "application/octet-stream",
                Data = buffer.ToArray(),
                Size = buffer.Length,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty,
            });
            AttachmentStatusLabel.Text = $"Hozzáadva: {file.FileName}";
            await LoadAttachmentsAsync();
        }
        catch (Exception ex)
        {
            AttachmentStatusLabel.Text = $"Hiba: {ex.Message}";
        }
    }

    /// <summary>The attachment's bytes go to the cache folder and open with the system's viewer.</summary>
    private async Task OpenAttachmentAsync(NoticeBoardAttachment attachment)
    {
        var data = await (await _repositoryProvider.GetRepositoryAsync()).GetNoticeBoardAttachmentDataAsync(attachment.Id);
        if (data is null) return;
        var path = Path.Combine(FileSystem.CacheDirectory, attachment.FileName);
        await File.WriteAllBytesAsync(path, data);
        await Launcher.Default.OpenAsync(new OpenFileRequest(attachment.FileName, new ReadOnlyFile(path)));
    }
}
