/*
 * Who a CoOutreach is with; CircuitOverseer is value 0 and so the default.
 */
namespace Congregation.Core.Entities;

public enum CoOutreachWith
{
    CircuitOverseer,
    Spouse,
}
