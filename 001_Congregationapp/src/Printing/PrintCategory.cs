using System.Collections.Generic;
using Microsoft.Maui.Storage;

namespace Congregation.App.Printing;

/// <summary>
/// Describes a grouping of printable reports and the routes it can be opened from.
/// </summary>
public sealed record PrintCategory(
    string Key,
    string Title,
    IReadOnlyList<string> SourceRoutes,
    IReadOnlyList<PrintReport> Reports);
