/*
 * A named territory category, with an id and who last changed it and when.
 */
namespace Congregation.Core.Entities;

public sealed class TerritoryCategory
{
    public required Guid Id { get; init; }

    public required string Name { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }

    public required Guid UpdatedBy { get; set; }
}
