/*
 * Turns one restriction into display values once, at construction: the two dates become short-date
 * strings, and the row is flagged and tinted when today falls inside the range. No property
 * changes afterwards, so a row keeps the IsCurrent it was built with until it is created again.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.Graphics;

namespace Congregation.FieldService.Pages;

/// <summary>
/// One restriction in the unavailability list: the person, the inclusive date range,
/// the reason, and whether the range covers today.
/// </summary>
public sealed class UnavailabilityRow
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public UnavailabilityRow(Guid id, string personName, DateOnly start, DateOnly end, string reason, DateOnly today)
    {
        Id = id;
        PersonName = personName;
        Reason = reason;
        // The "d" format gives the current culture's short date pattern.
        StartLabel = start.ToString("d");
        EndLabel = end.ToString("d");
        // Both ends count: with start and end both on the 3rd, only the 3rd is current; if end is
        // before start, no day is.
        IsCurrent = today >= start && today <= end;
        RowBackground = IsCurrent ? Color.FromArgb("#FFF4D6") : Colors.Transparent;
    }

    public Guid Id { get; }

    public string PersonName
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public string Reason
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public string StartLabel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public string EndLabel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public bool IsCurrent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public Color RowBackground
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }
}
