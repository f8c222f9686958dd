using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Congregation.Core.Entities;

namespace Congregation.App;

/// <summary>
/// One publisher's row on the report entry page: the month's report as editable texts and flags.
/// Every edit raises <see cref="Edited"/> (the page autosaves); <see cref="ToReport"/> gives the report.
/// </summary>
public sealed class ReportRowVm : INotifyPropertyChanged
{
    private readonly Person _person;
    private readonly Guid _reportId;
    private bool _participated;
    private string _bibleStudiesText;
    private bool _auxiliaryPioneer;
    private string _hoursText;
    private string _creditHoursText;
    private bool _reportedLate;
    private string _note;

    public ReportRowVm(Person person, FieldServiceReport? report)
    {
        _person = person;
        // A new row keeps one id, so repeated saves of the month update the same report.
        _reportId = report?.Id ?? Guid.NewGuid();
        _participated = report?.Participated ?? false;
        _bibleStudiesText = Text(report?.BibleStudies);
        _auxiliaryPioneer = report?.AuxiliaryPioneer ?? false;
        _hoursText = Text(report?.Hours);
        _creditHoursText = Text(report?.CreditHours);
        _reportedLate = report?.ReportedLate ?? false;
        _note = report?.Note ?? "";
    }

    public event EventHandler? Edited;
    public event PropertyChangedEventHandler? PropertyChanged;

    public string LastName => _person.LastName ?? _person.DisplayName;
    public string FirstName => _person.FirstName ?? "";

    public bool Participated { get => _participated; set => Set(ref _participated, value); }
    public string BibleStudiesText { get => _bibleStudiesText; set => Set(ref _bibleStudiesText, value ?? ""); }
    public bool AuxiliaryPioneer
    {
        get => _auxiliaryPioneer;
        set
        {
            if (Set(ref _auxiliaryPioneer, value))
                OnChanged(nameof(HoursEnabled));
        }
    }
    public string HoursText { get => _hoursText; set => Set(ref _hoursText, value ?? ""); }
    public string CreditHoursText { get => _creditHoursText; set => Set(ref _creditHoursText, value ?? ""); }
    public bool ReportedLate { get => _reportedLate; set => Set(ref _reportedLate, value); }
    public string Note { get => _note; set => Set(ref _note, value ?? ""); }

    /// <summary>Hours are reported by pioneers only: standing pioneers and this month's auxiliary ones.</summary>
    public bool HoursEnabled => _auxiliaryPioneer || _person.PioneerStatus != PioneerStatus.None;

    /// <summary>A pioneer who took part but reported no hours.</summary>
    public bool NeedsHoursWarning => HoursEnabled && _participated && Number(_hoursText) is null;

    public Color HoursCellColor => NeedsHoursWarning ? Color.FromArgb("#FDE2E1") : Colors.Transparent;

    public FieldServiceReport ToReport(int year, int month, Guid by) => new()
    {
        Id = _reportId,
        PersonId = _person.Id,
        Year = year,
        Month = month,
        Participated = _participated,
        BibleStudies = Number(_bibleStudiesText),
        AuxiliaryPioneer = _auxiliaryPioneer,
        Hours = Number(_hoursText),
        CreditHours = Number(_creditHoursText),
        ReportedLate = _reportedLate,
        Note = string.IsNullOrWhiteSpace(_note) ? null : _note.Trim(),
        UpdatedAt = DateTimeOffset.UtcNow,
        UpdatedBy = by,
    };

    private static string Text(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "";

    /// <summary>A whole number typed in the cell; anything else counts as not reported.</summary>
    private static int? Number(string text) =>
        int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 0 ? n : null;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnChanged(name);
        OnChanged(nameof(NeedsHoursWarning));
        OnChanged(nameof(HoursCellColor));
        Edited?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
