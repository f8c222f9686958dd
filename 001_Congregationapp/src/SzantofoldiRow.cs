/*
 * Holds one visit row's display data and its three assignment names, and raises PropertyChanged so
 * bound UI can refresh. The selection and next-occurrence flags do not announce themselves; they
 * announce RowBackground instead. RowBackground recomputes its colour from both flags and the
 * app's current theme on every read. The assignment setters skip notification when the value is
 * unchanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

/// <summary>One visit row plus assignment UI. <see cref="RowBackground"/> picks hues per <see cref="IsNextOccurrence"/> and <see cref="IsSelected"/> for the current theme.</summary>
public sealed class SzantofoldiRow : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _isNextOccurrence;
    /// <summary>
    /// Assignment names start as a dash placeholder rather than an empty string.
    /// </summary>
    private string _host = "—";
    private string _conductor = "—";
    private string _technician = "—";

    public required DateOnly Date { get; init; }
    public required TimeOnly StartTime { get; init; }
    public required string DateLabel { get; init; }
    public required string TimeLabel { get; init; }
    public required string Groups { get; init; }
    public bool IsCoVisitNotice { get; init; }
    public string CoVisitMessage { get; init; } = "";

    public string Host
    {
        get => _host;
        set
        {
            if (_host != value)
            {
                _host = value;
                OnChanged(nameof(Host));
            }
        }
    }

    public string Conductor
    {
        get => _conductor;
        set
        {
            if (_conductor != value)
            {
                _conductor = value;
                OnChanged(nameof(Conductor));
            }
        }
    }

    public string Technician
    {
        get => _technician;
        set
        {
            if (_technician != value)
            {
                _technician = value;
                OnChanged(nameof(Technician));
            }
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                // Only RowBackground is raised here, so a binding to IsSelected itself is not
                // notified when it changes.
                OnChanged(nameof(RowBackground));
            }
        }
    }

    public bool IsNextOccurrence
    {
        get => _isNextOccurrence;
        set
        {
            if (_isNextOccurrence != value)
            {
                _isNextOccurrence = value;
                OnChanged(nameof(RowBackground));
            }
        }
    }

    /// <summary>
    /// Next-occurrence takes priority over selection: a row that is both next and selected gets
    /// #FBEAB0 in the light theme. The theme is read on each get, and nothing in this class raises
    /// a notification when the theme changes.
    /// </summary>
    public Color RowBackground
    {
        get
        {
            // A null Application.Current counts as the light theme.
            bool dark = Application.Current?.RequestedTheme == AppTheme.Dark;
            if (dark)
            {
                if (_isNextOccurrence)
                    return Color.FromArgb("#4C4320");
                return _isSelected ? Color.FromArgb("#2F6E8E") : Color.FromArgb("#242432");
            }

            if (_isNextOccurrence)
                return Color.FromArgb("#FBEAB0");
            return _isSelected ? Color.FromArgb("#BEDDF9") : Color.FromArgb("#FFFFFF");
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills the name only when no argument is given, and every call here passes
    /// one explicitly.
    /// </summary>
    private void OnChanged([CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
