namespace Congregation.Core.Scheduling;

public static class RoleRules
{
    static readonly HashSet<string> BrothersOnly;

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static RoleRules()
    {
    }
}
