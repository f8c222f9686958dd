/*
 * Shows which people have the mobile app installed and on which devices, built entirely in code
 * each time the page appears. LoadAsync reads people and install records from the repository,
 * reduces installs to one newest record per person, and fills three areas: a zebra-striped device
 * list, the statistics tiles and distribution bars from BuildStats, and the list of active people
 * with an email but no install. The row, tile and bar helpers are static and return finished
 * views. Theme colours are chosen while the views are built, so the page only restyles on a later
 * reload.
 */
using Congregation.Core.Storage;

namespace Congregation.App;

public partial class MobileAppDevicesPage : ContentPage
{
    private readonly Storage.CongregationRepositoryProvider _repositoryProvider;

    public MobileAppDevicesPage(Storage.CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
    }

    /// <summary>
    /// Runs the full reload on every appearance; because this is async void, any exception is
    /// caught here and shown in the summary label with the "Hiba: " prefix instead of escaping.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadAsync(); }
        catch (Exception ex) { SummaryLabel.Text = "Hiba: " + ex.Message; }
    }

    private async Task LoadAsync()
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var people = await repo.GetAllPeopleAsync();
        // ToDictionary throws if two people share an Id, which ends up in OnAppearing's error
        // text.
        var byId = people.ToDictionary(p => p.Id);
        // The raw list is kept because its count is the device total, while the grouped list
        // counts people.
        var all = (await repo.GetAllMobileAppInstallsAsync()).ToList();
        // Telepítések PersonId szerint: egy személy több eszközről is
        // jöhet, személyenként a legújabb last_seen értékű sor marad.
        var installs = all
            .GroupBy(i => i.PersonId)
            .Select(g => g.OrderByDescending(i => i.LastSeenUtc).First())
            .OrderByDescending(i => i.LastSeenUtc)
            .ToList();

        // Clearing first prevents rows from stacking up across repeated appearances.
        DevicesContainer.Children.Clear();
        if (installs.Count == 0)
        {
            DevicesContainer.Children.Add(new Label
            {
                Text = "Még senki nem telepítette a GatherFlow appot (vagy még nem szinkronizált ide).",
                FontSize = FontScale.Get(13),
                Margin = new Thickness(8, 12),
            });
        }
        else
        {
            // The counter drives striping: the second, fourth and later rows get shaded.
            int n = 0;
            foreach (var inst in installs)
            {
                // An install whose PersonId matches no loaded person still gets a row, labelled
                // "(ismeretlen)".
                string name = byId.TryGetValue(inst.PersonId, out var p)
                    ? p.DisplayName : "(ismeretlen)";
                DevicesContainer.Children.Add(DeviceRow(name, inst, n++ % 2 == 1));
            }
        }

        // For example, person A on two devices and B on one gives installs.Count 2 and all.Count
        // 3: "2 személy telepítette, 3 eszközön."
        SummaryLabel.Text = $"{installs.Count} személy telepítette, {all.Count} eszközön.";
        BuildStats(installs, all.Count, people);

        // Inverz lista: aktív személyek, akiknek van e-mailjük, de
        // nincs mobilapp-telepítésük.
        var installerIds = installs.Select(i => i.PersonId).ToHashSet();
        // Uses the same active-with-email rule as the adoption tile, so this list and that tile's
        // denominator draw from the same set of people.
        var notInstalled = people
            .Where(p => p.Status == Core.Entities.PersonStatus.Active
                        && !string.IsNullOrWhiteSpace(p.Email)
                        && !installerIds.Contains(p.Id))
            .OrderBy(p => p.DisplayName, StringComparer.CurrentCulture)
            .Select(p => p.DisplayName)
            .ToList();

        NotInstalledTitle.Text = $"Még nem telepítették ({notInstalled.Count})";
        // The 🎉 message appears only when the filtered list is empty.
        NotInstalledLabel.Text = notInstalled.Count == 0
            ? "Mindenki telepítette, akinél e-mail van megadva. 🎉"
            : string.Join(",  ", notInstalled);
    }

    /// <summary>
    /// Adoption statisztikák: 3 összesítő csempe (ki/összes, eszközök,
    /// aktív 7 nap) + verzió- és platform-eloszlás vizuális sávokkal.
    /// </summary>
    private void BuildStats(List<Core.Entities.MobileAppInstall> installs,
        int deviceTotal, IReadOnlyList<Core.Entities.Person> people)
    {
        // Clears the old stats and, when nobody has installed, leaves the area empty.
        StatsContainer.Children.Clear();
        if (installs.Count == 0) return;

        bool dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        int activeWithEmail = people.Count(p =>
            p.Status == Core.Entities.PersonStatus.Active && !string.IsNullOrWhiteSpace(p.Email));
        int installers = installs.Count;
        // P0 formats a whole percentage, e.g. 12 installers over 40 active people with email gives
        // 30 %; with no such people the tile shows a dash instead of dividing by zero.
        string adoption = activeWithEmail > 0
            ? $"{installers / (double)activeWithEmail:P0}" : "—";
        var now = DateTimeOffset.UtcNow;
        // Both activity counts use each person's newest record, so they count people rather than
        // devices; a timestamp in the future gives negative days and is counted as active.
        int active7 = installs.Count(i => (now - i.LastSeenUtc).TotalDays <= 7);
        int active30 = installs.Count(i => (now - i.LastSeenUtc).TotalDays <= 30);

        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        AddTile(grid, 0, "Telepítette", $"{installers}/{activeWithEmail}",
            $"aktív tag · {adoption}", dark);
        AddTile(grid, 1, "Eszköz", deviceTotal.ToString(), "összesen", dark);
        AddTile(grid, 2, "Aktív (7 nap)", active7.ToString(), $"30 nap: {active30}", dark);
        StatsContainer.Children.Add(grid);

        // Both distributions are built from the deduplicated list, so their percentages are shares
        // of people; blank values are grouped as "ismeretlen".
        StatsContainer.Children.Add(DistributionBlock("Verzió-eloszlás", installs,
            i => string.IsNullOrWhiteSpace(i.AppVersion) ? "ismeretlen" : i.AppVersion,
            dark, Color.FromArgb("#2E8B57")));
        StatsContainer.Children.Add(DistributionBlock("Platform", installs,
            i => string.IsNullOrWhiteSpace(i.Platform) ? "ismeretlen" : i.Platform,
            dark, Color.FromArgb(dark ? "#7FC3DF" : "#14607F")));
    }

    /// <summary>
    /// Builds a bordered card with a small caption, a large bold value and a small sub-line, and
    /// places it in the given column of the three-column tile grid.
    /// </summary>
    private static void AddTile(Grid grid, int col, string caption, string value,
        string sub, bool dark)
    {
        var inner = new VerticalStackLayout { Spacing = 2, Padding = new Thickness(12, 10) };
        inner.Children.Add(new Label
        {
            Text = caption, FontSize = FontScale.Get(11),
            TextColor = dark ? Color.FromArgb("#9AA7AE") : Color.FromArgb("#5B6B73")
        });
        inner.Children.Add(new Label
        {
            Text = value, FontSize = FontScale.Get(22), FontAttributes = FontAttributes.Bold,
            TextColor = dark ? Color.FromArgb("#7FC3DF") : Color.FromArgb("#14607F")
        });
        inner.Children.Add(new Label
        {
            Text = sub, FontSize = FontScale.Get(11),
            TextColor = dark ? Color.FromArgb("#9AA7AE") : Color.FromArgb("#5B6B73")
        });
        var card = new Border
        {
            Stroke = Color.FromArgb(dark ? "#2A363C" : "#DCE6EC"), StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = dark ? Color.FromArgb("#171E22") : Colors.White,
            Padding = 0, Content = inner
        };
        Grid.SetColumn(card, col);
        grid.Children.Add(card);
    }

    /// <summary>
    /// Vízszintes sávdiagram: kategória | szín-sáv (arányos szélesség) | db · %.
    /// A végösszeg = a kapott telepítések száma.
    /// </summary>
    private static View DistributionBlock(string title, List<Core.Entities.MobileAppInstall> installs,
        Func<Core.Entities.MobileAppInstall, string> key, bool dark, Color barColor)
    {
        int total = installs.Count;
        // Sorted by count descending, with ties broken by name in the current culture so the order
        // stays stable.
        var groups = installs.GroupBy(key)
            .Select(g => (Name: g.Key, Count: g.Count()))
            .OrderByDescending(g => g.Count).ThenBy(g => g.Name, StringComparer.CurrentCulture)
            .ToList();

        var stack = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(12, 10) };
        stack.Children.Add(new Label { Text = title, FontSize = FontScale.Get(13), FontAttributes = FontAttributes.Bold });

        foreach (var grp in groups)
        {
            // The total > 0 check guards the division, although BuildStats never calls this with
            // an empty list.
            double frac = total > 0 ? grp.Count / (double)total : 0;
            // Szélességarány: belső Grid 2 oszlop (sáv / maradék).
            var bar = new Grid { HeightRequest = 16 };
            bar.BackgroundColor = dark ? Color.FromArgb("#232D33") : Color.FromArgb("#EEF3F6");
            // The two star columns split the bar in the ratio count : remainder, e.g. 3 of 4 gives
            // 3* and 1*, so the fill covers 75 %. The 0.0001 floor keeps a weight above zero when
            // a group holds every install, which makes the fill take almost the whole width.
            bar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(0.0001, grp.Count), GridUnitType.Star)));
            bar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(0.0001, total - grp.Count), GridUnitType.Star)));
            var fill = new BoxView { Color = barColor, CornerRadius = 3 };
            // With no column set, the fill sits in column 0, the proportional part.
            bar.Children.Add(fill);

            var row = new Grid { ColumnSpacing = 8 };
            // Three columns: category name, bar, and the "count · percent" label.
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.1, GridUnitType.Star)));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.6, GridUnitType.Star)));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(0.9, GridUnitType.Star)));
            row.Children.Add(new Label { Text = grp.Name, FontSize = FontScale.Get(12), VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation });
            Grid.SetColumn(bar, 1);
            row.Children.Add(bar);
            var lbl = new Label { Text = $"{grp.Count} · {frac:P0}", FontSize = FontScale.Get(12), VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.End, TextColor = dark ? Color.FromArgb("#9AA7AE") : Color.FromArgb("#5B6B73") };
            Grid.SetColumn(lbl, 2);
            row.Children.Add(lbl);
            stack.Children.Add(row);
        }

        return new Border
        {
            Stroke = Color.FromArgb(dark ? "#2A363C" : "#DCE6EC"), StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = dark ? Color.FromArgb("#171E22") : Colors.White,
            Padding = 0, Content = stack
        };
    }

    private static View DeviceRow(string name, Core.Entities.MobileAppInstall inst, bool shade)
    {
        // Five columns: name, device model, system, app version and last-seen time; the stripe
        // colour depends on the theme at build time.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1.3, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.9, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.9, GridUnitType.Star))
            },
            Padding = new Thickness(8, 8),
            ColumnSpacing = 6,
            BackgroundColor = shade ? (Application.Current?.RequestedTheme == AppTheme.Dark
                ? Color.FromArgb("#1A2126") : Color.FromArgb("#F5F8FA")) : Colors.Transparent
        };
        string device = string.IsNullOrWhiteSpace(inst.DeviceModel) ? "—" : inst.DeviceModel;
        // Joins platform and OS version while skipping blanks, giving e.g. "Android 14" or just
        // the platform; if both are blank, the next line shows a dash.
        string system = string.Join(" ", new[] { inst.Platform, inst.OsVersion }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (system.Length == 0) system = "—";
        AddCell(grid, 0, name, bold: true);
        AddCell(grid, 1, device);
        AddCell(grid, 2, system);
        AddCell(grid, 3, string.IsNullOrWhiteSpace(inst.AppVersion) ? "—" : inst.AppVersion);
        AddCell(grid, 4, RelativeTime(inst.LastSeenUtc));
        return grid;
    }

    /// <summary>
    /// Cells truncate at the tail so long values don't wrap and change row height.
    /// </summary>
    private static void AddCell(Grid grid, int col, string text, bool bold = false)
    {
        var l = new Label
        {
            Text = text,
            FontSize = FontScale.Get(13),
            FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        Grid.SetColumn(l, col);
        grid.Children.Add(l);
    }

    private static string RelativeTime(DateTimeOffset whenUtc)
    {
        var diff = DateTimeOffset.UtcNow - whenUtc;
        // A last-seen time ahead of the local clock is clamped to zero, so it reads "most" and not
        // a negative age.
        if (diff < TimeSpan.Zero) diff = TimeSpan.Zero;
        if (diff.TotalMinutes < 1) return "most";
        // Each step truncates toward zero, e.g. 90 minutes fails the 60-minute test and gives
        // TotalHours 1.5, shown as "1 órája".
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} perce";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} órája";
        if (diff.TotalDays < 30) return $"{(int)diff.TotalDays} napja";
        // From 30 days on, the exact local date is shown instead of a relative age.
        return whenUtc.ToLocalTime().ToString("yyyy. MM. dd.");
    }
}
