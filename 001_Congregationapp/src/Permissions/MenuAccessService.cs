/*
 * Chooses the menu access levels for the UI: while a role preview is active it replaces the
 * current user's real permissions. The preview lives in static properties, so every instance
 * shares it and it stays on until StopPreview clears it. Without a preview, the person id from
 * IdentityService and the repository are passed to the core resolver.
 */
using CoreMenuAccess = Congregation.Core.Permissions.MenuAccess;
using CoreMenuAccessResolver = Congregation.Core.Permissions.MenuAccessResolver;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Tasks = System.Threading.Tasks;
using Thread = System.Threading;

namespace Congregation.App.Permissions;

/// <summary>
/// A menük hozzáférési szintjeit adja a jelenlegi felhasználóhoz, vagy egy szerepkör
/// előnézetéhez, amíg az előnézet be van kapcsolva.
/// </summary>
public sealed class MenuAccessService
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly IdentityService _identity;

    public MenuAccessService(CongregationRepositoryProvider repositoryProvider, IdentityService identity)
    {
        _repositoryProvider = repositoryProvider;
        _identity = identity;
    }

    public static CoreMenuAccess? PreviewOverride { get; private set; }
    public static string? PreviewRoleName { get; private set; }
    /// <summary>
    /// Whether a preview is on depends only on the override object; PreviewRoleName is not
    /// consulted.
    /// </summary>
    public static bool IsPreviewing => PreviewOverride is not null;

    public static void StartPreview(string roleName, IReadOnlyDictionary<string, MenuAccessLevel> levels)
    {
        PreviewRoleName = roleName;
        // The override is built from the given levels, with false as the constructor's first
        // argument, and replaces any earlier preview.
        PreviewOverride = new CoreMenuAccess(false, levels);
    }

    public static void StopPreview()
    {
        PreviewOverride = null;
        PreviewRoleName = null;
    }

    /// <summary>
    /// Előnézet közben az előnézet szintjei, különben a saját személy jogosultságai.
    /// </summary>
    public async Tasks.Task<CoreMenuAccess> LoadCurrentAsync(Thread::CancellationToken cancellationToken = default)
    {
        // The preview is checked before any repository or identity work, so previewing triggers no
        // people lookup.
        if (PreviewOverride is { } preview)
        {
            return preview;
        }
        // A null id, which happens when the user is not found, is passed to the resolver
        // unchanged.
        var myId = await _identity.ResolveMyPersonIdAsync(cancellationToken).ConfigureAwait(false);
        var repo = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
        return await CoreMenuAccessResolver.ResolveAsync(repo, myId, cancellationToken).ConfigureAwait(false);
    }
}
