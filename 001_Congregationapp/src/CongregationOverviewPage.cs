/*
 * Each time the page appears, it rebuilds a text summary from the repository, then renders the
 * chosen week as HTML in a WebView. The summary covers people by status, privilege and pioneer
 * status, plus per-group member counts. The week is kept as its Monday in _monday. The arrow
 * buttons shift that by seven days and reload only the week part. A failure in either part raises
 * an alert without stopping the other.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Printing;

namespace Congregation.App;

/// <summary>
/// Gyülekezet áttekintése: the congregation at a glance (profile, people by status and privilege,
/// service groups with their members) and the chosen week's program, the same weekly overview the
/// print page's "Heti program áttekintő" prints.
/// </summary>
public class CongregationOverviewPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly VerticalStackLayout _summary = new() { Spacing = 4 };
    private readonly Label _weekLabel = new() { FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
    private readonly WebView _weekView = new() { HeightRequest = 700 };
    /// <summary>
    /// Starts at the Monday of today's week. OnAppearing does not reset it, so coming back to the
    /// page keeps the last week browsed.
    /// </summary>
    private DateOnly _monday = WeeklyProgramPrinter.MondayOf(DateOnly.FromDateTime(DateTime.Today));

    public CongregationOverviewPage(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        Title = "Gyülekezet áttekintése";
        var previous = new Button { Text = "◀" };
        previous.Clicked += async (_, _) => { _monday = _monday.AddDays(-7); await LoadWeekAsync(); };
        var next = new Button { Text = "▶" };
        next.Clicked += async (_, _) => { _monday = _monday.AddDays(7); await LoadWeekAsync(); };
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16),
                Spacing = 10,
                Children =
                {
                    _summary,
                    new HorizontalStackLayout { Spacing = 8, Children = { previous, _weekLabel, next } },
                    _weekView,
                },
            },
        };
    }

    /// <summary>
    /// async void override: an uncaught exception here would go unobserved by any caller, so both
    /// loads are guarded.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The summary is guarded on its own so the week still loads after a summary error.
        // LoadWeekAsync catches its own errors.
        try { await LoadSummaryAsync(); }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
        await LoadWeekAsync();
    }

    private async Task LoadSummaryAsync()
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var profile = await repo.GetCongregationProfileAsync();
        var people = await repo.GetAllPeopleAsync();
        var groups = await repo.GetAllServiceGroupsAsync();
        // Only active people feed the privilege, pioneer and group numbers. Inactive and moved
        // people appear only in the totals line.
        var active = people.Where(p => p.Status == PersonStatus.Active).ToList();
        int Count(Func<Person, bool> f) => active.Count(f);

        // Cleared before refilling, so repeated appearances do not stack lines.
        _summary.Clear();
        void Line(string text, bool bold = false) =>
            _summary.Add(new Label { Text = text, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, FontSize = FontScale.Get(bold ? 16 : 13) });
        // Without a stored profile, a generic heading is shown instead of name and number.
        Line(profile is null ? "Gyülekezet" : $"{profile.Name} ({profile.Number})", bold: true);
        Line($"Személyek: {active.Count} aktív, {people.Count(p => p.Status == PersonStatus.Inactive)} inaktív, {people.Count(p => p.Status == PersonStatus.Moved)} elköltözött");
        Line($"Vének: {Count(p => p.Privilege == CongregationPrivilege.Elder)}, kisegítőszolgák: {Count(p => p.Privilege == CongregationPrivilege.MinisterialServant)}, " +
             $"hírnökök: {Count(p => p.Privilege == CongregationPrivilege.Publisher)}, kereszteletlen hírnökök: {Count(p => p.Privilege == CongregationPrivilege.UnbaptizedPublisher)}");
        Line($"Általános úttörők: {Count(p => p.PioneerStatus == PioneerStatus.Regular)}, különleges úttörők: {Count(p => p.PioneerStatus == PioneerStatus.Special)}, " +
             $"folyamatos kisegítő úttörők: {Count(p => p.PioneerStatus == PioneerStatus.RegularAuxiliary)}");
        Line("Szántóföldi csoportok", bold: true);
        // Groups are listed by name, ignoring case under the current culture.
        foreach (var g in groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var members = active.Where(p => p.ServiceGroupId == g.Id).ToList();
            // The first active member with the Overseer role is named. If there is none, the
            // parenthetical is left off.
            var overseer = members.FirstOrDefault(p => p.GroupRole == GroupRole.Overseer);
            Line($"{g.Name}: {members.Count} fő" + (overseer is null ? "" : $" (felvigyázó: {overseer.DisplayName})"));
        }
        // Counts active people whose group id is null or matches none of the loaded groups.
        // Example: 10 active, 7 in listed groups, 2 with no id and 1 with an unknown id gives
        // "Csoport nélkül: 3 fő".
        var ungrouped = active.Count(p => p.ServiceGroupId is null || groups.All(g => g.Id != p.ServiceGroupId));
        if (ungrouped > 0) Line($"Csoport nélkül: {ungrouped} fő");
    }

    private async Task LoadWeekAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // The label is set before the HTML is built, so it shows the new week even if the
            // build fails.
            _weekLabel.Text = WeeklyProgramPrinter.WeekLabel(_monday);
            _weekView.Source = new HtmlWebViewSource
            {
                Html = await WeeklyOverviewPrinter.BuildHtmlAsync(repo, [_monday], withFieldService: true, withAddress: false, landscape: false),
            };
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }
}
