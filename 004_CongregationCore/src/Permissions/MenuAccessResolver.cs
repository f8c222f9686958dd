/*
 * Works out a person's menu access from the repository in at most two lookups. No person id yields
 * the server's full access, and a global grant marked admin yields full access. Anyone else gets a
 * non-full MenuAccess keyed by each granted menu, and a repeated MenuKey makes ToDictionary throw.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Permissions;

public static class MenuAccessResolver
{
    public static async Task<MenuAccess> ResolveAsync(ICongregationRepository repo, Guid? personId, CancellationToken cancellationToken = default)
    {
        if (personId is null)
        {
            return MenuAccess.FullAccessForServer();
        }

        var global = await repo.FindGlobalPermissionGrantAsync(personId.Value, cancellationToken).ConfigureAwait(false);
        if (global?.IsAdmin == true)
        {
            return MenuAccess.FullAccess();
        }

        // Only people below complete access, or with no global grant record, reach the per-menu table.
        var menus = await repo.GetMenuPermissionsForPersonAsync(personId.Value, cancellationToken).ConfigureAwait(false);
        return new MenuAccess(false, menus.ToDictionary(m => m.MenuKey, m => m.Level));
    }
}
