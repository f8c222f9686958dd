// Stand-in for the apps' Apple entry point (UIApplication.Main): `MauiHost APP [--data DIR]`, then commands on standard input.
using MauiHost;

var app = args.FirstOrDefault(a => !a.StartsWith("--"));
var dataIndex = Array.IndexOf(args, "--data");
if (app is null || !HostApps.All.ContainsKey(app))
{
    Console.Error.WriteLine($"usage: MauiHost {string.Join("|", HostApps.All.Keys)} [--data DIR]");
    return 2;
}
using var session = HostSession.Start(app, dataIndex >= 0 && dataIndex + 1 < args.Length ? args[dataIndex + 1] : null, Console.Out);
while (Console.ReadLine() is { } line)
{
    if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("//")) continue;
    if (Console.IsInputRedirected) Console.WriteLine("> " + line.Trim());
    session.Send(line);
    if (line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
}
return 0;
