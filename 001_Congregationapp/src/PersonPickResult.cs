/*
 * Immutable record carrying an optional person id, compared by value rather than by reference.
 */
namespace Congregation.App;

public sealed record PersonPickResult(
    Guid? PersonId);
