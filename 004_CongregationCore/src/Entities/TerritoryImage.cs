/*
 * Raw image bytes and an optional file name for a territory, keyed by TerritoryId, with a
 * last-change stamp.
 */
namespace Congregation.Core.Entities;

public sealed class TerritoryImage
{
    public required Guid TerritoryId { get; init; }

    public required byte[] Data { get; set; }

    public string? FileName { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }

    public required Guid UpdatedBy { get; set; }
}
