using System.ComponentModel;
using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>
/// A single slot-template row in the edit sheet. Bindable (INotifyPropertyChanged) so
/// a CheckBox toggle / picker change is reflected directly on the object — the page then
/// reads the authoritative state at save time.
/// </summary>
public sealed class SlotTemplateEditItem : INotifyPropertyChanged
{
    public required Guid Id { get; init; }

    public required Guid DutyTypeId { get; init; }
    public required string DutyTypeName { get; init; }

    private int _cadenceIndex; // 0 = Weekly, 1 = NthWeekOfMonth

    public int CadenceIndex
    {
        get => _cadenceIndex;
        set
        {
            // The equality check keeps the setter from raising PropertyChanged when the value is
            // unchanged, so a binding echoing the same value back does not notify again.
            if (_cadenceIndex == value) return;
            _cadenceIndex = value;
            OnPropertyChanged();
            // IsNthWeek is computed and has no setter, so this call is its only change
            // notification; anything else that writes _cadenceIndex must raise it too.
            OnPropertyChanged(nameof(IsNthWeek)); // drives the visibility of WeekOfMonthIndex's row
        }
    }

    /// <summary>Whether the week-of-month picker row is visible (true only for NthWeekOfMonth cadence).</summary>
    public bool IsNthWeek => _cadenceIndex == 1;

    /// <summary>
    /// When FromTemplate builds a row, a missing week maps to 0, and week 7 clamps to 4.
    /// </summary>
    private int _weekOfMonthIndex; // 0 = "1st" ... 4 = "5th" (index+1 for NthWeekOfMonth)

    public int WeekOfMonthIndex
    {
        get => _weekOfMonthIndex;
        set
        {
            if (_weekOfMonthIndex == value) return;
            _weekOfMonthIndex = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// New rows start active.
    /// </summary>
    private bool _isActive = true;

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            _isActive = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Builds an edit item from an existing (fetched) template.</summary>
    public static SlotTemplateEditItem FromTemplate(SlotTemplate template, string dutyTypeName) => new()
    {
        Id = template.Id,
        DutyTypeId = template.DutyTypeId,
        DutyTypeName = dutyTypeName,
        CadenceIndex = template.Cadence.Kind == CadenceKind.NthWeekOfMonth ? 1 : 0,
        WeekOfMonthIndex = Math.Clamp((template.Cadence.WeekOfMonth ?? 1) - 1, 0, 4),
        IsActive = template.IsActive,
    };
}
