/*
 * Lets the user edit a list of weekly field service meeting times in a modal page and reports
 * through a task whether the changes were saved. The constructor turns the stored times into
 * editable rows and records their Ids. Rows are added, removed or given groups through the shared
 * group picker. Ok checks every time string first, then saves each row and deletes stored times
 * whose rows are gone. Ok, Cancel and any other way of closing all finish through Complete, which
 * settles the task once.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Printing;

namespace Congregation.App;

/// <summary>
/// Edits the fix weekly field service meeting times — the weekday, start time and groups
/// the scheduler fills each time block with.
/// </summary>
public partial class FieldServiceTimesPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly List<ServiceGroup> _groups;
    private readonly Dictionary<Guid, string> _groupName;
    private readonly ObservableCollection<FieldServiceTimeEditItem> _items = new();
    /// <summary>
    /// Ids of the times that were loaded; Ok compares them with the Ids still present to decide
    /// what to delete.
    /// </summary>
    private readonly HashSet<Guid> _originalIds = new();
    private readonly TaskCompletionSource<bool> _tcs = new();
    /// <summary>
    /// Set by the first Complete call, so later calls cannot change the result the caller gets.
    /// </summary>
    private bool _completed;

    public FieldServiceTimesPage(
        CongregationRepositoryProvider repositoryProvider,
        IReadOnlyList<FieldServiceMeetingTime> times,
        IReadOnlyList<ServiceGroup> groups)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _groups = groups.ToList();
        _groupName = _groups.ToDictionary(g => g.Id, g => g.Name);

        foreach (var t in times)
        {
            _originalIds.Add(t.Id);
            var item = new FieldServiceTimeEditItem
            {
                Id = t.Id,
                IsExisting = true,
                DayIndex = Math.Max(0, Array.IndexOf(FieldServiceTimeEditItem.DayByIndex, t.DayOfWeek)),
                TimeText = t.StartTime.ToString("H:mm", CultureInfo.InvariantCulture),
                Location = t.Location ?? "",
                GroupIds = t.GroupIds.ToList(),
            };
            item.GroupsLabel = GroupsLabelFor(item.GroupIds);
            _items.Add(item);
        }

        TimesList.ItemsSource = _items;
    }

    /// <summary>The row's group label; falls back to a neutral text when nothing is picked.</summary>
    private string GroupsLabelFor(IReadOnlyList<Guid> ids)
        => ids.Count == 0 ? "Csoportok…" : FieldServiceGroupLabel.Format(ids, _groups, _groupName);

    /// <summary>Opens the shared group picker for one row.</summary>
    private async void OnGroupsClicked(object sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: FieldServiceTimeEditItem item }) return;

        var page = new CleaningGroupPickerPage(_groups, new HashSet<Guid>(item.GroupIds),
            title: "Csoportok – ki tartja?");
        var picked = await page.ShowAsync(Navigation);
        // Null means the picker was dismissed, so the row keeps its groups.
        if (picked is null) return;

        item.GroupIds = picked.ToList();
        item.GroupsLabel = GroupsLabelFor(item.GroupIds);
    }

    public Task<bool> ShowAsync(INavigation navigation)
    {
        // The push is not awaited; the returned task completes only when Complete runs.
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Covers closing the modal without Ok or Cancel: the awaiting caller gets false. pop is
        // false because the page is already leaving. The group picker opened over it leaves it open.
        if (!Navigation.ModalStack.Contains(this))
            Complete(result: false, pop: false);
    }

    private void OnAddClicked(object sender, EventArgs e)
        => _items.Add(new FieldServiceTimeEditItem { DayIndex = 6, TimeText = "9:00", Location = "" });

    private void OnRemoveClicked(object sender, EventArgs e)
    {
        if (sender is Button { BindingContext: FieldServiceTimeEditItem item })
            _items.Remove(item);
    }

    private async void OnOkClicked(object sender, EventArgs e)
    {
        var parsed = new List<(FieldServiceTimeEditItem Item, TimeOnly Time)>();
        foreach (var item in _items)
        {
            // Every row is checked before anything is saved, so one bad time stops the whole save
            // and nothing is written.
            if (!TryParseTime(item.TimeText, out var time))
            {
                ShowError($"Hibás időpont: {item.TimeText} — formátum: ÓÓ:PP (pl. 9:00).");
                return;
            }
            parsed.Add((item, time));
        }

        var repo = await _repositoryProvider.GetRepositoryAsync();
        var keptIds = new HashSet<Guid>();
        foreach (var (item, time) in parsed)
        {
            keptIds.Add(item.Id);
            await repo.SaveFieldServiceMeetingTimeAsync(new FieldServiceMeetingTime
            {
                Id = item.Id,
                DayOfWeek = FieldServiceTimeEditItem.DayByIndex[Math.Clamp(item.DayIndex, 0, 6)],
                StartTime = time,
                Location = string.IsNullOrWhiteSpace(item.Location) ? null : item.Location.Trim(),
                GroupIds = item.GroupIds,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty,
            });
        }
        // Remove the original entities the user deleted (a new Id would add, not update).
        foreach (var originalId in _originalIds)
        {
            if (!keptIds.Contains(originalId))
                await repo.DeleteFieldServiceMeetingTimeAsync(originalId);
        }

        // Completing before the pop matters: the pop triggers OnDisappearing, whose
        // Complete(false) is then ignored, so the caller still gets true.
        Complete(result: true, pop: true);
    }

    private void OnCancelClicked(object sender, EventArgs e) => Complete(result: false, pop: true);

    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

    /// <summary>Strict H:mm/HH:mm parse so a sloppy entry is caught rather than silently fixed.</summary>
    private static bool TryParseTime(string text, out TimeOnly time)
    {
        // Null becomes empty and fails both formats. "9:00" matches H:mm and "09:00" matches
        // HH:mm, while "9.00" or "9" match neither.
        text = (text ?? "").Trim();
        return TimeOnly.TryParseExact(text, "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
            || TimeOnly.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
    }

    private void Complete(bool result, bool pop)
    {
        if (!_completed)
        {
            _completed = true;
            _tcs.TrySetResult(result);
        }
        // Popping happens even if the task was already settled, so Cancel still closes the page.
        if (pop) Navigation.PopModalAsync();
    }
}
