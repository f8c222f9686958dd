namespace Congregation.Core.Entities;

/// <summary>
/// The canonical numbered public discourse outline list. <see cref="Id"/>
/// is deterministic (derived from <see cref="Number"/>) so an imported backup can be merged
/// into an existing local file without duplicating outlines or breaking references from
/// <see cref="PublicTalkMeeting"/>.
/// </summary>
public sealed class PublicTalkOutline
{
    /// <summary>Deterministic from <see cref="Number"/> — see <c>IdMigrator.DeterministicOutlineGuid</c>.</summary>
    public required Guid Id { get; init; }

    /// <summary>
    /// Settable even though Id is derived from it, so changing Number after creation leaves Id
    /// pointing at the old number.
    /// </summary>
    public required int Number { get; set; }
    public required string Title { get; set; }
    /// <summary>
    /// An inactive outline remains a row, so meetings that reference it keep a valid OutlineId.
    /// </summary>
    public bool IsActive { get; set; }
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
