namespace Congregation.App;

/// <summary>
/// Display wrapper for a single outline in the study order list.
/// Carries the outline number and id alongside the title.
/// </summary>
public sealed record OutlineListItem(Guid Id, int Number, string NumberLabel, string Title);
