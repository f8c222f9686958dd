/*
 * Lets the user set a font scale either from preset buttons or from a slider, stores it through
 * FontScale, and shows it as a whole percentage. OnAppearing copies the current scale into the
 * slider, with _syncing raised so that OnSliderChanged does not store it again.
 */
using System.Globalization;
using Congregation.App;

namespace Congregation.App;

public partial class AppearancePage : ContentPage
{
    private bool _syncing;

    public AppearancePage()
    {
        InitializeComponent();
        BuildPresetButtons();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        SyncFromCurrentScale();
    }

    private void BuildPresetButtons()
    {
        foreach (var (Label, Value) in FontScale.Presets)
        {
            PresetBar.Children.Add(
                new Button { Text = Label, CommandParameter = Value, Padding = new Thickness(12, 8) }
                    .WithClick(OnPresetClicked));
        }
    }

    private void OnPresetClicked(object? sender, EventArgs e)
    {
        if (sender is Button { CommandParameter: double scale })
        {
            FontScale.SetScale(scale);
            SyncFromCurrentScale();
        }
    }

    private void OnSliderChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_syncing) return;
        // Snaps to steps of 0.05: 1.23 gives 24.6, which rounds to 25, giving 1.25.
        FontScale.SetScale(Math.Round(e.NewValue * 20) / 20.0);
        UpdateLabel();
    }

    private void SyncFromCurrentScale()
    {
        _syncing = true;
        ScaleSlider.Value = FontScale.Scale;
        _syncing = false;
        UpdateLabel();
    }

    /// <summary>
    /// Scale 1.25 displays as 125%. The invariant culture keeps the number format the same whatever
    /// the device locale is.
    /// </summary>
    private void UpdateLabel()
        => ScaleLabel.Text = string.Create(CultureInfo.InvariantCulture, $"Méret: {(int)Math.Round(FontScale.Scale * 100)}%");
}

internal static class ButtonClickExtensions
{
    /// <summary>
    /// Returns the same button so it can be chained after an object initializer.
    /// </summary>
    public static Button WithClick(this Button button, EventHandler handler)
    {
        button.Clicked += handler;
        return button;
    }
}
