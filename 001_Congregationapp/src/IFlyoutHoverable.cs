namespace Congregation.App;

/// <summary>
/// Menüelem, amelynek saját sorháttere és rámutatáskori háttere van.
/// </summary>
public interface IFlyoutHoverable
{
    /// <summary>
    /// Background of the row at rest; HoverBg replaces it under the pointer.
    /// </summary>
    Color RowBg { get; }
    Color HoverBg { get; }
}
