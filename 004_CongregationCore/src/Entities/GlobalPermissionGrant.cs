/*
 * Gives one person app-wide administrator and sharing-administrator flags, both false by default,
 * and records who last changed them.
 */
namespace Congregation.Core.Entities;

public sealed class GlobalPermissionGrant
{
    /// <summary>
    /// Readonly and init-only, so a grant cannot be moved to another person after creation.
    /// </summary>
    private readonly Guid _personId;
    private bool _isAdmin;
    private bool _isSharingAdministrator;
    private DateTimeOffset _updatedAt;
    private Guid _updatedBy;

    public required Guid PersonId { get => _personId; init => _personId = value; }
    public bool IsAdmin { get => _isAdmin; set => _isAdmin = value; }
    public bool IsSharingAdministrator { get => _isSharingAdministrator; set => _isSharingAdministrator = value; }
    public required DateTimeOffset UpdatedAt { get => _updatedAt; set => _updatedAt = value; }
    public required Guid UpdatedBy { get => _updatedBy; set => _updatedBy = value; }
}
