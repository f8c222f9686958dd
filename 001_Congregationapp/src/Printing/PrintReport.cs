namespace Congregation.App.Printing;

/// <summary>
/// One printable form.
/// </summary>
public sealed record PrintReport(
    string Id,
    string Title,
    string Group,
    bool Available,
    PrintOptionKind Options = PrintOptionKind.None,
    bool Landscape = false);
