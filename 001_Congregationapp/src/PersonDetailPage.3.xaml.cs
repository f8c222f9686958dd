using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace Congregation.App;

public partial class PersonDetailPage : ContentPage
{
    // Tabs
    private void OnTab1Clicked(object? sender, EventArgs e)
    {
        Tab1Content.IsVisible = true;  Tab2Content.IsVisible = false;
        // Tab colours come from application resources; a missing "Primary", "Bg" or
        // "TextSecondary" key throws here.
        Tab1Button.BackgroundColor = (Color)Application.Current!.Resources["Primary"];
        Tab1Button.TextColor       = Colors.White;
        Tab2Button.BackgroundColor = (Color)Application.Current!.Resources["Bg"];
        Tab2Button.TextColor       = (Color)Application.Current!.Resources["TextSecondary"];
    }
    private void OnTab2Clicked(object? sender, EventArgs e)
    {
        Tab1Content.IsVisible = false; Tab2Content.IsVisible = true;
        Tab2Button.BackgroundColor = (Color)Application.Current!.Resources["Primary"];
        Tab2Button.TextColor       = Colors.White;
        Tab1Button.BackgroundColor = (Color)Application.Current!.Resources["Bg"];
        Tab1Button.TextColor       = (Color)Application.Current!.Resources["TextSecondary"];
    }

    // Privilege chips - multi-select
    private readonly List<string> _selectedPrivileges = new();

    private void RebuildPrivilegeChips()
    {
        // "None" is highlighted when the list is empty or holds none of the four known tags, so
        // unrecognised entries alone still show as no privilege.
        ApplyChipStyle(PrivNoneBtn,       _selectedPrivileges.Count == 0 || !_selectedPrivileges.Contains("unbaptized_publisher") && !_selectedPrivileges.Contains("publisher") && !_selectedPrivileges.Contains("ministerial_servant") && !_selectedPrivileges.Contains("elder"));
        ApplyChipStyle(PrivUnbaptizedBtn, _selectedPrivileges.Contains("unbaptized_publisher"));
        ApplyChipStyle(PrivPublisherBtn,  _selectedPrivileges.Contains("publisher"));
        ApplyChipStyle(PrivMinServantBtn, _selectedPrivileges.Contains("ministerial_servant"));
        ApplyChipStyle(PrivElderBtn,      _selectedPrivileges.Contains("elder"));
    }

    private void ApplyChipStyle(Button btn, bool selected)
    {
        if (selected)
        {
            btn.BackgroundColor = (Color)Application.Current!.Resources["Primary"];
            btn.TextColor       = Colors.White;
            btn.BorderColor     = Colors.Transparent;
            btn.BorderWidth     = 0;
        }
        else
        {
            btn.BackgroundColor = (Color)Application.Current!.Resources["Bg"];
            btn.TextColor       = (Color)Application.Current!.Resources["TextSecondary"];
            btn.BorderColor     = (Color)Application.Current!.Resources["Border"];
            btn.BorderWidth     = 1;
        }
    }

    /// <summary>
    /// Every chip shares this handler; any button other than the four privilege chips, including
    /// PrivNoneBtn, maps to an empty tag and clears the whole selection.
    /// </summary>
    private void OnPrivilegeChipClicked(object? sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        string tag = btn == PrivUnbaptizedBtn ? "unbaptized_publisher"
                   : btn == PrivPublisherBtn  ? "publisher"
                   : btn == PrivMinServantBtn ? "ministerial_servant"
                   : btn == PrivElderBtn      ? "elder"
                   : "";

        if (tag == "") // "Nincs"
        {
            _selectedPrivileges.Clear();
        }
        else
        {
            // Clicking a selected chip removes its tag and clicking an unselected one adds it, so
            // the list never holds a tag twice and several privileges can be chosen together.
            if (_selectedPrivileges.Contains(tag))
                _selectedPrivileges.Remove(tag);
            else
                _selectedPrivileges.Add(tag);
        }
        // Restyle all chips after every change so the "None" chip follows the list's new state.
        RebuildPrivilegeChips();
    }

    // BirthDateSet checkbox
    private void OnBirthDateSetChanged(object? sender, CheckedChangedEventArgs e)
    {
        // The picker is editable only while the checkbox is ticked; it starts disabled in XAML to
        // match the unticked box.
        BirthDatePicker.IsEnabled = e.Value;
    }
}
