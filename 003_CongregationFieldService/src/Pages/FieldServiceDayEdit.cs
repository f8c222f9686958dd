namespace Congregation.FieldService.Pages;

using System;
using System.Threading.Tasks;
using Congregation.Core.Entities;

/// <summary>
/// One lunch break: which weekday and the reserved person (if any).
/// </summary>
public sealed class LunchEditor
{
    /// <summary>
    /// The picker callback receives a prompt and the current person, and yields the chosen person
    /// or null.
    /// </summary>
    public LunchEditor(DayOfWeek day, string label, Guid? personId,
        Func<Guid?, string> nameOf, Func<string, Guid?, Task<Guid?>> pick)
    {
        Day = day;
        PersonId = personId;
    }

    public DayOfWeek Day { get; }
    public Guid? PersonId { get; private set; }
}

/// <summary>
/// Edits one outreach slot: its day, who goes, with whom and which kind of outreach.
/// </summary>
public sealed class OutreachEditor
{
    /// <summary>
    /// Unset is listed last so the picker shows the concrete choices first; the list order is the
    /// picker index order.
    /// </summary>
    private static readonly CoOutreachWith[] Withs = { CoOutreachWith.Publisher, CoOutreachWith.Pioneer, CoOutreachWith.Unset };
    /// <summary>
    /// Same ordering rule as the companion list: concrete outreach kinds first, Unset last.
    /// </summary>
    private static readonly CoOutreachType[] Types = { CoOutreachType.Regular, CoOutreachType.InheritanceLetter, CoOutreachType.Unset };

    /// <summary>Raised when the remove button is pressed; the host drops this row.</summary>
    public event Action? RemoveRequested;

    /// <summary>
    /// Days pairs each weekday with its display label, so picker indexes map to this array's order.
    /// </summary>
    public OutreachEditor(CoOutreachSlot slot, (DayOfWeek Day, string Label)[] days,
        Func<Guid?, string> nameOf, Func<string, Guid?, Task<Guid?>> pickCompanion, Func<string, Guid?, Task<Guid?>> pickPerson)
    {
    }

    private void RefreshTargetVisibility()
    {
    }
}
