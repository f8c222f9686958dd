/*
 * Binding models for the territory page. TerritoryRow is a fixed row whose only changing state,
 * IsSelectedRow, raises change events for itself and for the derived RowBg. TerritoryAddressRow is
 * a plain display record for one address, and TerritoryColumnWidths holds four column widths that
 * raise a change event whenever they are set.
 */
using System.ComponentModel;

namespace Congregation.App;

/// <summary>One row of the territory list (TerritoriesPage); RowBg follows the selection.</summary>
public sealed class TerritoryRow : INotifyPropertyChanged
{
    private bool _isSelectedRow;

    public Guid TerritoryId { get; init; }
    public string Number { get; init; } = "";
    public string CityArea { get; init; } = "";
    public string Holder { get; init; } = "";
    public string DateOutText { get; init; } = "";
    public string DateReturnedText { get; init; } = "";
    public Color BaseBg { get; init; } = Colors.White;

    public bool IsSelectedRow
    {
        get => _isSelectedRow;
        set
        {
            // Setting the same value raises no event.
            if (_isSelectedRow == value) return;
            _isSelectedRow = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelectedRow)));
            // RowBg is computed from IsSelectedRow, so its bindings must be told to refresh too.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowBg)));
        }
    }

    /// <summary>
    /// The highlight colour follows the theme at the moment it is read; a theme change alone raises
    /// no event.
    /// </summary>
    public Color RowBg => !IsSelectedRow ? BaseBg
        : Color.FromArgb(Application.Current?.RequestedTheme == AppTheme.Dark ? "#33405C" : "#CBE0F7");

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>One address of the selected territory (TerritoriesPage's address panel).</summary>
public sealed class TerritoryAddressRow
{
    public Guid AddressId { get; init; }
    public string Address { get; init; } = "";
    public string StatusText { get; init; } = "";
    public Color StatusColor { get; init; } = Colors.Gray;
}

/// <summary>The resizable widths of the territory list's columns: the "TerrCols" resource.</summary>
public sealed class TerritoryColumnWidths : INotifyPropertyChanged
{
    private GridLength _num = new(80), _city = new(160), _holder = new(160), _out = new(100);

    public GridLength Num { get => _num; set => Set(ref _num, value, nameof(Num)); }
    public GridLength City { get => _city; set => Set(ref _city, value, nameof(City)); }
    public GridLength Holder { get => _holder; set => Set(ref _holder, value, nameof(Holder)); }
    public GridLength Out { get => _out; set => Set(ref _out, value, nameof(Out)); }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the event on every set, even when the value is unchanged.
    /// </summary>
    private void Set(ref GridLength field, GridLength value, string name)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
