using System.ComponentModel;
using System.Runtime.CompilerServices;
using Congregation.Core.Entities;
using Congregation.FieldService.Storage;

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
    /// new index is above zero, and the group itself is <see cref="GroupId"/>.
    /// </summary>
    private readonly Func<PersonRow, PersonRow.Field, bool, Task> _save = save;
    private readonly GroupCatalog _groups = groups;

    private bool _canHost = person.CanHostFieldService;
    private bool _isTechnician = eligibility.TechnicianIds.Contains(person.Id);
    private bool _isConductor = eligibility.ConductorIds.Contains(person.Id);
    private bool _isPublicWitnessing = eligibility.PublicWitnessingIds.Contains(person.Id);
    private bool _selected;
    private bool _isVisible = true;
    /// <summary>
    /// Starts from the catalog position of the stored group, so the first assignment through the
    /// setter with that same index saves nothing.
    /// </summary>
    private int _groupIndex = groups.IndexOf(person.ServiceGroupId);

    public Person Person { get; } = person;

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
    } = groups.Names;

    /// <summary>The chosen group; null for the "no group" choice.</summary>
    public Guid? GroupId => _groups.IdAt(_groupIndex);

    public int GroupIndex
    {
        get => _groupIndex;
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
        get => _canHost;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => Set(ref _canHost, value, Field.CanHost);
    }

    public bool IsTechnician
    {
        get => _isTechnician;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => Set(ref _isTechnician, value, Field.Technician);
    }

    public bool IsConductor
    {
        get => _isConductor;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => Set(ref _isConductor, value, Field.Conductor);
    }

    public bool IsPublicWitnessing
    {
        get => _isPublicWitnessing;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => Set(ref _isPublicWitnessing, value, Field.PublicWitnessing);
    }

    /// <summary>Checked for removal.</summary>
    public bool Selected
    {
        get => _selected;
        set { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
    }

    /// <summary>False while a search hides the row.</summary>
    public bool IsVisible
    {
        get => _isVisible;
        set { _isVisible = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private static string BuildAddress(Person person) => person.Address?.Trim() ?? "";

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
