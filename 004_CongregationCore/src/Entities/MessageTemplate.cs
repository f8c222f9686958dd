namespace Congregation.Core.Entities;

/// <summary>
/// Vzor zpravy pro programova prirazeni: predmet + telo, v obou lze pouzit
/// zastupce (napr. <c>{{Jmeno}}</c>, <c>{{Datum}}</c>, <c>{{Ukol}}</c>),
/// ktere se nahradi konkretnimi hodnotami z programu daneho konkretniho
/// dne. Sada zastupcu je pevna v kodu (<see cref="Placeholders"/>).
/// </summary>
public sealed class MessageTemplate
{
    /// <summary>
    /// Placeholder keys appear in templates wrapped in double braces, so {{Jmeno}} matches the key
    /// Jmeno; renaming a key breaks saved templates that use it.
    /// </summary>
    public static readonly (string Key, string Label)[] Placeholders =
    [
        ("Jmeno", "Jméno příjemce"),
        ("Datum", "Datum dne"),
        ("Ukol", "Úkol příjemce (jednotný)"),
        ("Forma", "Způsob zapojení"),
        ("Zbor", "Název sboru"),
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
