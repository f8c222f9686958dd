namespace Congregation.Core.Storage;

/// <summary>Deterministic 72-person sample congregation profile for mobile testing/screenshots.</summary>
public static partial class SampleDataSeeder
{
    public const string CongregationName = "Minta gyülekezet";

    /// <summary>
    /// Namespace for Id(...); changing it changes every seeded id, so rows seeded before the change
    /// are no longer matched.
    /// </summary>
    private static readonly Guid Ns = new("b3f2a1c4-5d6e-7f80-9a1b-2c3d4e5f6a70");

    /// <summary>
    /// Stable entity ids created only by <see cref="SeedAsync"/>.
    /// </summary>
    private static readonly System.Lazy<HashSet<Guid>> SampleIds = new(() =>
    {
        // Every tag below must match a tag the seeder uses when it inserts rows, or that row's id
        // will be missing from SampleRowIds.
        var ids = new HashSet<Guid> { ProfileId };

        // Loop bounds must track PeopleCount, GroupCount and the fixed counts used when seeding; a
        // HashSet quietly drops a duplicate tag, so a clash shrinks the set instead of failing.
        for (int i = 0; i < PeopleCount; i++)
            ids.Add(Id("person", i));

        for (int i = 0; i < GroupCount; i++)
            ids.Add(Id("fsgroup", i));

        ids.Add(Id("sonq"));
        ids.Add(Id("sonq-null"));
        ids.Add(Id("slot0"));
        ids.Add(Id("slot2"));
        ids.Add(Id("slot0add"));
        ids.Add(Id("publicFreqSlot"));
        for (int i = 0; i < 6; i++)
            ids.Add(Id("lm", i));

        ids.Add(Id("otito-sun1"));
        ids.Add(Id("otito-sunpast"));
        ids.Add(Id("otito-satpast"));
        ids.Add(Id("otito-othermtg"));
        for (int i = 0; i < 3; i++)
            ids.Add(Id("otito", i));

        for (int i = 0; i < 5; i++)
            ids.Add(Id("speaker", i));

        for (int i = 0; i < 4; i++)
            ids.Add(Id("outline", i));

        for (int i = 0; i < 2; i++)
            ids.Add(Id("pubqueue", i));

        ids.Add(Id("circuitfwd-person"));
        ids.Add(Id("circuitfwd-fsgroup"));

        ids.Add(Id("polygon", 0));
        ids.Add(Id("polygon", 1));
        ids.Add(Id("polygon-nested"));
        ids.Add(Id("territory-map", 0));
        ids.Add(Id("territory-map", 1));

        return ids;
    });

    /// <summary>Profile entity id (same value as <see cref="CongregationProfile.Id"/> when seeded).</summary>
    public static Guid ProfileId
    {
        // NoInlining keeps the getter a real call; the value is fixed once at type initialization
        // from Id("profile"), so it never changes between runs.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get;
    } = Id("profile");

