// Stand-in for the Apple app bundles: the apps the host stand-in can start, by the name given on the command line.
using Microsoft.Maui.Hosting;

namespace MauiHost;

public static class HostApps
{
    /// <summary>App name → its own MauiProgram.CreateMauiApp. A new app is one line here (and a ProjectReference).</summary>
    public static readonly Dictionary<string, Func<MauiApp>> All = new(StringComparer.OrdinalIgnoreCase)
    {
        ["fieldservice"] = Congregation.FieldService.MauiProgram.CreateMauiApp,
        ["congregation"] = Congregation.App.MauiProgram.CreateMauiApp,
    };
}
