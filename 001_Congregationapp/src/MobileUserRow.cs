/*
 * Holds one person's PIN and delegate flag as a bindable row. Setting Pin or Delegate to a new
 * value raises PropertyChanged, then OnChanged. PinValue, DelegateValue and SetPinSilently write
 * the same fields without invoking OnChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Congregation.App;

public sealed class MobileUserRow : INotifyPropertyChanged
{
    string? _pin;
    bool _delegate;

    public required Guid PersonId { get; init; }
    public required string Name { get; init; }
    public Action? OnChanged { get; set; }

    public string? PinValue { get => _pin; init => _pin = value; }
    public string? Pin
    {
        get => _pin;
        set { if (_pin != value) { _pin = value; Raise(); OnChanged?.Invoke(); } }
    }

    public bool DelegateValue { get => _delegate; init => _delegate = value; }
    public bool Delegate
    {
        get => _delegate;
        set { if (_delegate != value) { _delegate = value; Raise(); OnChanged?.Invoke(); } }
    }

    /// <summary>Updates the displayed value without firing OnChanged.</summary>
    public void SetPinSilently(string? pin)
    {
        _pin = pin;
        // The name is passed explicitly; otherwise CallerMemberName would report SetPinSilently,
        // and bindings on Pin would not refresh.
        Raise(nameof(Pin));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
