namespace Congregation.FieldService.Pages;

using System;
using System.Threading.Tasks;
using Congregation.Core.Entities;

/// <summary>
/// One field-service slot being edited: its weekday and its host.
/// </summary>
public sealed class SlotEditor
{
    /// <summary>
    /// The host picker yields null when cancelled; removable false means this editor offers no
    /// remove action.
    /// </summary>
    public SlotEditor(CoFieldServiceSlot slot,
        (DayOfWeek Day, string Label)[] weekdays, Func<Guid?, Task<(Guid? Id, bool IsKingdomHall, string LocationDisplay)?>> pickHost, bool removable = true)
    {
    }

    /// <summary>Shows where the host comes from – a kingdom hall or some other
    /// place – next to their name.</summary>
    public string HostLabel { get; set; } = "";
    /// <summary>
    /// Decides whether the host label names a kingdom hall or another place.
    /// </summary>
    private bool _hostIsKingdomHall;
    public bool HasHost { get; }

    /// <summary>Raised when the remove button is pressed; the host drops this editor and its
    /// sections from its own structures.</summary>
    public event Action? RemoveRequested;
}
