/*
 * Lets the user pick a colour, a line weight and a dash style for two outlines, a main one and an
 * area one, on a modal page, and returns the choice as a task result. The constructor copies an
 * initial BoundaryStyleResult into private fields and the weight sliders, then builds rows of
 * swatch and dash buttons. Each row is bound to its own field through a getter and setter pair.
 * ShowAsync pushes the page and returns a task that Complete settles once: with a new result on
 * Save, or with null on Cancel or when the page disappears.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace Congregation.App;

public partial class BoundaryStyleModalPage : ContentPage
{
    public BoundaryStyleModalPage(BoundaryStyleResult initial)
    {
        InitializeComponent();
        _mainColor = initial.MainColor;
        _mainDash = initial.MainDash;
        _areaColor = initial.AreaColor;
        _areaDash = initial.AreaDash;
        // Weights are clamped to 1..8, so an initial weight of 0 shows as 1 and 12 shows as 8; the
        // labels here truncate the slider value, while OnWeightChanged rounds it.
        MainWeight.Value = Math.Clamp(initial.MainWeight, 1, 8);
        AreaWeight.Value = Math.Clamp(initial.AreaWeight, 1, 8);
        MainWeightLabel.Text = ((int)MainWeight.Value).ToString();
        AreaWeightLabel.Text = ((int)AreaWeight.Value).ToString();

        // The lambdas capture this page's fields, so one BuildSwatches method can serve both the
        // main and the area colour without knowing which field it changes.
        BuildSwatches(MainColorHost, _mainSwatches, () => _mainColor, c => _mainColor = c);
        BuildSwatches(AreaColorHost, _areaSwatches, () => _areaColor, c => _areaColor = c);
        BuildDashButtons(MainDashHost, _mainDashBtns, () => _mainDash, d => _mainDash = d);
        BuildDashButtons(AreaDashHost, _areaDashBtns, () => _areaDash, d => _areaDash = d);
    }

    void BuildSwatches(Layout host, List<Button> list, Func<string?> get, Action<string> set)
    {
        foreach (var hex in Palette)
        {
            var b = new Button
            {
                BackgroundColor = Color.FromArgb(hex),
                WidthRequest = 40,
                HeightRequest = 40,
                CornerRadius = 8,
                Padding = 0,
                Margin = new Thickness(3),
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                BorderColor = Colors.White,
            };
            // Each button captures its own hex string; a click stores that colour, then redraws
            // the whole row so only the new choice carries the tick.
            b.Clicked += (_, _) => { set(hex); RefreshSwatches(list, get); };
            list.Add(b);
            host.Add(b);
        }
        RefreshSwatches(list, get);
    }

    /// <summary>
    /// Button i is matched to Palette[i], which holds because BuildSwatches adds buttons in palette
    /// order; a null colour or one outside the palette leaves every swatch unmarked.
    /// </summary>
    static void RefreshSwatches(List<Button> list, Func<string?> get)
    {
        var cur = get();
        for (var i = 0; i < list.Count; i++)
        {
            var selected = string.Equals(Palette[i], cur, StringComparison.OrdinalIgnoreCase);
            list[i].Text = selected ? "✓" : "";
            list[i].BorderWidth = selected ? 3 : 0;
        }
    }

    void BuildDashButtons(Layout host, List<Button> list, Func<int> get, Action<int> set)
    {
        for (var i = 0; i < DashNames.Length; i++)
        {
            // Copies the loop index so that each click handler keeps its own position rather than
            // sharing the loop variable.
            var idx = i;
            var b = new Button
            {
                Text = DashNames[i],
                FontSize = FontScale.Get(13),
                Padding = new Thickness(12, 4),
                CornerRadius = 8,
            };
            b.Clicked += (_, _) => { set(idx); RefreshDash(list, get); };
            list.Add(b);
            host.Add(b);
        }
        RefreshDash(list, get);
    }

    static void RefreshDash(List<Button> list, Func<int> get)
    {
        var cur = get();
        for (var i = 0; i < list.Count; i++)
        {
            // The dash value is the button index, so a stored dash outside 0..2 highlights no
            // button.
            var selected = i == cur;
            list[i].BackgroundColor = selected ? Color.FromArgb("#2E6E8E") : Color.FromArgb("#E4E4E8");
            list[i].TextColor = selected ? Colors.White : Color.FromArgb("#222222");
        }
    }

    void OnWeightChanged(object? sender, ValueChangedEventArgs e)
    {
        // Both labels are refreshed whichever slider moved, and the rounding matches what OnSave
        // stores.
        MainWeightLabel.Text = ((int)Math.Round(MainWeight.Value)).ToString();
        AreaWeightLabel.Text = ((int)Math.Round(AreaWeight.Value)).ToString();
    }

    public Task<BoundaryStyleResult?> ShowAsync(INavigation navigation)
    {
        // The push is not awaited; the caller awaits the returned task, which ends only when
        // Complete runs.
        _ = navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Covers the page being closed by some other route; after Save or Cancel, _completed is
        // already set, so this call changes nothing and the earlier result stands.
        Complete(null, pop: false);
    }

    private void OnSave(object? sender, EventArgs e) =>
        Complete(new BoundaryStyleResult(
            _mainColor,
            (int)Math.Round(MainWeight.Value),
            _mainDash,
            _areaColor,
            (int)Math.Round(AreaWeight.Value),
            _areaDash), pop: true);

    private void OnCancel(object? sender, EventArgs e) => Complete(null, pop: true);

    private void Complete(BoundaryStyleResult? result, bool pop)
    {
        // The first call wins; the flag is never reset, so this page instance produces only one
        // result.
        if (_completed)
        {
            return;
        }
        _completed = true;
        if (pop)
        {
            _ = Navigation.PopModalAsync();
        }
        _tcs.TrySetResult(result);
    }

    private readonly TaskCompletionSource<BoundaryStyleResult?> _tcs = new();
    private readonly List<Button> _mainSwatches = new();
    private readonly List<Button> _areaSwatches = new();
    private readonly List<Button> _mainDashBtns = new();
    private readonly List<Button> _areaDashBtns = new();
    private bool _completed;
    private string? _mainColor;
    private int _mainDash;
    private string? _areaColor;
    private int _areaDash;

    static readonly string[] Palette =
    {
        "#C0392B", "#E67E22", "#E0A800", "#2E8B57", "#1F9D8B",
        "#2E6E8E", "#2C5F92", "#7A4FA0", "#555555", "#111111"
    };

    static readonly string[] DashNames = { "Folytonos", "Szaggatott", "Pontozott" };
}

/// <summary>The outline styles chosen in BoundaryStyleModalPage: colour, weight and dash (0 solid, 1 dashed, 2 dotted).</summary>
public sealed record BoundaryStyleResult(string? MainColor, int MainWeight, int MainDash, string? AreaColor, int AreaWeight, int AreaDash);
