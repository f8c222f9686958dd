using Congregation.Core.Entities;
using Congregation.Core.Permissions;
using Congregation.Core.Storage;

namespace Congregation.Core.Interchange;

/// <summary>
/// Holds import and export of people data; currently has no members.
/// </summary>
public static class PeopleInterchange
{
}
