namespace Congregation.FieldService.Pages;

using System;
using System.Threading.Tasks;
using Congregation.Core.Entities;

/// <summary>
/// One lunch break: which weekday and the reserved person (if any).
/// </summary>
public sealed class LunchEditor
{
    private readonly Func<Guid?, string> _nameOf;
    private readonly Label _person = new() { VerticalOptions = LayoutOptions.Center };

    /// <summary>
    /// The picker callback receives a prompt and the current person, and yields the chosen person
    /// or null.
    /// </summary>
    public LunchEditor(DayOfWeek day, string label, Guid? personId,
        Func<Guid?, string> nameOf, Func<string, Guid?, Task<Guid?>> pick)
    {
        Day = day;
        PersonId = personId;
        _nameOf = nameOf;
        var choose = new Button { Text = "Ebéd: választás" };
        choose.Clicked += async (_, _) =>
        {
            PersonId = await pick($"Ebéd – {label}", PersonId);
            Refresh();
        };
        View = new HorizontalStackLayout { Spacing = 8, Children = { new Label { Text = label, VerticalOptions = LayoutOptions.Center }, _person, choose } };
        Refresh();
    }

    public DayOfWeek Day { get; }
    public Guid? PersonId { get; private set; }
    public View View { get; }

    public CoLunchSlot ToSlot() => new(Day, PersonId);

    private void Refresh() => _person.Text = PersonId is null ? "—" : _nameOf(PersonId);
}

/// <summary>
/// Edits one outreach slot: its day, who goes, with whom and which kind of outreach.
/// </summary>
public sealed class OutreachEditor
{
    /// <summary>
    /// The list order is the picker index order.
    /// </summary>
    private static readonly CoOutreachWith[] Withs = { CoOutreachWith.CircuitOverseer, CoOutreachWith.Spouse };
    private static readonly string[] WithLabels = { "a körzetfelvigyázóval", "a feleségével" };
    private static readonly CoOutreachType[] Types = { CoOutreachType.Pastoral, CoOutreachType.ReturnVisitBibleStudy };
    private static readonly string[] TypeLabels = { "pásztorlátogatás", "újralátogatás / tanulmányozás" };

    private DayOfWeek _day;
    private Guid? _companionId, _targetId;
    private readonly TimePicker _time = new();
    private readonly Picker _with = new(), _type = new();
    private readonly Button _target = new();

    /// <summary>Raised when the remove button is pressed; the host drops this row.</summary>
    public event Action? RemoveRequested;

    /// <summary>
    /// Days pairs each weekday with its display label, so picker indexes map to this array's order.
    /// </summary>
    public OutreachEditor(CoOutreachSlot slot, (DayOfWeek Day, string Label)[] days,
        Func<Guid?, string> nameOf, Func<string, Guid?, Task<Guid?>> pickCompanion, Func<string, Guid?, Task<Guid?>> pickPerson)
    {
        _day = slot.Day;
        _companionId = slot.CompanionId;
        _targetId = slot.TargetId;
        var day = new Picker { ItemsSource = days.Select(d => d.Label).ToList(), SelectedIndex = Array.FindIndex(days, d => d.Day == slot.Day) };
        day.SelectedIndexChanged += (_, _) => { if (day.SelectedIndex >= 0) _day = days[day.SelectedIndex].Day; };
        _time.Time = slot.Time.ToTimeSpan();
        _with.ItemsSource = WithLabels;
        _with.SelectedIndex = Math.Max(0, Array.IndexOf(Withs, slot.With));
        _type.ItemsSource = TypeLabels;
        _type.SelectedIndex = Math.Max(0, Array.IndexOf(Types, slot.Type));
        _type.SelectedIndexChanged += (_, _) => RefreshTargetVisibility();
        var companion = new Button();
        companion.Clicked += async (_, _) =>
        {
            _companionId = await pickCompanion("Ki megy vele?", _companionId);
            companion.Text = "Kísérő: " + (_companionId is null ? "—" : nameOf(_companionId));
        };
        companion.Text = "Kísérő: " + (_companionId is null ? "—" : nameOf(_companionId));
        _target.Clicked += async (_, _) =>
        {
            _targetId = await pickPerson("Kit látogatnak meg?", _targetId);
            _target.Text = "Meglátogatott: " + (_targetId is null ? "—" : nameOf(_targetId));
        };
        _target.Text = "Meglátogatott: " + (_targetId is null ? "—" : nameOf(_targetId));
        var remove = new Button { Text = "Kíséret törlése" };
        remove.Clicked += (_, _) => RemoveRequested?.Invoke();
        View = new VerticalStackLayout { Spacing = 4, Children = { day, _time, _with, _type, companion, _target, remove } };
        RefreshTargetVisibility();
    }

    public View View { get; }

    public CoOutreachSlot ToSlot()
    {
        var type = Types[Math.Max(0, _type.SelectedIndex)];
        return new(_day, TimeOnly.FromTimeSpan(_time.Time ?? default), Withs[Math.Max(0, _with.SelectedIndex)], type,
            _companionId, type == CoOutreachType.Pastoral ? _targetId : null);
    }

    /// <summary>Only a pastoral visit goes to a named person.</summary>
    private void RefreshTargetVisibility() => _target.IsVisible = _type.SelectedIndex <= 0;
}
