/*
 * Loads active people from the repository, turns each into a Row with display text, sort key,
 * badge and search text, and builds quick-select groups as id sets. One HashSet of chosen ids is
 * shared by every handler, and each change is followed by RefreshLists, which rebuilds both list
 * views from the sorted rows. Loading runs on first appearance. The caller awaits Result, which
 * Kész completes with a copy of the ids and Mégse or the back button completes with null.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

/// <summary>
/// A dedicated picker form for choosing outgoing message recipients. It has a searchable source list and
/// quick-select groups: all people, elders, ministerial servants, regular pioneers, publishers, the people
/// with the app, the people without it but with an e-mail, the people holding overdue territories, and each
/// service group. People are moved between the lists with multi-selection and arrow buttons. The user
/// returns the chosen id set with Kész or discards it with Mégse.
/// </summary>
public partial class RecipientPickerPage : ContentPage
{
    /// <summary>
    /// Display record for one active person; both list views bind to these, and _byId maps ids back
    /// to them.
    /// </summary>
    public sealed class Row
    {
        public required Guid Id { get; init; }
        public required string Display { get; init; }
        public required string Sort { get; init; }

        /// <summary>Short note shown right-aligned ("📱 app" / "✉ e-mail"), empty when not applicable.</summary>
        public string Badge { get; init; } = string.Empty;

        /// <summary>Lower-cased "Last First Display Email" text the search box matches.</summary>
        public string Search { get; init; } = string.Empty;
    }

    private readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Seeded from the caller, pruned to active people after loading, then changed by the group,
    /// add and remove handlers.
    /// </summary>
    private readonly HashSet<Guid> _selectedIds;
    /// <summary>
    /// TrySetResult keeps only the first outcome, so pressing back after Kész cannot replace the
    /// chosen ids with null.
    /// </summary>
    private readonly TaskCompletionSource<HashSet<Guid>?> _tcs = new();
    /// <summary>
    /// Being non-empty marks the page as loaded; if there are no active people it stays empty and
    /// loading repeats on each appearance.
    /// </summary>
    private List<Row> _allRows = new();
    private readonly Dictionary<Guid, Row> _byId = new();
    private readonly List<(string Name, HashSet<Guid> Ids)> _groups = new();

    public RecipientPickerPage(CongregationRepositoryProvider repositoryProvider, IEnumerable<Guid> initialSelection)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _selectedIds = new HashSet<Guid>(initialSelection);
    }

    /// <summary>The chosen recipient ids, or null if the form was cancelled (awaited by the caller).</summary>
    public Task<HashSet<Guid>?> Result => _tcs.Task;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_allRows.Count > 0) return;   // keep the selection when the page re-appears
        try { await LoadAsync(); }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async Task LoadAsync()
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var people = (await repo.GetAllPeopleAsync()).Where(p => p.Status == PersonStatus.Active).ToList();
        var appInstalls = await repo.GetAllMobileAppInstallsAsync();
        var appIds = appInstalls.Select(i => i.PersonId).ToHashSet();
        // The comparison below is strict, so an unreturned territory taken out exactly on the
        // cutoff day is not yet overdue.
        var cutoff = DateOnly.FromDateTime(DateTime.Today).AddMonths(-4);
        var assignments = await repo.GetAllTerritoryAssignmentsAsync();
        var overdueIds = assignments
            .Where(a => a.DateReturned is null && a.DateOut < cutoff)
            .Select(a => a.PersonId).ToHashSet();
        var serviceGroups = (await repo.GetAllServiceGroupsAsync()).ToDictionary(g => g.Id, g => g.Name);

        // The sort key falls back to DisplayName only when LastName is null. The app badge wins
        // over the e-mail badge, and a person with neither gets an empty badge.
        _allRows = people
            .Select(p => new Row
            {
                Id = p.Id,
                Display = FullName(p),
                Sort = (p.LastName ?? p.DisplayName) + " " + p.FirstName,
                Badge = appIds.Contains(p.Id) ? "📱 app" : string.IsNullOrWhiteSpace(p.Email) ? "" : "✉ e-mail",
                Search = $"{p.LastName} {p.FirstName} {p.DisplayName} {p.Email}".ToLowerInvariant()
            })
            .OrderBy(r => r.Sort, StringComparer.CurrentCulture)
            .ToList();
        _byId.Clear();
        foreach (var r in _allRows) _byId[r.Id] = r;

        BuildGroups(people, appIds, overdueIds, serviceGroups);
        // Initial ids that match no active person are removed, so counts and the returned set hold
        // only listed people.
        _selectedIds.IntersectWith(_byId.Keys);   // drop stale ids
        RefreshLists();
    }

    private static string FullName(Person p)
    {
        // With LastName "Kovács" and a blank FirstName this gives "Kovács"; with both blank it
        // falls back to DisplayName.
        var name = string.Join(' ', new[] { p.LastName, p.FirstName }.Where(x => !string.IsNullOrWhiteSpace(x)));
        return name.Length > 0 ? name : p.DisplayName;
    }

    private void BuildGroups(List<Person> people, HashSet<Guid> appIds, HashSet<Guid> overdueIds,
        Dictionary<Guid, string> groupNames)
    {
        var all = people.Select(p => p.Id).ToHashSet();
        // Filters people whose role collection contains the given role.
        HashSet<Guid> Role(CongregationRole role) =>
            people.Where(p => p.CongregationRoles.Contains(role)).Select(p => p.Id).ToHashSet();

        _groups.Clear();
        _groups.Add(("Mindenki", all));
        _groups.Add(("Vének", Role(CongregationRole.Elder)));
        _groups.Add(("Kisegítőszolgák", Role(CongregationRole.MinisterialServant)));
        _groups.Add(("Reguláris úttörők", Role(CongregationRole.RegularPioneer)));
        _groups.Add(("Hírnökök", Role(CongregationRole.Publisher)));
        // App installs are loaded for everyone, so intersecting with active ids keeps inactive
        // people out of this group; the overdue group below does the same.
        _groups.Add(("App felhasználók", all.Intersect(appIds).ToHashSet()));
        _groups.Add(("Nincs telepítve (van e-mail)",
            people.Where(p => !appIds.Contains(p.Id) && !string.IsNullOrWhiteSpace(p.Email)).Select(p => p.Id).ToHashSet()));
        _groups.Add(("Lejárt területűek (>4 hó)", all.Intersect(overdueIds).ToHashSet()));
        // Only people whose group id has a known name are grouped, and groups appear in
        // culture-sorted name order after the fixed groups.
        foreach (var g in people.Where(p => p.ServiceGroupId is { } g && groupNames.ContainsKey(g))
                     .GroupBy(p => p.ServiceGroupId!.Value).OrderBy(g => groupNames[g.Key], StringComparer.CurrentCulture))
            _groups.Add(("Csoport: " + groupNames[g.Key], g.Select(p => p.Id).ToHashSet()));

        // Rebuild the menu rows (each label shows how many are in the group).
        GroupList.Children.Clear();
        for (var gi = 0; gi < _groups.Count; gi++)
        {
            // The copy gives each tap handler its own index; the shared loop variable would be
            // _groups.Count by the time a row is tapped.
            var index = gi;
            GroupList.Children.Add(MenuRow($"{_groups[index].Name}  ({_groups[index].Ids.Count})",
                () => OnGroupChosen(index)));
        }
    }

    internal static View MenuRow(string text, Action onTap)
    {
        // The theme is read once when the row is built, so the color does not follow a later theme
        // change.
        var label = new Label { Text = text, FontSize = FontScale.Get(13), Padding = new Thickness(12, 9),
                                TextColor = Application.Current?.RequestedTheme == AppTheme.Dark
                                            ? Color.FromArgb("#DDE6EA") : Color.FromArgb("#20323C") };
        var row = new Border { StrokeThickness = 0, BackgroundColor = Colors.Transparent, Content = label };
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => onTap();
        row.GestureRecognizers.Add(tap);
        return row;
    }

    private void OnToggleGroups(object? sender, EventArgs e) =>
        GroupListBorder.IsVisible = !GroupListBorder.IsVisible;

    private void OnGroupChosen(int index)
    {
        // A group is added to the current selection rather than replacing it, and ids already
        // chosen are unaffected.
        if (index >= 0 && index < _groups.Count)
            _selectedIds.UnionWith(_groups[index].Ids);
        GroupListBorder.IsVisible = false;
        RefreshLists();
    }

    private void RefreshLists()
    {
        // Lower-cased the same way as Row.Search, and matched as a substring anywhere in that
        // text. Only the available list is filtered; the selected list always shows every chosen
        // person.
        var search = SearchEntry.Text?.Trim().ToLowerInvariant() ?? "";
        // Both lists keep the culture-sorted order of _allRows.
        var selected = _allRows.Where(r => _selectedIds.Contains(r.Id)).ToList();
        IEnumerable<Row> available = _allRows.Where(r => !_selectedIds.Contains(r.Id));
        if (search.Length > 0)
            available = available.Where(r => r.Search.Contains(search));
        var availableList = available.ToList();

        AvailableList.ItemsSource = availableList;
        SelectedListView.ItemsSource = selected;
        AvailableLabel.Text = $"Elérhető személyek – {availableList.Count}";
        SelectedLabel.Text = $"Címzett személyek – {selected.Count}";
    }

    private void OnSearch(object? sender, TextChangedEventArgs e) => RefreshLists();

    private void OnAddSelected(object? sender, EventArgs e)
    {
        // The selected items are snapshotted before the ids change and the selection is cleared.
        foreach (var row in AvailableList.SelectedItems!.OfType<Row>().ToList())
            _selectedIds.Add(row.Id);
        AvailableList.SelectedItems!.Clear();
        RefreshLists();
    }

    private void OnAddAll(object? sender, EventArgs e)
    {
        // ItemsSource holds only the rows passing the current search, so "add all" adds just the
        // filtered people.
        foreach (var row in (AvailableList.ItemsSource as IEnumerable<Row>)?.ToList() ?? new List<Row>())
            _selectedIds.Add(row.Id);
        RefreshLists();
    }

    private void OnRemoveSelected(object? sender, EventArgs e)
    {
        foreach (var row in SelectedListView.SelectedItems!.OfType<Row>().ToList())
            _selectedIds.Remove(row.Id);
        SelectedListView.SelectedItems!.Clear();
        RefreshLists();
    }

    private void OnRemoveAll(object? sender, EventArgs e)
    {
        _selectedIds.Clear();
        RefreshLists();
    }

    private async void OnDone(object? sender, EventArgs e)
    {
        // A copy is returned so the caller's set is independent of this page's field.
        _tcs.TrySetResult(new HashSet<Guid>(_selectedIds));
        await Navigation.PopModalAsync();
    }

    private async void OnCancel(object? sender, EventArgs e)
    {
        _tcs.TrySetResult(null);
        await Navigation.PopModalAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        // If Kész or Mégse already completed the result, this has no effect.
        _tcs.TrySetResult(null);
        return base.OnBackButtonPressed();
    }
}
