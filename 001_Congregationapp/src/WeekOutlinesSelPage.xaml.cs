/*
 * Holds one row of an outline picker whose look comes from two inputs: the selection flag and a
 * mark (background, label, colour) applied through SetMark. Selection overrides the mark's
 * background and colour. Clearing the selection brings the mark's styling back because the mark
 * fields are kept. Both setters end in RaiseStyle, so bound views re-read every computed style
 * property.
 */
using System.ComponentModel;

using Congregation.Core;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

// === Backing model for the picker rows ===
public sealed class OutlineSelItem : INotifyPropertyChanged
{
    private bool _isSelected;
    /// <summary>
    /// Until SetMark is called, an unselected row shows a white background, an empty mark label and
    /// a gray mark colour.
    /// </summary>
    private Color _markBg = Colors.White;
    private string _markLabel = "";
    private Color _markBaseColor = Colors.Gray;

    public required Guid Id { get; init; }
    public required int Number { get; init; }
    public required string NumberLabel { get; init; }
    public required string Title { get; init; }
    public DateOnly? LastDate { get; init; }
    public required string LastLabel { get; init; }
    public required string LastSpeakerLabel { get; init; }

    public bool IsSelected 
    { 
        get => _isSelected;
        set 
        {
            if (_isSelected == value) return;
            _isSelected = value;
            RaiseStyle();
        }
    }

    /// <summary>
    /// For example, after SetMark with a yellow background, an unselected row is yellow, turns
    /// SelStyle.SelectedBg when selected, and returns to yellow when deselected.
    /// </summary>
    public Color RowBackground => _isSelected ? SelStyle.SelectedBg : _markBg;
    public string MarkLabel => _markLabel;
    public Color MarkColor => _isSelected ? SelStyle.SelectedText : _markBaseColor;
    public Color PrimaryColor   => _isSelected ? SelStyle.SelectedText : SelStyle.Accent;
    public Color TitleColor     => _isSelected ? SelStyle.SelectedText : SelStyle.Primary;
    public Color SecondaryColor => _isSelected ? SelStyle.SelectedText : SelStyle.Secondary;
    public FontAttributes RowFont => _isSelected ? FontAttributes.Bold : FontAttributes.None;
    public double RowFontSize     => _isSelected ? SelStyle.SelectedFont : SelStyle.NormalFont;

    public void SetMark(Color background, string mark, Color markColor)
    {
        _markBg = background;
        _markLabel = mark;
        _markBaseColor = markColor;
        // MarkLabel does not depend on selection, so it is raised here rather than in RaiseStyle.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MarkLabel)));
        RaiseStyle();
    }

    private void RaiseStyle()
    {
        foreach (var p in new[]
        {
            nameof(RowBackground), nameof(MarkColor), nameof(PrimaryColor),
            nameof(TitleColor), nameof(SecondaryColor), nameof(RowFont), nameof(RowFontSize)
        })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
