/*
 * The two CoOutreach types; Pastoral is value 0 and so the default.
 */
namespace Congregation.Core.Entities;

public enum CoOutreachType
{
    Pastoral,
    ReturnVisitBibleStudy,
}
