/*
 * Holds one row of a speaker picker. Identity and display labels are fixed at construction, and
 * only the selection flag changes afterwards. Every colour and font property is computed from that
 * flag, so setting IsSelected raises change notifications for all of them and bound views restyle
 * the row.
 */
using System.ComponentModel;

using Congregation.Core;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

public sealed class SpeakerSelItem : INotifyPropertyChanged
{
    private bool _isSelected;

    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string CongregationName { get; init; }

    public required string LastLabel { get; init; }
    public required string RepertoireLabel { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returns early when the value is unchanged, so assigning the same state fires no
            // notifications.
            if (_isSelected == value) return;
            _isSelected = value;
            // Each name here must match a computed style property, because one left out would keep
            // its old look after a selection change.
            foreach (var p in new[]
            {
                nameof(RowBackground), nameof(PrimaryColor), nameof(SecondaryColor),
                nameof(AccentColor), nameof(RowFont), nameof(RowFontSize)
            })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }
    }

    public Color RowBackground => _isSelected ? SelStyle.SelectedBg : Colors.White;
    public Color PrimaryColor   => _isSelected ? SelStyle.SelectedText : SelStyle.Primary;
    public Color SecondaryColor => _isSelected ? SelStyle.SelectedText : SelStyle.Secondary;
    public Color AccentColor    => _isSelected ? SelStyle.SelectedText : SelStyle.Accent;
    public FontAttributes RowFont => _isSelected ? FontAttributes.Bold : FontAttributes.None;
    public double RowFontSize => _isSelected ? SelStyle.SelectedFont   : SelStyle.NormalFont;

    public event PropertyChangedEventHandler? PropertyChanged;
}
