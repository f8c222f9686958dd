using System.Globalization;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.App;

public partial class TerritoriesPage
{
    // ── Kiválasztás ──────────────────────────────────────────────────────────
    private async void OnTerritorySelected(object? s, SelectionChangedEventArgs e)
    {
        // While _editTerritoryId is set, selection changes are ignored entirely, so the right
        // panel and map stay on the territory being edited.
        if (_editTerritoryId != null) return;

        var row = e.CurrentSelection.FirstOrDefault() as TerritoryRow;
        if (row == null)
        {
            _selectedId = null;
            SyncRowHighlight();
            DeleteSelectedTerritoryButton.IsVisible = false;
            NoSelectionLabel.IsVisible = true;
            DrawBoundaryButton.IsVisible = false;
            MapHint.Text = "Válassz egy területet, vagy hozz létre újat.";
            HideAllRightPanels();
            return;
        }

        _selectedId = row.TerritoryId;
        SyncRowHighlight();

        DeleteSelectedTerritoryButton.IsVisible = true;
        NoSelectionLabel.IsVisible = false;
        DrawBoundaryButton.IsVisible = _editTerritoryId == null;
        MapHint.Text = $"{row.Number}. terület";

        await PopulateRightAsync();
        ShowRightTab(_activeRightTab);

        var selected = Selected;
        // The sub-map border is read only when the territory has no PointsText. Otherwise the map
        // is rebuilt with no border data.
        if (selected == null || string.IsNullOrWhiteSpace(selected.PointsText))
        {
            var (border, count) = await ReadSubViewAsync();
            RebuildSubMap(border, count, border != null);
        }
        else
        {
            RebuildSubMap(null, null, false);
        }
    }

    /// <summary>
    /// Selected is resolved on each access from _allTerritories. It is null when _selectedId is
    /// null or no loaded territory has that id.
    /// </summary>
    private Territory? Selected => _allTerritories.FirstOrDefault(t => t.Id == _selectedId);

    private async Task PopulateRightAsync()
    {
        var t = Selected;
        if (t == null) return;

        InfoNumber.Text = t.Number;
        InfoName.Text = t.Name;
        InfoCityArea.Text = t.CityArea;
        // A category index of 0 means "no category", so list positions are shifted by one.
        // FindIndex gives -1 for an unknown name, which also becomes 0. For example, with
        // categories ["A", "B"] and a stored "b", the match is case-insensitive at index 1, so idx
        // is 2.
        int idx = string.IsNullOrWhiteSpace(t.Category)
            ? 0 : _categories.FindIndex(c => string.Equals(c, t.Category, StringComparison.OrdinalIgnoreCase)) + 1;
        // If idx falls outside _infoCatItems, it falls back to 0, the no-category entry, instead
        // of indexing past the list.
        _infoCatIndex = idx > 0 && idx < _infoCatItems.Count ? idx : 0;
        InfoCategoryButton.Text = _infoCatItems[_infoCatIndex];

        // The stored enum value is clamped into the item list. An out-of-range value from storage
        // shows the nearest end item and never throws.
        _assignTypeIndex = Math.Clamp((int)t.AssignmentType, 0, _assignTypeItems.Count - 1);
        InfoAssignTypeButton.Text = _assignTypeItems[_assignTypeIndex];

        InfoLink1.Text = t.Link1;
        InfoLink2.Text = t.Link2;
        InfoNotes.Text = t.Notes;
        InfoDoNotCalls.Text = t.DoNotCalls;
        InfoPublisherNotes.Text = t.PublisherNotes;

        // Visibility is clamped the same way as the assignment type.
        _visibilityIndex = Math.Clamp((int)t.Visibility, 0, _visibilityItems.Count - 1);
        // _suppressPanel stays true while the picker and the checkout controls are set from code.
        // It is cleared before the status text is written.
        _suppressPanel = true;
        VisibilityPicker.SelectedIndex = _visibilityIndex;

        var mine = _assignments.Where(x => x.TerritoryId == t.Id).ToList();
        // The open checkout is one with no return date. If several are open, the one with the
        // latest DateOut decides the status.
        var open = mine.Where(x => !x.DateReturned.HasValue).OrderByDescending(x => x.DateOut).FirstOrDefault();
        bool isOut = open != null;
        CheckoutPanel.IsVisible = !isOut;
        ReturnPanel.IsVisible = isOut;

        // Both date choices reset to today and the person choice is cleared on every refresh.
        // Picks are not carried over between territories or after a save.
        _outDate = DateOnly.FromDateTime(DateTime.Today);
        OutDateButton.Text = FormatDate(_outDate);
        _returnDate = DateOnly.FromDateTime(DateTime.Today);
        ReturnDateButton.Text = FormatDate(_returnDate);
        _assignPersonId = null;
        AssignPersonPicker.SelectedIndex = -1;

        _suppressPanel = false;
        AssignStatus.Text = isOut
            ? $"Kiadva: {_personName.GetValueOrDefault(open!.PersonId, "?")} ({open.DateOut:yyyy. MM. dd.})"
            : "Elérhető";
        AssignStatus.TextColor = isOut ? OutColor : AvailableColor;

        RenderHistory(mine);

        await LoadAddressesAsync(t.Id);
        await LoadImageAsync(t.Id);
    }

