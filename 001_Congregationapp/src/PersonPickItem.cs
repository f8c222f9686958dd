/*
 * Holds a person's id and display text, both of which must be set at creation and cannot change
 * afterwards.
 */
namespace Congregation.App;

public sealed class PersonPickItem
{
    public required Guid Id { get; init; }
    public required string Display { get; init; }
}
