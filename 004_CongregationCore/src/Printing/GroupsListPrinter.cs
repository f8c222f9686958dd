using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// The field-service groups list under its older report key: the same sheet as
/// <see cref="FieldServiceGroupsPrinter"/>, with the summary.
/// </summary>
public static class GroupsListPrinter
{
    public static Task<string> BuildHtmlAsync(ICongregationRepository repo, bool withPrivileges, bool includeInactive) =>
        FieldServiceGroupsPrinter.BuildHtmlAsync(repo, withPrivileges, withSummary: true, includeInactive);
}
