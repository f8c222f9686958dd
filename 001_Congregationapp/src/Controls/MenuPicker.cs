/*
 * A Picker subclass that declares no members of its own.
 */
namespace Congregation.App.Controls;

public class MenuPicker : Picker
{
}
