/*
 * Menu access levels declared None, View, Edit, with values 0 to 2.
 */
namespace Congregation.Core.Entities;

public enum MenuAccessLevel
{
    None,
    View,
    Edit,
}
