using System.Runtime.CompilerServices;

namespace Congregation.FieldService.Pages;

/// <summary>
/// One candidate in the person picker: a display line, an optional conflict note,
/// whether it is the current assignee, and the action to run when it is picked.
/// </summary>
public sealed class PersonPickRow
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PersonPickRow(Guid id, string label, string conflict, bool isCurrent)
    {
        Label = label;
        Conflict = conflict;
        // Both null and empty conflict text mean no conflict.
        HasConflict = !string.IsNullOrEmpty(conflict);
        IsCurrent = isCurrent;
    }

    public string Label
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public string Conflict
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public bool HasConflict
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public bool IsCurrent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>
    /// Write-only and set after construction; it stays null until assigned, so a row must be given
    /// its action before it can be picked.
    /// </summary>
    public Action<Guid> Pick
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => field = value;
    } = null!;
}