    /// <summary>All row ids created by <see cref="SeedAsync"/>.</summary>
    public static IReadOnlyCollection<Guid> SampleRowIds
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get;
    } = SampleIds.Value;

    /// <summary>
    /// Five weekly slots with no Friday or Sunday; each pairs a weekday with a local start time.
    /// </summary>
    public static readonly (System.DayOfWeek Day, TimeOnly Time)[] FieldServiceSeedSlots =
    [
        (System.DayOfWeek.Monday, new TimeOnly(9, 30)),
        (System.DayOfWeek.Tuesday, new TimeOnly(19, 0)),
        (System.DayOfWeek.Wednesday, new TimeOnly(10, 0)),
        (System.DayOfWeek.Thursday, new TimeOnly(19, 0)),
        (System.DayOfWeek.Saturday, new TimeOnly(9, 30)),
    ];

    /// <summary>
    /// Index-aligned with FieldServiceSeedSlots: entry i gives the meeting id for slot i, so both
    /// arrays must stay the same length and order.
    /// </summary>
    public static readonly Guid[] FieldServiceSeedMeetingTimeIds =
        new[] { "mtg-mon-0930", "mtg-tue-1900", "mtg-wed-1000", "mtg-thu-1900", "mtg-sat-0930" }
            .Select(Id)
            .ToArray();

    private static readonly string[] Surnames =
    [
        "Kovács", "Nagy", "Szabó", "Tóth", "Horváth", "Varga", "Kiss", "Molnár", "Németh", "Farkas",
        "Balogh", "Papp", "Takács", "Juhász", "Lakatos", "Mészáros", "Oláh", "Simon", "Rácz", "Fekete",
        "Jakab", "Bíró", "Fehér", "Szücs", "Kis", "Sándor", "Kocsis", "Máté", "Pál", "Szilágyi",
    ];

    private static readonly string[] MaleFirst =
    [
        "Attila", "Balázs", "Csaba", "Dávid", "Ádám", "Ferenc", "Gábor", "György", "Zoltán", "Imre",
        "János", "Károly", "László", "István", "Péter", "Sándor", "Tamás", "Tibor",
    ];

    private static readonly string[] FemaleFirst =
    [
        "Anna", "Éva", "Judit", "Katalin", "Mária", "Márta", "Erika", "Edit", "Ildikó", "Mónika",
        "Zsuzsanna", "Andrea", "Eszter", "Klára", "Orsolya", "Krisztina", "Réka",
    ];

    private static readonly string[] Streets =
    [
        "Ház utca 3x yolva", "Fő utca 12", "Kossuth utca 5", "Petőfi utca 8", "Rákóczi utca 21",
        "Dózsa György utca 7", "Táncsics utca 14", "Szabadság tér 2", "Bem József utca 6",
    ];

    /// <summary>220×150 PNG placeholder (base64) for territory-map seed rows.</summary>
    private const string SampleTerritoryMapPngBase64 =
        "iVBORw0KGgoAAAANSUhEUgAAANwAAACWCAIAAAA6+3HcAAADAklEQVR42u3dQY6CMBhAYY7NSTiON2Dv"
        + "CZoYNx5BExNiBIUSoD/wJV0yb5zypkPJg6nqpjaMUKMyBQYpDWOylLdHmjfaazv7axEQukFKBFIiIJAS"
        + "gZROBgIpEUhpKhFIiUBKUiKQEgGBlAikREAgJQIpTSUCKRFIaSoRSIlASlIikBIBIVvKF8swCg4rJYI/"
        + "3wgIpEQgpZOBQEoEUppKBFIikJKUCKREQCAlAikREEiJQEpTiUBKBFKaSgRSIpCSlAikREDYjZTN5d4f"
        + "uUd+fYZFmLlHdp+hyHfvPkMWk5QrnpXPz1DKifdnKGjkjCNJaZUaYQ7O5Ko/UXQpt396bfCsTDnMkUsd"
        + "6WnGkd/ss61SEa6M/fn+N0HFr7r6P8X2VwLbXxmT8uccnXOVCntlTMrzrlIx9++ktErFujImZbJKhboy"
        + "JmWySoW6MiZlskqFujImZbJKhboyJmWySoW6MialSkglpBKyf1cJqYRUQgeU0l3Gjb87KVVCKiGVkP27"
        + "SkglpBJSCdm/q4RUQiohlZC7jCohlZBKyP9m9IRhjCM9zagSUgmphOzfVUIqIZWQSsj+XSWkElIJqYTc"
        + "ZVQJqYRUQqRUCamEVEL276RUCamEVEL27yohlZBKSCXkLqN3CXmXkHcJeZeQu4wqIZWQSoiUVimVkErI"
        + "/l0lpBJSCamE7N9VQiohldBhn2b0hGHxIz3NqBJSCamE7N9VQiohlZBKSCWkElIJqYRUQu4yqoRUQioh"
        + "UlqlVEIqIft3lZBKSCWkErJ/VwmphFRCKiF3Gb1LyLuEvEvIu4TcZVQJqYTs30mpElIJqYTs31VCKiGV"
        + "kErI/l0lpBJSCR38aUbDCP2/GREQSIlASgQEUiKQ0slAICUCKU0lAikRSElKBFIiIJASgZQICKREIKWp"
        + "RCAlAilNJQIpEUhJSgRSIiCQEoGUTgaCpxkNTzP6/Ubw5xuBlKYSgZQICKREICUCAikRSGkqEUiJQEpT"
        + "iUBKBFKSEoGUCAikRNi7lIYRZJDSIKVhjI0nEoBuGvNFdycAAAAASUVORK5CYII=";

    /// <summary>
    /// Fixed person count; the people loop above depends on it, so changing it changes which ids
    /// are treated as sample rows.
    /// </summary>
    private const int PeopleCount = 72;
    private const int GroupCount = 5;
}
