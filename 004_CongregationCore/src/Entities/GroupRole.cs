/*
 * A person's role in a group; None is value 0, the default.
 */
namespace Congregation.Core.Entities;

public enum GroupRole
{
    None,
    Overseer,
    Assistant,
}
