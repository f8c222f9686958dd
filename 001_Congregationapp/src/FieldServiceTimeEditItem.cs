using System.ComponentModel;
using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>One row of the weekly field-service times editor: weekday, start time, groups.</summary>
public sealed class FieldServiceTimeEditItem : INotifyPropertyChanged
{
    /// <summary>The weekday picker's order, Monday first; index 6 is Sunday.</summary>
    public static readonly DayOfWeek[] DayByIndex =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
    ];

    private static readonly string[] Names = ["Hétfő", "Kedd", "Szerda", "Csütörtök", "Péntek", "Szombat", "Vasárnap"];

    private string _groupsLabel = "Csoportok…";

    /// <summary>A new row gets its own id, so saving it adds a time.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public bool IsExisting { get; init; }
    public int DayIndex { get; set; }
    public string TimeText { get; set; } = "";
    public string Location { get; set; } = "";
    public List<Guid> GroupIds { get; set; } = new();
    public IReadOnlyList<string> DayNames => Names;

    public string GroupsLabel
    {
        get => _groupsLabel;
        set
        {
            _groupsLabel = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GroupsLabel)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>The group names of a field-service time, in the groups' order.</summary>
public static class FieldServiceGroupLabel
{
    public static string Format(IReadOnlyList<Guid> ids, List<ServiceGroup> groups, Dictionary<Guid, string> names) =>
        string.Join(", ", groups.Where(g => ids.Contains(g.Id)).Select(g => names.GetValueOrDefault(g.Id, g.Name)));
}
