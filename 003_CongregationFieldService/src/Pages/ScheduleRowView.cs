using System.ComponentModel;
using System.Runtime.CompilerServices;
using Congregation.FieldService.Scheduling;
using Microsoft.Maui.Graphics;

namespace Congregation.FieldService.Pages;

/// <summary>
/// One <see cref="ScheduleRow"/> as the schedule table draws it: the date cell, the
/// group cell, and three body cells whose assignee captions update in place when
/// <see cref="Apply"/> re-binds them after an edit. Also holds the row's derived cell
/// facts: the date's emphasis colour and the row background.
/// </summary>
public sealed class ScheduleRowView : INotifyPropertyChanged
{
    private string _conductor = "";
    private string _host = "";
    private string _technician = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ScheduleRowView(ScheduleRow row)
    {
        Row = row;
        DateLabel = row.DateLabel;
        TimeLabel = row.TimeLabel;
        Groups = row.Groups;
        IsCoVisitNotice = row.IsCoVisitNotice;
        IsOccurrence = !row.IsCoVisitNotice;
        CoVisitMessage = row.CoVisitMessage ?? "";
        // Sunday is blue and all other days are black.
        DateEmphasis = row.Date.DayOfWeek == DayOfWeek.Sunday ? "blue" : "black";
        // The theme is read once at construction, so an open row does not follow a later
        // light/dark switch; visit rows keep their fixed light blue and the next meeting its yellow in both themes.
        RowBackground = row.IsCoVisitNotice
            ? Color.FromArgb("#E1F6FD")
            : row.IsNext ? Color.FromArgb("#FBEAB0")
            : Application.Current?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#2C2C2E") : Colors.White;
        Apply(row.Conductor ?? "—", row.Host ?? "—", row.Technician ?? "—");
    }

    public ScheduleRow Row { get; }
    public string DateLabel { get; }
    public string TimeLabel { get; }
    public string Groups { get; }
    public bool IsCoVisitNotice { get; }
    public bool IsOccurrence { get; }
    public bool IsNext => Row.IsNext;
    public string CoVisitMessage { get; }
    public string DateEmphasis { get; }
    public Color RowBackground { get; }

    public string Conductor
    {
        get => _conductor;
        private set => Set(ref _conductor, value, nameof(Conductor));
    }

    public string Host
    {
        get => _host;
        private set => Set(ref _host, value, nameof(Host));
    }

    public string Technician
    {
        get => _technician;
        private set => Set(ref _technician, value, nameof(Technician));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Apply(string conductor, string host, string technician)
    {
        // Each setter notifies only when its caption changed, so re-applying the same names raises
        // no events.
        Conductor = conductor;
        Host = host;
        Technician = technician;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Set(ref string field, string value, string name)
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
