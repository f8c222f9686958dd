namespace Congregation.Core.Sync;

public static class PresenceCopy
{
    public static string RelativeText(DateTimeOffset value, DateTimeOffset now)
    {
        // Truncated to whole seconds; a future value gives a negative count and reads "agora".
        var seconds = (long)(now - value).TotalSeconds;
        // Up to 15 seconds counts as now.
        if (seconds <= 15) return "agora";
        if (seconds < 60) return "ha " + seconds + "s";
        // Integer division, e.g. 150 s gives 2 min and 7200 s gives 2h.
        var minutes = seconds / 60;
        if (minutes < 60) return "ha " + minutes + " min";
        var hours = minutes / 60;
        return "ha " + hours + "h";
    }

    public static string Names(IEnumerable<PresentPerson> people) => string.Join(", ", people.Select(p => p.Name));

    /// <summary>One line of the online list: a pencil for editors, then the page they are on.</summary>
    public static string Describe(PresentPerson p)
    {
        string who = p.Editing ? "✏️ " + p.Name : p.Name;
        return string.IsNullOrWhiteSpace(p.Page) ? who : who + " — " + p.Page;
    }

    /// <summary>Someone else is editing the given page.</summary>
    public static bool IsEditingHere(IReadOnlyList<PresentPerson> others, string page) =>
        others.Any(o => o.Editing && IsOn(o, page));

    /// <summary>Someone else has the given page open.</summary>
    public static bool IsSamePageConflict(IReadOnlyList<PresentPerson> others, string page) =>
        others.Any(o => IsOn(o, page));

    /// <summary>The conflict bar's text: editors here first, then viewers here, else who is online.</summary>
    public static string Banner(IReadOnlyList<PresentPerson> others, string page)
    {
        var here = others.Where(o => IsOn(o, page)).ToList();
        var editing = here.Where(o => o.Editing).ToList();
        if (editing.Count > 0)
            return $"⚠️ {Names(editing)} épp szerkeszti ezt az oldalt — egyeztessetek, hogy ne írjátok felül egymás módosításait!";
        if (here.Count > 0)
            return $"👀 {Names(here)} is ezt az oldalt nézi.";
        return $"🟢 Online: {Names(others)}";
    }

    private static bool IsOn(PresentPerson p, string page) => !string.IsNullOrWhiteSpace(p.Page) && p.Page == page;
}
