/*
 * Loads a person's global permission grant and duty-category grants from the repository and wraps
 * both in a PersonPermissions object. The admin and sharing-administrator flags come from the
 * global grant alone, so a person without one reads false for both.
 */
using System.Collections.Generic;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Permissions;

public sealed class PermissionService
{
    private readonly ICongregationRepository _repository;
    public PermissionService(ICongregationRepository repository) => _repository = repository;

    public async Task<PersonPermissions> GetPersonPermissionsAsync(
        Guid personId,
        CancellationToken cancellationToken = default)
    {
        // The two lookups run one after another, both under the caller's token;
        // ConfigureAwait(false) avoids resuming on the captured context.
        var global = await _repository.FindGlobalPermissionGrantAsync(personId, cancellationToken)
            .ConfigureAwait(false);
        var grants = await _repository.GetDutyCategoryPermissionsForPersonAsync(personId, cancellationToken)
            .ConfigureAwait(false);
        return new PersonPermissions(global, grants);
    }
}

/// <summary>
/// Holds the grants as loaded; without a global grant both flags read false.
/// </summary>
public sealed class PersonPermissions
{
    private readonly GlobalPermissionGrant? GlobalGrant;
    private readonly IReadOnlyList<DutyCategoryPermission> CategoryGrants;
    public PersonPermissions(
        GlobalPermissionGrant? globalGrant,
        IReadOnlyList<DutyCategoryPermission> categoryGrants)
    {
        GlobalGrant = globalGrant;
        CategoryGrants = categoryGrants;
    }
    /// <summary>
    /// A missing global grant yields false here instead of throwing.
    /// </summary>
    public bool IsAdmin => GlobalGrant?.IsAdmin ?? false;
    public bool IsSharingAdministrator => GlobalGrant?.IsSharingAdministrator ?? false;
}
