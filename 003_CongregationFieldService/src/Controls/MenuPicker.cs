namespace Congregation.FieldService.Controls;

/// <summary>
/// Picker control for use inside menus — clicking it cancels the menu so the picker popup can appear.
/// </summary>
public class MenuPicker : Picker
{
    /// <summary>
    /// The constructor sets nothing, so all defaults are those of Picker.
    /// </summary>
    public MenuPicker()
    {
    }
}
