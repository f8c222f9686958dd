/*
 * Keeps a row's fixed id, date and text plus a selection flag. A change to the flag notifies both
 * IsSelected and the derived RowBackground, so bound views repaint.
 */
using System.ComponentModel;

namespace Congregation.App;

/// <summary>One row of the congregation events list: its date and "[group] name", highlighted when selected.</summary>
public sealed class CongregationEventRow(Guid id, string dateLabel, string text) : INotifyPropertyChanged
{
    private bool _isSelected;

    public Guid Id { get; } = id;
    public string DateLabel { get; } = dateLabel;
    public string Text { get; } = text;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Equal assignments are ignored, so no redundant change events are raised.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowBackground)));
        }
    }

    /// <summary>
    /// Computed on every read, never stored. Only the notification raised in the setter makes
    /// bindings read it again.
    /// </summary>
    public Color RowBackground => IsSelected ? Color.FromArgb("#CBE0F7") : Colors.Transparent;

    public event PropertyChangedEventHandler? PropertyChanged;
}
