namespace Congregation.App;

/// <summary>A rail section of the shell's menu: its links and, optionally, the link it opens first.</summary>
public sealed record FlyoutSection(string Title, string Icon, List<FlyoutLink> Links, string? LandingRoute = null);

/// <summary>One submenu link: a shell route and its title.</summary>
public sealed record FlyoutLink(string Route, string Title);

/// <summary>A rail row: the section's icon and title, highlighted when selected.</summary>
public sealed class RailIcon : IFlyoutHoverable
{
    public FlyoutSection Section { get; init; } = null!;
    public bool IsSelected { get; init; }
    public string Icon => Section.Icon;
    public string Title => Section.Title;
    public Color RowBg => IsSelected ? Color.FromArgb("#1B5F93") : Colors.Transparent;
    public Color HoverBg => Color.FromArgb("#3D8FCB");
}

/// <summary>A submenu row: the link's title, highlighted when it is the page shown.</summary>
public sealed class FlyoutRow : IFlyoutHoverable
{
    public string Title { get; init; } = "";
    public string Route { get; init; } = "";
    public bool IsCurrent { get; init; }
    public Color RowBg => IsCurrent ? Color.FromArgb("#DCEBF7") : Colors.White;
    public Color HoverBg => Color.FromArgb("#EEF4FA");
}

/// <summary>The bars and the online badge the shell lays over a page, with the page's own content.</summary>
public sealed class Overlay
{
    public Grid Wrapper { get; init; } = null!;
    public View? Original { get; init; }
    public Grid ReadOnlyBar { get; init; } = null!;
    public Grid ConflictBar { get; init; } = null!;
    public Label ConflictLabel { get; init; } = null!;
    public Border Badge { get; init; } = null!;
    public Label BadgeLabel { get; init; } = null!;
}

public partial class AppShell
{
    /// <summary>The rail icon of each section: the fixed ones and MenuCatalog's.</summary>
    private static readonly Dictionary<string, string> SectionIcons = new()
    {
        ["Én"] = "👤",
        ["Beállítások"] = "🔧",
        ["Gyülekezet"] = "🏛",
        ["Programterv"] = "📅",
        ["Szántóföldi szolgálat"] = "🚶",
        ["Területek"] = "🗺",
        ["Mobil app"] = "📱",
        ["Nyomtatás"] = "🖨",
        ["Súgó"] = "❓",
    };
}
