using Congregation.Core.Entities;

namespace Congregation.Core.Scheduling;

public static class RoleRules
{
    static readonly HashSet<string> BrothersOnly;

    /// <summary>
    /// Every standard duty outside the hospitality (snack) section is a brother's duty.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static RoleRules()
    {
        BrothersOnly = StandardDutyCatalog.Items
            .Where(d => d.Section != DutySection.Snack)
            .Select(d => d.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>True when the duty name (trimmed, any case) belongs to brothers only.</summary>
    public static bool IsBrothersOnly(string dutyName) => BrothersOnly.Contains(dutyName.Trim());
}
