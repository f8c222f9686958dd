using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Permissions;

/// <summary>A person's effective level on each controlled menu, as the shell applies it.</summary>
public static class AppointmentPermissions
{
    /// <summary>
    /// Every <see cref="MenuCatalog.Controlled"/> key with the level <see cref="MenuAccessResolver"/>
    /// gives the person: admins Edit, others their stored menu grants, else the catalog default.
    /// </summary>
    public static async Task<Dictionary<string, MenuAccessLevel>> EffectiveForPersonAsync(
        ICongregationRepository repo, Guid personId, CancellationToken cancellationToken = default)
    {
        var access = await MenuAccessResolver.ResolveAsync(repo, personId, cancellationToken).ConfigureAwait(false);
        return MenuCatalog.Controlled.ToDictionary(e => e.Key, e => access.LevelFor(e.Key));
    }
}
