using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>
/// The people list's filter (MainPage): search text and five pickers, each a token (a Core enum
/// member's name, or a circumstance) or null for "all".
/// </summary>
public sealed class PeopleFilter
{
    public string? SearchText { get; init; }
    public string? PrivilegeType { get; init; }
    public string? Gender { get; init; }
    public string? Pioneer { get; init; }
    public string? Status { get; init; }
    public string? SpecialRating { get; init; }
    /// <summary>Search the contact fields (e-mail, phones, address) as well as the names.</summary>
    public bool AllData { get; init; }

    public bool IsEmpty => string.IsNullOrWhiteSpace(SearchText) && PrivilegeType is null && Gender is null
        && Pioneer is null && Status is null && SpecialRating is null;

    public bool Matches(Person p)
    {
        if (PrivilegeType is not null && p.Privilege.ToString() != PrivilegeType) return false;
        if (Gender is not null && p.Gender.ToString() != Gender) return false;
        if (Pioneer is not null && p.PioneerStatus.ToString() != Pioneer) return false;
        if (Status is not null && p.Status.ToString() != Status) return false;
        if (SpecialRating is not null && !(SpecialRating switch
            {
                "Elderly" => p.IsElderly,
                "Child" => p.IsChild,
                "Deaf" => p.IsDeaf,
                "Blind" => p.IsBlind,
                "Imprisoned" => p.IsImprisoned,
                _ => true,
            })) return false;
        var q = SearchText?.Trim();
        if (string.IsNullOrEmpty(q)) return true;
        IEnumerable<string?> fields = [p.DisplayName, p.FullName, p.LastName, p.FirstName];
        if (AllData) fields = fields.Concat([p.Email, p.MobilePhone, p.PhoneNumber, p.Address]);
        return fields.Any(f => f?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true);
    }
}

/// <summary>One item of a people-list filter picker: the text shown and the filter token (null = all).</summary>
public sealed record FilterOption(string Label, string? Token)
{
    public override string ToString() => Label;

    public static readonly FilterOption[] Privileges =
    [
        new("Minden kiváltság", null), new("Nincs", nameof(CongregationPrivilege.None)),
        new("Kereszteletlen hírnök", nameof(CongregationPrivilege.UnbaptizedPublisher)),
        new("Hírnök", nameof(CongregationPrivilege.Publisher)),
        new("Kisegítőszolga", nameof(CongregationPrivilege.MinisterialServant)), new("Vén", nameof(CongregationPrivilege.Elder)),
    ];
    public static readonly FilterOption[] Genders =
        [new("Mindkét nem", null), new("Férfi", nameof(Core.Entities.Gender.Male)), new("Nő", nameof(Core.Entities.Gender.Female))];
    public static readonly FilterOption[] Pioneers =
    [
        new("Minden úttörő-státusz", null), new("Nem úttörő", nameof(PioneerStatus.None)),
        new("Folyamatos kisegítő úttörő", nameof(PioneerStatus.RegularAuxiliary)),
        new("Általános úttörő", nameof(PioneerStatus.Regular)), new("Különleges úttörő", nameof(PioneerStatus.Special)),
    ];
    public static readonly FilterOption[] Statuses =
    [
        new("Minden állapot", null), new("Aktív", nameof(PersonStatus.Active)),
        new("Inaktív", nameof(PersonStatus.Inactive)), new("Elköltözött", nameof(PersonStatus.Moved)),
    ];
    public static readonly FilterOption[] Specials =
    [
        new("Minden körülmény", null), new("Idős / Gyengélkedő", "Elderly"), new("Gyermek", "Child"),
        new("Siket", "Deaf"), new("Vak", "Blind"), new("Bebörtönzött", "Imprisoned"),
    ];
}

/// <summary>A row of the people list: the person's names and a status mark.</summary>
public sealed class PersonListItem(Person person)
{
    public Person Person { get; } = person;
    public string LastName => Person.LastName ?? Person.DisplayName;
    public string FirstName => Person.FirstName ?? "";
    /// <summary>Inactive and moved people are marked; active ones have no mark.</summary>
    public string IconGlyph => Person.Status switch { PersonStatus.Inactive => "⏸", PersonStatus.Moved => "→", _ => "" };
    public Color IconColor => Colors.Gray;
}
