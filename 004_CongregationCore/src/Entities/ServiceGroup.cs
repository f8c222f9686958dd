/*
 * Records a field-service group's name, with an Id and creation time fixed at initialization and
 * an update time that can change.
 */
namespace Congregation.Core.Entities;

/// <summary>
/// A small field-service group.
/// </summary>
public sealed class ServiceGroup
{
    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required DateTimeOffset UpdatedAt { get; set; }
}
