/*
 * Sharing states; None is value 0, the default, separate from NotInvited.
 */
namespace Congregation.Core.Entities;

public enum SharingStatus
{
    None,
    NotInvited,
    Invited,
    Active,
    Revoked
}
