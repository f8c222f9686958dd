/*
 * Manages which service groups clean the hall each week, for a single cleaning duty type.
 * LoadAsync makes sure the duty type exists, loads the groups sorted by name and that duty's
 * assignments from 26 weeks before this week's Monday to 104 weeks after it. It then builds one
 * button per week for the next 26 weeks and redraws the chosen week. SelectWeek shows one checkbox
 * per group; every toggle saves that week's whole group list and reloads. The auto-assign button
 * rotates groups forward from the chosen week, and can leave weeks that already have groups
 * untouched.
 */
using System.Globalization;
using Congregation.App.Storage;
using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>Takarítás: a hetek a takarító szántóföldi csoportokkal; egy hét csoportjai és az automatikus beosztás.</summary>
public sealed class TakaritasPage : ContentPage
{
    /// <summary>
    /// Passed to EnsureDutyTypesAsync; only this one duty type's assignments are shown or saved.
    /// </summary>
    private const string DutyName = "Heti terem takarítás";
    private const int WeeksShown = 26;

    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly VerticalStackLayout _weeksHost = new() { Spacing = 2 };
    private readonly VerticalStackLayout _groupsHost = new() { Spacing = 4 };
    private readonly Label _weekLabel = new() { Text = "Válassz egy hetet a listából.", FontAttributes = FontAttributes.Bold };
    private readonly Label _statusLabel = new();
    private List<ServiceGroup> _groups = new();
    private List<CleaningAssignment> _assignments = new();
    private DutyType? _duty;
    /// <summary>
    /// Starts at the Monday of the current week and is kept across reloads, so the chosen week
    /// survives a refresh.
    /// </summary>
    private DateOnly _selectedWeek = WeekPublishState.MondayOf(DateOnly.FromDateTime(DateTime.Today));

