using System.ComponentModel;
using System.Runtime.CompilerServices;
using Congregation.Core.Entities;
using Congregation.FieldService.Scheduling;
using Congregation.FieldService.Storage;
using Microsoft.Maui.Graphics;

namespace Congregation.FieldService.Pages;

/// <summary>
/// One publisher as a row of the group editor: the name, the address, the group and the
/// organizational toggles. Every change is handed to the save callback as it is made,
/// together with the field it touched and the new value.
/// </summary>
public sealed partial class PersonRow(
    Person person,
    FieldServiceEligibility eligibility,
    GroupCatalog groups,
    Func<PersonRow, PersonRow.Field, bool, Task> save) : INotifyPropertyChanged
{
    /// <summary>
    /// Receives the row, the field touched and a flag; for a group change the flag is whether the
    /// new index is above zero, not the index itself.
    /// </summary>
    private readonly Func<PersonRow, PersonRow.Field, bool, Task> _save = save;
    private readonly GroupCatalog _groups = groups;

    private bool _canHost = eligibility.CanHost;
    private bool _isTechnician = eligibility.Technician;
    private bool _isConductor = eligibility.Conductor;
    private bool _isPublicWitnessing = eligibility.PublicWitnessing;
    /// <summary>
    /// Starts from the catalog position of the stored group, so the first assignment through the
    /// setter with that same index saves nothing.
    /// </summary>
    private int _groupIndex = groups.IndexOf(person.GroupId);

    public string Name
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    } = person.FullName.Trim();

    /// <summary>
    /// Any status other than Active counts as idle.
    /// </summary>
    public bool IsIdle
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    } = person.Status != PersonStatus.Active;

    public string NameLabel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    } = person.FullName.Trim() + (person.Status == PersonStatus.Active ? "" : $" · {person.Status}");

    public string Address
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    } = BuildAddress(person);

    public List<string> GroupNames
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    } = groups.Names();

    public int GroupIndex
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            // Re-selecting the current group does not trigger a save.
            if (value == _groupIndex) return;
            _groupIndex = value;
            // Index zero reports false, so the first catalog entry is treated as no group. No
            // PropertyChanged is raised here, unlike the toggles.
            _ = _save(this, Field.Group, value > 0)
                .ContinueWith(t => { if (t.IsFaulted) _ = t.Exception; }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    public bool CanHost
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => Set(ref _canHost, value, Field.CanHost);
    }

    public bool IsTechnician
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => Set(ref _isTechnician, value, Field.Technician);
    }

    public bool IsConductor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => Set(ref _isConductor, value, Field.Conductor);
    }

    public bool IsPublicWitnessing
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => Set(ref _isPublicWitnessing, value, Field.PublicWitnessing);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Set(ref bool field, bool value, Field which, [CallerMemberName] string? propertyName = null)
    {
        // Unchanged values neither save nor notify, which stops binding echoes from writing twice.
        if (field == value) return;
        field = value;
        // The save is not awaited; reading the exception marks a failed save as observed so it is
        // not rethrown as unobserved, and the UI is not told of the failure.
        _ = _save(this, which, value)
            .ContinueWith(t => { if (t.IsFaulted) _ = t.Exception; }, TaskScheduler.FromCurrentSynchronizationContext());
        // Notification comes after the save starts, with the name of the calling property supplied
        // by CallerMemberName.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>The editable fields a save reports.</summary>
    public enum Field
    {
        CanHost,
        Technician,
        Conductor,
        PublicWitnessing,
        Group
    }
}
