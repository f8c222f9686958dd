namespace Congregation.Core.Entities;

/// <summary>
/// Pristup osoby ke konkretni polozce menu.
/// </summary>
public sealed class MenuPermission
{
    public required Guid PersonId { get; init; }
    /// <summary>
    /// PersonId and MenuKey are init-only, so changing a key means a new row; Level is the only
    /// editable field.
    /// </summary>
    public required string MenuKey { get; init; }
    public MenuAccessLevel Level { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