    public TakaritasPage(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        Title = "Takarítás";
        var autoButton = new Button { Text = "Automatikus beosztás", HorizontalOptions = LayoutOptions.Start };
        autoButton.Clicked += OnAutoAssignClicked;
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16), Spacing = 10,
                Children = { autoButton, _weekLabel, _groupsHost, new Label { Text = "Hetek", FontAttributes = FontAttributes.Bold }, _weeksHost, _statusLabel }
            }
        };
    }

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
            // Only one name is requested, so element [0] is that duty type.
            _duty = (await FeladatokPage.EnsureDutyTypesAsync(repo, DutySection.Cleaning, DutyCategory.Cleaning, new[] { DutyName }))[0];
            _groups = (await repo.GetAllServiceGroupsAsync()).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            var first = WeekPublishState.MondayOf(DateOnly.FromDateTime(DateTime.Today));
            // Loads from 26 weeks back to 104 weeks ahead; GroupsOf reads only this cache, so
            // weeks outside the range look empty.
            _assignments = (await repo.GetCleaningAssignmentsInRangeAsync(first.AddDays(-7 * WeeksShown), first.AddDays(7 * 104)))
                .Where(a => a.DutyTypeId == _duty.Id).ToList();
            _weeksHost.Children.Clear();
            for (var week = first; week < first.AddDays(7 * WeeksShown); week = week.AddDays(7))
            {
                // A copy of the loop variable, so each button's handler selects its own week
                // instead of the loop's final value.
                var w = week;
                var button = new Button { Text = $"{WeekText(w)}: {GroupNames(w)}", HorizontalOptions = LayoutOptions.Fill };
                button.Clicked += (_, _) => SelectWeek(w);
                _weeksHost.Children.Add(button);
            }
            // Redraws the chosen week from the reloaded data, so its checkboxes match what was
            // saved.
            SelectWeek(_selectedWeek);
            if (_groups.Count == 0) _statusLabel.Text = "Nincs szántóföldi csoport: előbb vegyél fel csoportokat.";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Hiba: " + ex.Message;
        }
    }

    private static string WeekText(DateOnly monday) => monday.ToString("yyyy.MM.dd.", CultureInfo.InvariantCulture) + " hét";

    /// <summary>
    /// Reads the in-memory cache only, not the repository.
    /// </summary>
    private List<Guid> GroupsOf(DateOnly week) => _assignments.Where(a => a.WeekStart == week).Select(a => a.ServiceGroupId).ToList();

    private string GroupNames(DateOnly week)
    {
        var ids = GroupsOf(week);
        // Names follow _groups order; ids with no matching group are skipped.
        return ids.Count == 0 ? "—" : string.Join(", ", _groups.Where(g => ids.Contains(g.Id)).Select(g => g.Name));
    }

    /// <summary>A hét csoportjai jelölőnégyzetekkel; minden változás azonnal mentődik.</summary>
    private void SelectWeek(DateOnly week)
    {
        _selectedWeek = week;
        _weekLabel.Text = WeekText(week) + " – takarító csoportok";
        _groupsHost.Children.Clear();
        var selected = GroupsOf(week);
        foreach (var group in _groups)
        {
            var check = new CheckBox { IsChecked = selected.Contains(group.Id) };
            var g = group;
            check.CheckedChanged += async (_, e) =>
            {
                // Rebuilds the week's full set: this group is removed and added back only if now
                // checked, since the repository call receives the whole list for the week.
                var ids = GroupsOf(week).Where(id => id != g.Id).ToList();
                if (e.Value) ids.Add(g.Id);
                await SaveWeekAsync(week, ids);
                // The reload rebuilds the week list and this panel, so every toggle redraws the
                // checkboxes.
                await LoadAsync();
            };
            _groupsHost.Children.Add(new HorizontalStackLayout { Spacing = 6, Children = { check, new Label { Text = group.Name, VerticalOptions = LayoutOptions.Center } } });
        }
    }

    private async Task SaveWeekAsync(DateOnly week, IReadOnlyList<Guid> groupIds)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SetCleaningGroupsAsync(week, _duty!.Id, groupIds, DateTimeOffset.UtcNow, Guid.Empty);
    }

    /// <summary>
    /// A csoportok körbe-forognak a kiválasztott héttől előre; megtartáskor a már beosztott hetek
    /// maradnak, és a forgás az utolsó csoportjuk után folytatódik.
    /// </summary>
    private async void OnAutoAssignClicked(object? sender, EventArgs e)
    {
        if (_duty is null || _groups.Count == 0)
        {
            await DisplayAlert("Automatikus beosztás", "Nincs szántóföldi csoport.", "OK");
            return;
        }
        // The dialog returns null when cancelled.
        var result = await new CleaningAutoAssignPage(_groups.Count, 12, 2).ShowAsync(Navigation);
        if (result is null) return;
        try
        {
            // next is the index into _groups where the rotation continues.
            var next = 0;
            var filled = 0;
            for (var i = 0; i < result.Weeks; i++)
            {
                var week = _selectedWeek.AddDays(7 * i);
                var existing = GroupsOf(week);
                if (result.KeepExisting && existing.Count > 0)
                {
                    // A kept week moves the rotation past its last group in name order: with 4
                    // groups and indices 1 and 2 used, next becomes 3.
                    var last = _groups.FindLastIndex(g => existing.Contains(g.Id));
                    if (last >= 0) next = (last + 1) % _groups.Count;
                    continue;
                }
                // Takes PerWeek groups in a ring: with 5 groups, next = 4 and PerWeek = 2, indices
                // 4 and 0 are used and next becomes 1.
                var ids = Enumerable.Range(0, result.PerWeek).Select(k => _groups[(next + k) % _groups.Count].Id).ToList();
                next = (next + result.PerWeek) % _groups.Count;
                await SaveWeekAsync(week, ids);
                filled++;
            }
            // The cache isn't updated inside the loop, so one reload at the end brings in all
            // saved weeks.
            await LoadAsync();
            _statusLabel.Text = $"{filled} hét automatikusan beosztva.";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Hiba: " + ex.Message;
        }
    }
}
