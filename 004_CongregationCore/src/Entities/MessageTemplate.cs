namespace Congregation.Core.Entities;

/// <summary>
/// Vzor zpravy pro programova prirazeni: predmet + telo, v obou lze pouzit
/// zastupce (napr. <c>{nev}</c>, <c>{gyulekezet}</c>), ktere se pri odeslani
/// nahradi udaji prijemce. Sada zastupcu je pevna v kodu (<see cref="Placeholders"/>).
/// </summary>
public sealed class MessageTemplate
{
    /// <summary>
    /// Placeholder keys appear in templates as written, so {nev} matches the key {nev}; renaming a
    /// key breaks saved templates that use it.
    /// </summary>
    public static readonly (string Key, string Label)[] Placeholders =
    [
        ("{nev}", "a címzett neve"),
        ("{vezeteknev}", "vezetéknév"),
        ("{keresztnev}", "keresztnév"),
        ("{gyulekezet}", "a gyülekezet neve"),
        ("{felado}", "a feladó neve"),
        ("{gyulekezet_id}", "gyülekezeti azonosító"),
        ("{regio}", "régió"),
        ("{app_link}", "az app letöltési linkje"),
    ];

    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public string? Subject { get; set; }
    public string? Body { get; set; }
    /// <summary>
    /// SortOrder decides list order; ties are possible, since nothing here enforces unique values.
    /// </summary>
    public int SortOrder { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
