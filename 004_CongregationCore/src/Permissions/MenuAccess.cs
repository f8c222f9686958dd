using Congregation.Core.Entities;

namespace Congregation.Core.Permissions;

/// <summary>
/// One person's access per menu key. Admins may do everything; other people get the stored level,
/// or the catalog default for a controlled screen without one. Screens outside the catalog are
/// open, admin-only screens closed.
/// </summary>
public sealed class MenuAccess
{
    private readonly IReadOnlyDictionary<string, MenuAccessLevel> _levels;

    public MenuAccess(bool isAdmin, IReadOnlyDictionary<string, MenuAccessLevel> levels)
    {
        IsAdmin = isAdmin;
        _levels = levels;
    }

    public bool IsAdmin { get; }

    public static MenuAccess FullAccess() => new(true, new Dictionary<string, MenuAccessLevel>());

    /// <summary>Callers without a person are not locked out.</summary>
    public static MenuAccess FullAccessForServer() => FullAccess();

    public MenuAccessLevel LevelFor(string key)
    {
        if (IsAdmin) return MenuAccessLevel.Edit;
        if (_levels.TryGetValue(key, out var level)) return level;
        if (MenuCatalog.AdminOnly.Contains(key)) return MenuAccessLevel.None;
        return MenuCatalog.IsControlled(key) ? MenuCatalog.DefaultLevel : MenuAccessLevel.Edit;
    }

    public bool CanView(string key) => LevelFor(key) >= MenuAccessLevel.View;

    public bool CanEdit(string key) => LevelFor(key) >= MenuAccessLevel.Edit;

    public bool AnyControlledVisible() => IsAdmin || MenuCatalog.Controlled.Any(e => CanView(e.Key));

    /// <summary>True when any duty screen (key starting with "duty") may be edited.</summary>
    public bool HasAnyDutyEdit() =>
        IsAdmin || _levels.Any(kv => kv.Value >= MenuAccessLevel.Edit && kv.Key.StartsWith("duty", StringComparison.OrdinalIgnoreCase));
}
