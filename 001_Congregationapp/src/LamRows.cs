/*
 * Row models for the Life and Ministry editor: two immutable records for a month-grouped week
 * list, and a selector that picks a template by row type. The mutable part row raises change
 * notifications for its bindable editor fields. Its init-only properties are fixed when the row is
 * built, and only the notifying properties are meant to change afterwards.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>A week row of the Life and Ministry week list.</summary>
public sealed record LamWeekItem(DateOnly WeekStart, string Label, bool HasMeeting);

/// <summary>A month header row of the Life and Ministry week list.</summary>
public sealed record LamMonthHeader(int Year, int Month, string Title, bool IsExpanded);

/// <summary>Month headers get the month template, every other row the week template.</summary>
public sealed class LamRowTemplateSelector : DataTemplateSelector
{
    public DataTemplate? MonthTemplate { get; set; }
    public DataTemplate? WeekTemplate { get; set; }

    /// <summary>
    /// Anything that is not a month header gets WeekTemplate, and the ! relies on both templates
    /// having been assigned.
    /// </summary>
    protected override DataTemplate OnSelectTemplate(object item, BindableObject container) =>
        (item is LamMonthHeader ? MonthTemplate : WeekTemplate)!;
}

/// <summary>One part of a Life and Ministry meeting as the editor shows it.</summary>
public sealed class LamPartRow : INotifyPropertyChanged
{
    private string _titleText = "", _assigneeName = "", _assistantName = "";
    private bool _isLocalNeeds;
    private int _localNeedsIndex, _taskIndex;

    public event PropertyChangedEventHandler? PropertyChanged;

    public required LifeAndMinistryPart Part { get; init; }
    public string NumberPrefix { get; init; } = "";
    public string Header { get; init; } = "";
    public bool Editable { get; init; }
    public IReadOnlyList<string>? TaskOptions { get; init; }
    public string MinutesLabel { get; init; } = "";
    /// <summary>
    /// Unlike the fields below, MinutesText has a plain setter and raises no change notification.
    /// </summary>
    public string MinutesText { get; set; } = "";
    public bool ShowAssistant { get; init; }
    public string AssistantLabel { get; init; } = "";
    public List<string> LocalNeedsOptions { get; init; } = new();

    public int TaskIndex { get => _taskIndex; set => Set(ref _taskIndex, value); }
    public string TitleText { get => _titleText; set => Set(ref _titleText, value); }
    /// <summary>
    /// This value is derived, so it has no setter of its own; IsLocalNeeds raises its change
    /// notification for it.
    /// </summary>
    public bool TitleVisible => Editable && !IsLocalNeeds;
    public bool IsLocalNeeds
    {
        get => _isLocalNeeds;
        // TitleVisible is announced only when IsLocalNeeds really changed value.
        set { if (Set(ref _isLocalNeeds, value)) OnChanged(nameof(TitleVisible)); }
    }
    public int LocalNeedsIndex { get => _localNeedsIndex; set => Set(ref _localNeedsIndex, value); }
    public string AssigneeName { get => _assigneeName; set => Set(ref _assigneeName, value); }
    public string AssistantName { get => _assistantName; set => Set(ref _assistantName, value); }

    /// <summary>
    /// Returns false and raises nothing when the new value equals the old one under default
    /// equality. CallerMemberName fills in the calling property's name.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnChanged(name);
        return true;
    }

    private void OnChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
