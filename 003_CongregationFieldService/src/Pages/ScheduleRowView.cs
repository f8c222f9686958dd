using System.ComponentModel;
using System.Runtime.CompilerServices;
using Congregation.Core.Calendar;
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
        // The short date uses the current culture, so the text differs between locales.
        DateLabel = row.ServiceDate.ToString("d");
        // Only Monday and Sunday rows carry a time caption; every other weekday gets an empty one.
        TimeLabel = row.ServiceWeekDay switch
        {
            DayOfWeek.Monday => "Lunes " + row.ServiceTime,
            DayOfWeek.Sunday => "Domingo " + row.ServiceTime,
            _ => ""
        };
        Groups = row.GroupNames;
        IsCoVisitNotice = row.IsCoVisit;
        IsOccurrence = row.Service is MeetingConstants.OccurrenceMonday or MeetingConstants.OccurrenceSunday;
        CoVisitMessage = row.IsCoVisit
            ? $"{MeetingConstants.MondayVisit} del {row.VisitWeek.StartDay} al {row.VisitWeek.EndDay} de {row.VisitWeek.MonthName}"
            : "";
        // Red takes precedence: student weeks, holidays and the Monday group's Monday rows.
        // Otherwise Sunday is blue and all other days are black.
        DateEmphasis = row.HasStudent || row.IsHoliday ||
                       (row.IsMondayGroup && row.ServiceWeekDay == DayOfWeek.Monday)
            ? "red"
            : (row.ServiceWeekDay == DayOfWeek.Sunday ? "blue" : "black");
        // The theme is read once at construction, so an open row does not follow a later
        // light/dark switch; visit rows keep their fixed light blue in both themes.
        RowBackground = row.IsCoVisit
            ? Color.FromArgb("#E1F6FD")
            : Application.Current?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#2C2C2E") : Colors.White;
    }

    public ScheduleRow Row { get; }
    public string DateLabel { get; }
    public string TimeLabel { get; }
    public string Groups { get; }
    public bool IsCoVisitNotice { get; }
    public bool IsOccurrence { get; }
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
