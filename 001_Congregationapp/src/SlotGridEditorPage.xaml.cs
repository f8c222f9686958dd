/*
 * Edits the ordered list of slot templates for one event type and writes it back to the
 * repository. Each time the page appears it loads duty types into the picker and templates into an
 * observable collection bound to the list. It also records which template ids were loaded. Add,
 * move and remove change only the in-memory collection, so nothing is stored until Save. Save
 * upserts every item with its position as order index, then deletes loaded ids that are no longer
 * present.
 */
using System.Collections.ObjectModel;
using Congregation.App.Storage;
using Congregation.Core.Entities;

namespace Congregation.App;

public partial class SlotGridEditorPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly EventType _eventType;
    private readonly ObservableCollection<SlotTemplateEditItem> _items = new();
    /// <summary>
    /// Kept in the same order as the picker's items, because OnAddClicked looks up a duty type by
    /// the picker's SelectedIndex.
    /// </summary>
    private List<DutyType> _dutyTypes = new();
    /// <summary>
    /// Ids known to be in storage as of the last load or successful save; Save deletes any of these
    /// missing from _items.
    /// </summary>
    private HashSet<Guid> _originalTemplateIds = new();

    public SlotGridEditorPage(CongregationRepositoryProvider repositoryProvider,
        EventType eventType, string eventTypeLabel)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _eventType = eventType;
        HeaderLabel.Text = eventTypeLabel;
        TemplatesList.ItemsSource = _items;
    }

    /// <summary>
    /// Reloads on every appearance, so the collection is cleared and refilled and unsaved edits are
    /// dropped.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var duties = await repo.GetAllDutyTypesAsync();
            _dutyTypes = duties.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            DutyTypePicker.ItemsSource = _dutyTypes.Select(d => d.Name).ToList();

            var templates = await repo.GetSlotTemplatesForEventTypeAsync(_eventType);
            // ToDictionary throws on a duplicate duty type id; the catch below then shows the
            // message in the status label.
            var dutyNameById = _dutyTypes.ToDictionary(d => d.Id, d => d.Name);
            _items.Clear();
            foreach (var t in templates.OrderBy(t => t.OrderIndex))
            {
                // A template whose duty type id has no match gets the fallback name instead of
                // failing.
                _items.Add(SlotTemplateEditItem.FromTemplate(t,
                    dutyNameById.GetValueOrDefault(t.DutyTypeId, "Ismeretlen szolgálat")));
            }
            _originalTemplateIds = templates.Select(t => t.Id).ToHashSet();
            StatusLabel.Text = $"{_items.Count} beosztás a rácsban.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba: " + ex.Message;
        }
    }

    private void OnAddClicked(object? sender, EventArgs e)
    {
        if (DutyTypePicker.SelectedIndex < 0)
        {
            StatusLabel.Text = "Válassz egy beosztást a hozzáadáshoz.";
            return;
        }
        var duty = _dutyTypes[DutyTypePicker.SelectedIndex];
        _items.Add(new SlotTemplateEditItem
        {
            Id = Guid.NewGuid(),
            DutyTypeId = duty.Id,
            DutyTypeName = duty.Name
        });
        // Clearing the selection means the SelectedIndex check above blocks the next add until a
        // duty is chosen again.
        DutyTypePicker.SelectedIndex = -1;
        StatusLabel.Text = "Hozzáadva — ne felejtsd el menteni.";
    }

    private void OnMoveUpClicked(object? sender, EventArgs e)
    {
        // Row buttons find their item through the BindingContext inherited from the list row.
        if (sender is not BindableObject bindable)
            return;
        if (bindable.BindingContext is not SlotTemplateEditItem item)
            return;
        var index = _items.IndexOf(item);
        if (index > 0)
            _items.Move(index, index - 1);
    }

    private void OnMoveDownClicked(object? sender, EventArgs e)
    {
        if (sender is not BindableObject bindable)
            return;
        if (bindable.BindingContext is not SlotTemplateEditItem item)
            return;
        var index = _items.IndexOf(item);
        // The index >= 0 test skips an item not found in the collection, where IndexOf returns -1.
        if (index >= 0 && index < _items.Count - 1)
            _items.Move(index, index + 1);
    }

    private void OnRemoveClicked(object? sender, EventArgs e)
    {
        if (sender is not BindableObject bindable)
            return;
        if (bindable.BindingContext is SlotTemplateEditItem item)
            _items.Remove(item);
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        // Disabled for the whole save so overlapping saves can't run; the finally block re-enables
        // it even after an error.
        SaveButton.IsEnabled = false;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var now = DateTimeOffset.UtcNow;
            // The loop index becomes OrderIndex, so an item moved to the top is saved with 0.
            for (var i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                var template = new SlotTemplate
                {
                    Id = item.Id,
                    EventType = _eventType,
                    DutyTypeId = item.DutyTypeId,
                    Cadence = item.CadenceIndex == 1
                        ? new Cadence { Kind = CadenceKind.NthWeekOfMonth, WeekOfMonth = item.WeekOfMonthIndex + 1 }
                        : new Cadence { Kind = CadenceKind.EveryOccurrence },
                    OrderIndex = i,
                    IsActive = item.IsActive,
                    UpdatedAt = now,
                    UpdatedBy = Guid.Empty
                };
                // If one save throws, earlier templates stay saved, no deletions run and
                // _originalTemplateIds is unchanged.
                await repo.SaveSlotTemplateAsync(template);
            }
            var keptIds = _items.Select(item => item.Id).ToHashSet();
            foreach (var removedId in _originalTemplateIds.Where(id => !keptIds.Contains(id)))
            {
                await repo.DeleteSlotTemplateAsync(removedId);
            }
            // Later saves compare against this baseline, so ids already deleted aren't deleted
            // again.
            _originalTemplateIds = keptIds;
            StatusLabel.Text = "Rács elmentve. Az új beosztások a következő generáláskor kerülnek az új alkalmakra.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba a mentés közben: " + ex.Message;
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }
}
