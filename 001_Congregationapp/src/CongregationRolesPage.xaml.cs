/*
 * Shows congregation roles in collapsible groups split across two columns. Each role gets three
 * pickers listing male people whose status is not Moved, and an optional title entry; every change
 * is written back to that role's assignment record at once. Data loads once, on the first
 * successful appearance: people and assignments are fetched, group headers are built, and the
 * first group is opened. A group's role rows are built the first time it opens. Only one group
 * stays open at a time. Picker index 0 is the "—" placeholder, and index n stands for `_males[n -
 * 1]`.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;

namespace Congregation.App;

public partial class CongregationRolesPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Keyed by RoleKey. `Get` adds records here on demand, so every edit changes the same instance
    /// that `Save` later sends to the repository.
    /// </summary>
    private readonly Dictionary<string, CongregationRoleAssignment> _assignments = new();
    /// <summary>
    /// The tuple is a value stored in the dictionary, so a plain bool could not be updated in
    /// place. The one-element array is a shared reference, which lets `ToggleGroup` mark a body as
    /// built.
    /// </summary>
    private readonly Dictionary<GroupDef, (Grid Header, VerticalStackLayout Body, bool[] Built)> _ui = new();
    private List<Person> _males = new();
    /// <summary>
    /// Holds only the placeholder until loading finishes. After that, position 0 always means an
    /// empty slot.
    /// </summary>
    private List<string> _pickerItems = new() { "—" };
    private GroupDef? _expanded;
    private bool _loaded;

    public CongregationRolesPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Stops a later appearance from reloading and rebuilding the page. The catch block resets
        // the flag, so a failed load is retried the next time the page appears.
        if (_loaded) return;
        _loaded = true;

        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var people = await repo.GetAllPeopleAsync();
            // This order must match `_pickerItems` exactly, because pickers store positions and
            // `IndexOfId`/`IdFromIndex` translate between positions and ids through `_males`.
            _males = people
                .Where(p => p.Gender == Gender.Male && p.Status != PersonStatus.Moved)
                .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            _pickerItems = new List<string> { "—" }
                .Concat(_males.Select(m => m.DisplayName)).ToList();

            var all = await repo.GetAllCongregationRoleAssignmentsAsync();
            // If two records share a RoleKey, the last one wins.
            foreach (var a in all) _assignments[a.RoleKey] = a;

            BuildHeaders();
            // `_expanded` is still null here, so `ToggleGroup` treats the group as closed and
            // opens it.
            ToggleGroup(Groups[0]); // első csoport induláskor kinyitva
        }
        catch (Exception ex)
        {
            _loaded = false;
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    private void BuildHeaders()
    {
        LeftColumn.Children.Clear();
        RightColumn.Children.Clear();
        _ui.Clear();

        foreach (var g in Groups)
        {
            var header = BuildHeader(g);
            var body = new VerticalStackLayout
            {
                Spacing = 2,
                IsVisible = false,
                Margin = new Thickness(2, 0, 0, 8)
            };
            var card = new VerticalStackLayout { Spacing = 2 };
            card.Add(header);
            card.Add(body);
            (g.Right ? RightColumn : LeftColumn).Children.Add(card);
            // The flag starts false, so the body stays empty until the group is first opened.
            _ui[g] = (header, body, new bool[1]);
        }
    }

    private Grid BuildHeader(GroupDef g)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8,
            Padding = new Thickness(0, 8)
        };
        grid.Add(new Label { Text = g.Icon, FontSize = FontScale.Get(20), VerticalOptions = LayoutOptions.Center });
        var title = new Label
        {
            Text = g.Title,
            FontAttributes = FontAttributes.Bold,
            FontSize = FontScale.Get(16),
            TextColor = Color.FromArgb("#1565C0"),
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        Grid.SetColumn(title, 1);
        grid.Add(title);
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => ToggleGroup(g);
        grid.GestureRecognizers.Add(tap);
        return grid;
    }

    private void ToggleGroup(GroupDef g)
    {
        // Tapping the open group again closes it. Tapping any other group opens that one and
        // closes the rest.
        var open = _expanded != g;
        // a többit bezárjuk
        foreach (var (key, ui) in _ui)
            if (key != g && ui.Body.IsVisible) ui.Body.IsVisible = false;

        _expanded = open ? g : null;
        var (_, body, built) = _ui[g];
        // Rows are built only once. Later openings just show the existing views, so the pickers
        // and entries keep their state.
        if (open && !built[0])
        {
            foreach (var role in g.Roles) body.Add(BuildRole(role));
            built[0] = true;
        }
        body.IsVisible = open;
    }

    private View BuildRole(RoleDef role)
    {
        var card = new VerticalStackLayout { Spacing = 2, Margin = new Thickness(0, 4, 0, 12) };
        if (role.Custom)
        {
            var entry = new Entry
            {
                Placeholder = "Feladat megnevezése",
                FontSize = FontScale.Get(13),
                Text = Get(role.Key).CustomTitle ?? string.Empty
            };
            entry.TextChanged += (_, e) =>
            {
                var a = Get(role.Key);
                // Blank or whitespace-only text stores null, and anything else is trimmed. Each
                // keystroke triggers its own save.
                a.CustomTitle = string.IsNullOrWhiteSpace(e.NewTextValue) ? null : e.NewTextValue.Trim();
                Save(a);
            };
            card.Add(entry);
        }
        else
        {
            card.Add(new Label
            {
                Text = role.Title,
                FontAttributes = FontAttributes.Bold,
                FontSize = FontScale.Get(13),
                LineBreakMode = LineBreakMode.WordWrap
            });
        }

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 12
        };
        for (var i = 0; i < 3; i++)
        {
            var col = new VerticalStackLayout { Spacing = 1 };
            col.Add(MakePicker(role.Key, i));
            // Slot 0 never gets the helper label. Committee roles leave it off slots 1 and 2 as
            // well, because all three members are equal.
            if (!role.Committee && i > 0)
                col.Add(new Label { Text = "(Segítő)", FontSize = FontScale.Get(11), TextColor = Colors.Gray, HorizontalTextAlignment = TextAlignment.Center });
            Grid.SetColumn(col, i);
            grid.Add(col);
        }
        card.Add(grid);
        return card;
    }

    private Picker MakePicker(string roleKey, int slot)
    {
        // A missing id, or an id not in `_males` (for example a person who has moved), maps to
        // index 0 and shows "—".
        var idx = IndexOfId(SlotId(Get(roleKey), slot));
        var picker = new Picker { ItemsSource = _pickerItems, FontSize = FontScale.Get(13), SelectedIndex = idx };
        Style(picker, idx);
        // The handler is attached after `SelectedIndex` is set in the initializer, so building the
        // picker does not trigger a save.
        picker.SelectedIndexChanged += (_, _) =>
        {
            var a = Get(roleKey);
            // A cleared selection (-1) or the placeholder (0) stores null in the slot.
            SetSlot(a, slot, IdFromIndex(picker.SelectedIndex));
            Save(a);
            Style(picker, picker.SelectedIndex);
        };
        return picker;
    }

    private static readonly Color FilledColor = Color.FromArgb("#BBDEFB");
    private static readonly Color EmptyColor = Color.FromArgb("#FFF9C4");

    private static void Style(Picker picker, int index)
    {
        // Index 0 and -1 both count as empty.
        picker.BackgroundColor = index > 0 ? FilledColor : EmptyColor;
    }

    /// <summary>
    /// The new record exists only in memory until a picker or entry change passes it to `Save`.
    /// </summary>
    private CongregationRoleAssignment Get(string roleKey)
    {
        if (!_assignments.TryGetValue(roleKey, out var a))
        {
            a = new CongregationRoleAssignment
            {
                RoleKey = roleKey,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty
            };
            _assignments[roleKey] = a;
        }
        return a;
    }

    /// <summary>
    /// This is async void, so callers do not wait for it and saves can overlap. Errors are
    /// shown as an alert.
    /// </summary>
    private async void Save(CongregationRoleAssignment a)
    {
        // The timestamp is set on the shared instance before any await, so the record carries it
        // even while an earlier save is still in flight.
        a.UpdatedAt = DateTimeOffset.UtcNow;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveCongregationRoleAssignmentAsync(a);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", $"A módosítás mentése nem sikerült: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Slot 0 is the main person and slot 1 the first helper. Any other slot number falls through
    /// to the second helper, matching `SetSlot`.
    /// </summary>
    private static Guid? SlotId(CongregationRoleAssignment a, int slot) => slot switch
    {
        0 => a.PersonId,
        1 => a.Helper1Id,
        _ => a.Helper2Id
    };

    private static void SetSlot(CongregationRoleAssignment a, int slot, Guid? id)
    {
        switch (slot)
        {
            case 0: a.PersonId = id; break;
            case 1: a.Helper1Id = id; break;
            default: a.Helper2Id = id; break;
        }
    }

    private int IndexOfId(Guid? id)
    {
        // A null id returns the placeholder index.
        if (id is not { } guid) return 0;
        var i = _males.FindIndex(p => p.Id == guid);
        // Shifted by one for the placeholder. For example, a person at `_males[2]` becomes picker
        // index 3.
        return i < 0 ? 0 : i + 1;
    }

    private Guid? IdFromIndex(int index)
    {
        // This is the inverse of `IndexOfId`. Index 3 returns `_males[2].Id`. Index 0, -1 or a
        // position past the list returns null.
        return index >= 1 && index - 1 < _males.Count ? _males[index - 1].Id : null;
    }

    /// <summary>
    /// Committee suppresses the helper labels. Custom replaces the fixed title with an editable
    /// entry stored in CustomTitle.
    /// </summary>
    private sealed record RoleDef(string Key, string Title, bool Committee = false, bool Custom = false);

    private sealed record GroupDef(string Title, string Icon, bool Right, IReadOnlyList<RoleDef> Roles);

    /// <summary>
    /// The first entry is opened on load. Right chooses the column for each group. Keys are the
    /// lookup keys for stored assignments, so changing one disconnects previously saved data for
    /// that role.
    /// </summary>
    private static readonly GroupDef[] Groups =
    {
        new("Vének Testületének Koordinátora", "🧑‍⚖️", false, new[]
        {
            new RoleDef("VTK.Coordinator", "Vének Testületének Koordinátora"),
            new RoleDef("VTK.PublicTalks", "Nyilvános előadások koordinátora"),
            new RoleDef("VTK.Attendant", "Rendezésszolga"),
            new RoleDef("VTK.AudioVideo", "Hang- és videótechnika koordinátor")
        }),
        new("Titkár", "🪪", false, new[]
        {
            new RoleDef("SEC.Secretary", "Titkár"),
            new RoleDef("SEC.Reports", "Jelentésszolga"),
            new RoleDef("SEC.Accounts", "Könyvelésszolga")
        }),
        new("Szolgálatfelvigyázó", "🚪", false, new[]
        {
            new RoleDef("SVC.Overseer", "Szolgálatfelvigyázó"),
            new RoleDef("SVC.Literature", "Irodalomszolga"),
            new RoleDef("SVC.Territory", "Területszolga")
        }),
        new("Összejövetelek", "💬", true, new[]
        {
            new RoleDef("MTG.LamOverseer", "Életünk és szolgálatunk összejövetel felvigyázója"),
            new RoleDef("MTG.Counselor", "Segítő tanácsadó"),
            new RoleDef("MTG.Watchtower", "Őrtorony-tanulmányozás-vezető")
        }),
        new("Királyságterem", "🏠", true, new[]
        {
            new RoleDef("KH.Committee", "Királyságterem fenntartási bizottsága", Committee: true),
            new RoleDef("KH.Maintenance", "Karbantartási koordinátor"),
            new RoleDef("KH.Cleaning", "Takarítási koordinátor")
        }),
        new("Egyedi", "⚙️", true, new[]
        {
            new RoleDef("Custom.1", "", Custom: true),
            new RoleDef("Custom.2", "", Custom: true),
            new RoleDef("Custom.3", "", Custom: true)
        })
    };
}