    private void RenderHistory(List<TerritoryAssignment> mine)
    {
        HistoryContainer.Children.Clear();
        var list = mine.OrderByDescending(a => a.DateOut).ToList();
        if (list.Count == 0)
        {
            HistoryContainer.Children.Add(new Label { Text = "Nincs korábbi kiadás.", FontSize = FontScale.Get(12), FontAttributes = FontAttributes.Italic, TextColor = Colors.Gray });
            return;
        }

        // Egységes rács a fejléccel: Hírnök | Kiadva | Visszahozva | törlés.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(38)
            },
            ColumnSpacing = 0,
            RowSpacing = 0
        };
        // The loop uses <= to add one row more than the history count, because row 0 holds the
        // header.
        for (int i = 0; i <= list.Count; i++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        void Cell(int row, int col, string text, Color fg, Color bg, bool bold)
        {
            var cell = new Label
            {
                Text = text,
                TextColor = fg,
                BackgroundColor = bg,
                FontSize = FontScale.Get(12),
                FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
                Padding = new Thickness(8, 6),
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetRow(cell, row); Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }

        var headBg = Color.FromArgb("#2E6E8E");
        var rowGray = Color.FromArgb("#F4F7FA");

        Cell(0, 0, "Hírnök", Colors.White, headBg, bold: true);
        Cell(0, 1, "Kiadva", Colors.White, headBg, bold: true);
        Cell(0, 2, "Visszahozva", Colors.White, headBg, bold: true);
        Cell(0, 3, "", Colors.White, headBg, bold: false);

        // Data rows start at 1, so the first entry gets the gray background and rows alternate
        // from there.
        int r = 1;
        foreach (var a in list)
        {
            var bg = (r % 2 == 1) ? rowGray : Colors.White;
            Color textCol = Color.FromArgb("#222");
            Cell(r, 0, _personName.GetValueOrDefault(a.PersonId, "?"), textCol, bg, bold: false);
            Cell(r, 1, a.DateOut.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture), textCol, bg, bold: false);
            Cell(r, 2, a.DateReturned?.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) ?? "", textCol, bg, bold: false);
            // This empty cell paints the row background behind the delete button in column 3.
            Cell(r, 3, "", Colors.Transparent, bg, bold: false);

            // Sor vége: törlés gomb (a 3. oszlopban).
            var del = new Button
            {
                Text = "−", FontSize = FontScale.Get(20), FontAttributes = FontAttributes.Bold,
                Padding = 0, WidthRequest = 30, HeightRequest = 26, CornerRadius = 5,
                BackgroundColor = Color.FromArgb("#C62828"), TextColor = Colors.White,
                VerticalOptions = LayoutOptions.Center
            };
            // foreach gives each pass its own a, so each button deletes the entry of its own row.
            del.Clicked += (_, __) => OnDeleteAssignment(a);
            Grid.SetRow(del, r); Grid.SetColumn(del, 3);
            grid.Children.Add(del);
            r++;
        }

        HistoryContainer.Children.Add(grid);
    }

    private async void OnDeleteAssignment(TerritoryAssignment a)
    {
        var name = _personName.GetValueOrDefault(a.PersonId, "?");
        var range = a.DateReturned.HasValue
            ? $"{a.DateOut:yyyy.MM.dd} – {a.DateReturned:yyyy.MM.dd}"
            : $"{a.DateOut:yyyy.MM.dd} – kint";
        if (!await DisplayAlert("Kiutalás törlése", "Biztosan törlöd ezt a kiutalást?\n\n" + name + ": " + range, "Törlés", "Mégse"))
            return;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.DeleteTerritoryAssignmentAsync(a.Id);
            // After a delete, all assignments are reloaded before the panel is rebuilt.
            // PopulateRightAsync reads _assignments, and LoadSubAsync refreshes the holder columns
            // in the left list.
            var fresh = await repo.GetAllTerritoryAssignmentsAsync();
            _assignments = fresh.ToList();
            await PopulateRightAsync();
            await LoadSubAsync();
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    // ── Jobb panel füle select ─
    private void OnRTab1(object? s, EventArgs e) => ShowRightTab(1);
    private void OnRTab2(object? s, EventArgs e) => ShowRightTab(2);
    private void OnRTab3(object? s, EventArgs e) => ShowRightTab(3);
    private void OnRTab4(object? s, EventArgs e) => ShowRightTab(4);

    private void HideAllRightPanels()
    {
        // All four right panels are hidden at once. ShowRightTab is what makes one of them visible
        // again.
        RPanelInfo.IsVisible = RPanelAssign.IsVisible = RPanelAddresses.IsVisible = RPanelImage.IsVisible = false;
    }

    // ── Panel 1: alapinfó mentés / törlés ────────────────────────────────────
    private async void OnSaveInfo(object? s, EventArgs e)
    {
        var t = Selected; if (t == null) return;
        // The number is required. The other text fields are saved through NullIf.
        if (string.IsNullOrWhiteSpace(InfoNumber.Text))
        {
            await DisplayAlert("Hiányzó szám", "Adj meg egy számot.", "OK");
            return;
        }

        t.Number = InfoNumber.Text.Trim();
        t.Name = NullIf(InfoName.Text);
        t.CityArea = NullIf(InfoCityArea.Text);
        // This reverses the +1 shift used when loading. Index 0, or an index past the category
        // list, stores null.
        t.Category = _infoCatIndex > 0 && _infoCatIndex - 1 < _categories.Count
            ? _categories[_infoCatIndex - 1] : null;
        t.AssignmentType = (TerritoryAssignmentType)Math.Max(0, _assignTypeIndex);
        t.Link1 = NullIf(InfoLink1.Text);
        t.Link2 = NullIf(InfoLink2.Text);
        t.Notes = NullIf(InfoNotes.Text);
        t.DoNotCalls = NullIf(InfoDoNotCalls.Text);
        t.PublisherNotes = NullIf(InfoPublisherNotes.Text);
        t.UpdatedAt = DateTimeOffset.UtcNow;

        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveTerritoryAsync(t);
        await LoadSubAsync(); // a bal lista szam/teru/allapot oszlopaihoz
        // The list is rebuilt by LoadSubAsync, so the row object is looked up again by id to
        // restore the selection.
        ReselectAndShow(t.Id);
        await DisplayAlert("Mentve", "A terület adatai elmentve.", "OK");
    }

    private async void OnDeleteTerritory(object? s, EventArgs e)
    {
        var t = Selected; if (t == null) return;
        if (!await DisplayAlert("Törlés", "Biztosan törlöd a(z) " + t.Number + ". területet?", "Törlés", "Mégse")) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.DeleteTerritoryAsync(t.Id);
        // The selection is cleared before reloading, so the removed territory is not looked up as
        // Selected again.
        _selectedId = null;
        await LoadSubAsync();
        HideAllRightPanels();
        NoSelectionLabel.IsVisible = true;
    }

    private void ReselectAndShow(Guid id)
    {
        _selectedId = id;
        var row = _rows.FirstOrDefault(x => x.TerritoryId == id);
        if (row != null) TerritoryList.SelectedItem = row;
    }

    // ── Címek ────────────────────────────────────────────────────────────────
    private async Task LoadAddressesAsync(Guid territoryId)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var all = await repo.GetAllTerritoryAddressesAsync();
        var mine = all.Where(a => a.TerritoryId == territoryId)
                      .OrderBy(a => a.OrderIndex).ThenBy(a => a.Address).ToList();
        _addressRows.Clear();
        foreach (var a in mine)
            _addressRows.Add(new TerritoryAddressRow
            {
                AddressId = a.Id,
                Address = a.Address,
                StatusText = StatusText(a.Status),
                StatusColor = StatusColor(a.Status)
            });
    }

    private static string StatusText(TerritoryAddressStatus s) => s switch
    {
        TerritoryAddressStatus.Done => "Kész",
        TerritoryAddressStatus.DoNotLook => "Ne keresd",
        _ => "Elérhető"
    };

    private static Color StatusColor(TerritoryAddressStatus s) => s switch
    {
        TerritoryAddressStatus.Done => Color.FromArgb("#2E8B57"),
        TerritoryAddressStatus.DoNotLook => Color.FromArgb("#C0392B"),
        _ => Color.FromArgb("#777")
    };

    private async void OnAddAddress(object? s, EventArgs e)
    {
        var t = Selected; if (t == null) return;
        var addr = await DisplayPromptAsync("Új cím", "Add meg a címet:", "Hozzáadás", "Mégse",
            placeholder: "Utca, házszám");
        // An empty or canceled prompt adds nothing.
        if (string.IsNullOrWhiteSpace(addr)) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveTerritoryAddressAsync(new TerritoryAddress
        {
            Id = Guid.NewGuid(),
            TerritoryId = t.Id,
            Address = addr.Trim(),
            Status = TerritoryAddressStatus.Available,
            OrderIndex = _addressRows.Count,
            UpdatedAt = DateTimeOffset.UtcNow,
            UpdatedBy = Guid.Empty
        });
        await LoadAddressesAsync(t.Id);
    }

    private async void OnAddressTapped(object? s, TappedEventArgs e)
    {
        // Only taps whose parameter is an address Guid are handled.
        if (e.Parameter is not Guid addrId) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var all = await repo.GetAllTerritoryAddressesAsync();
        // The address is fetched fresh from storage. If it no longer exists, nothing happens.
        var addr = all.FirstOrDefault(x => x.Id == addrId);
        if (addr == null) return;

        var action = await DisplayActionSheet(addr.Address, "Mégse", "🗑 Törlés",
            "Állapot: Elérhető", "Állapot: Kész", "Állapot: Ne keresd", "✏ Cím szerkesztése");
        switch (action)
        {
            case "🗑 Törlés":
                await repo.DeleteTerritoryAddressAsync(addr.Id);
                break;
            case "Állapot: Elérhető":
                addr.Status = TerritoryAddressStatus.Available; addr.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SaveTerritoryAddressAsync(addr); break;
            case "Állapot: Kész":
                addr.Status = TerritoryAddressStatus.Done; addr.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SaveTerritoryAddressAsync(addr); break;
            case "Állapot: Ne keresd":
                addr.Status = TerritoryAddressStatus.DoNotLook; addr.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SaveTerritoryAddressAsync(addr); break;
            case "✏ Cím szerkesztése":
                var newAddr = await DisplayPromptAsync("Cím szerkesztése", "Módosítsd a címet:", "Mentés", "Mégse",
                    initialValue: addr.Address);
                // Blank input leaves the address unchanged, but the list is still reloaded below.
                if (!string.IsNullOrWhiteSpace(newAddr))
                {
                    addr.Address = newAddr.Trim();
                    addr.UpdatedAt = DateTimeOffset.UtcNow;
                    await repo.SaveTerritoryAddressAsync(addr);
                }
                break;
            // Cancel or a dismissed sheet returns without saving or reloading.
            default:
                return;
        }
        // The reload uses the current _selectedId, which may have changed while the sheet was
        // open. If nothing is selected, no reload happens.
        if (_selectedId is { } id) await LoadAddressesAsync(id);
    }

    // ── Panel 2: kiadás ──────────────────────────────────────────────────────
    private async void OnCheckOut(object? s, EventArgs e)
    {
        var t = Selected; if (t == null) return;
        // Checkout needs a chosen person. The dates always have a value because they default to
        // today.
        if (_assignPersonId is not { } personId)
        {
            await DisplayAlert("Hiányzó testvér", "Válassz egy testvért.", "OK");
            return;
        }
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveTerritoryAssignmentAsync(new TerritoryAssignment
        {
            Id = Guid.NewGuid(),
            TerritoryId = t.Id,
            PersonId = personId,
            DateOut = _outDate,
            DateReturned = null,
            UpdatedAt = DateTimeOffset.UtcNow,
            UpdatedBy = Guid.Empty
        });
        // The list is reloaded before reselecting, so the new checkout is reflected in both the
        // left list and the right panel.
        await LoadSubAsync();
        ReselectAndShow(t.Id);
        PushSoon();
    }

    private async void OnPickOutDate(object sender, EventArgs e)
    {
        var picked = await new CalendarModalPage(_outDate, "Kiadás dátuma").ShowAsync(Navigation);
        if (picked is not { } d) return;
        _outDate = d;
        OutDateButton.Text = FormatDate(d);
    }

    private async void OnPickReturnDate(object sender, EventArgs e)
    {
        var picked = await new CalendarModalPage(_returnDate, "Visszahozás dátuma").ShowAsync(Navigation);
        if (picked is not { } d) return;
        _returnDate = d;
        ReturnDateButton.Text = FormatDate(d);
    }

    private static string FormatDate(DateOnly d) => d.ToString("yyyy. MM. dd.", CultureInfo.InvariantCulture);

    // ── Területlista oszlopszélesség átméretezés ─────────────────────────────
    private TerritoryColumnWidths Cols => (TerritoryColumnWidths)Resources["TerrCols"];

    private void OnResizeNum(object? s, PanUpdatedEventArgs e) => ResizeColumn(e, Cols.Num, w => Cols.Num = w);
    private void OnResizeCity(object? s, PanUpdatedEventArgs e) => ResizeColumn(e, Cols.City, w => Cols.City = w);
    private void OnResizeHolder(object? s, PanUpdatedEventArgs e) => ResizeColumn(e, Cols.Holder, w => Cols.Holder = w);
    private void OnResizeOut(object? s, PanUpdatedEventArgs e) => ResizeColumn(e, Cols.Out, w => Cols.Out = w);

    private void ResizeColumn(PanUpdatedEventArgs e, GridLength atStart, Action<GridLength> set)
    {
        // The width at gesture start is recorded, because TotalX is measured from the start of the
        // drag, not from the last update.
        if (e.StatusType == GestureStatus.Started) { _resizeStartWidth = atStart.Value; return; }
        // The new width is the start width plus the total drag, with a floor of 50. For example, a
        // start of 120 with a drag of -90 gives 50, not 30.
        if (e.StatusType == GestureStatus.Running) { set(new GridLength(Math.Max(50, _resizeStartWidth + e.TotalX))); return; }
        // Widths are saved only when the gesture ends or is canceled, not on every move.
        if (e.StatusType == GestureStatus.Completed || e.StatusType == GestureStatus.Canceled)
            SaveColumnWidths();
    }
}
