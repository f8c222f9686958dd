/*
 * Pioneer statuses from None, value 0 and the default, to Special, value 3.
 */
namespace Congregation.Core.Entities;

public enum PioneerStatus
{
    None,
    RegularAuxiliary,
    Regular,
    Special
}
