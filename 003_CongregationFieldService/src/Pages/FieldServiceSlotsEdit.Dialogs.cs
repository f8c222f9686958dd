namespace Congregation.FieldService.Pages;

using System;
using System.Threading.Tasks;
using Congregation.Core.Entities;

/// <summary>
/// One field-service slot being edited: its weekday and its host.
/// </summary>
public sealed class SlotEditor
{
    private DayOfWeek _day;
    private Guid? _hostId;
    private readonly TimePicker _time = new();
    private readonly Button _host = new();

    /// <summary>
    /// The host picker yields null when cancelled; removable false means this editor offers no
    /// remove action.
    /// </summary>
    public SlotEditor(CoFieldServiceSlot slot,
        (DayOfWeek Day, string Label)[] weekdays, Func<Guid?, Task<(Guid? Id, bool IsKingdomHall, string LocationDisplay)?>> pickHost, bool removable = true)
    {
        _day = slot.Day;
        _hostId = slot.HostId;
        _hostIsKingdomHall = slot.HostIsKingdomHall;
        var day = new Picker { ItemsSource = weekdays.Select(d => d.Label).ToList(), SelectedIndex = Array.FindIndex(weekdays, d => d.Day == slot.Day) };
        day.SelectedIndexChanged += (_, _) => { if (day.SelectedIndex >= 0) _day = weekdays[day.SelectedIndex].Day; };
        _time.Time = slot.Time.ToTimeSpan();
        _host.Clicked += async (_, _) =>
        {
            if (await pickHost(_hostId) is not { } picked)
                return;
            _hostId = picked.Id;
            _hostIsKingdomHall = picked.IsKingdomHall;
            HostLabel = picked.LocationDisplay;
        };
        View = new VerticalStackLayout { Spacing = 4, Children = { day, _time, _host } };
        if (removable)
        {
            var remove = new Button { Text = "Alkalom törlése" };
            remove.Clicked += (_, _) => RemoveRequested?.Invoke();
            ((VerticalStackLayout)View).Children.Add(remove);
        }
        HostLabel = "";
    }

    /// <summary>Shows where the host comes from – a kingdom hall or some other
    /// place – next to their name.</summary>
    public string HostLabel
    {
        get;
        set
        {
            field = value;
            _host.Text = "Helyszín: " + (HasHost ? value : "—");
        }
    } = "";
    /// <summary>
    /// Decides whether the host label names a kingdom hall or another place.
    /// </summary>
    private bool _hostIsKingdomHall;
    public bool HasHost => _hostIsKingdomHall || _hostId is not null;

    public View View { get; }

    public CoFieldServiceSlot ToSlot() =>
        new(_day, TimeOnly.FromTimeSpan(_time.Time ?? default), _hostIsKingdomHall ? null : _hostId, _hostIsKingdomHall);

    /// <summary>Raised when the remove button is pressed; the host drops this editor and its
    /// sections from its own structures.</summary>
    public event Action? RemoveRequested;
}
