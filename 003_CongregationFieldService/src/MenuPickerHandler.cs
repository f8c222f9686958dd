/*
 * Shows a MenuPicker on iOS as a system button whose tap opens a menu of the picker's items. The
 * mapper sends changes of Items, SelectedItem, Title and IsEnabled to a single Rebuild. Rebuild
 * resets the button's title, enabled state and accessibility label, and replaces the whole menu.
 * Connecting the handler also runs Rebuild once. Picking a menu action goes through the picker's
 * SelectHandler and then re-maps SelectedItem, so the same Rebuild refreshes both the label and
 * the checkmarks.
 */
using Congregation.FieldService.Controls;
using Microsoft.Maui.Handlers;
using UIKit;

namespace Congregation.FieldService;

/// <summary>
/// MenuPicker as a tappable button whose label is the selected item and whose tap opens
/// the items as a system menu. The checkmark follows each item's own <c>IsSelected</c>,
/// and the menu is rebuilt whenever one of the picker's mapped properties changes.
/// </summary>
public sealed class MenuPickerHandler : ViewHandler<MenuPicker, UIButton>
{
    public static readonly PropertyMapper<MenuPicker, MenuPickerHandler> Mapper =
        new PropertyMapper<MenuPicker, MenuPickerHandler>(ViewMapper)
        {
            [nameof(MenuPicker.Items)] = (handler, _) => handler.Rebuild(),
            [nameof(MenuPicker.SelectedItem)] = (handler, _) => handler.Rebuild(),
            [nameof(MenuPicker.Title)] = (handler, _) => handler.Rebuild(),
            [nameof(MenuPicker.IsEnabled)] = (handler, _) => handler.Rebuild()
        };

    public MenuPickerHandler() : base(Mapper)
    {
    }

    protected override UIButton CreatePlatformView()
    {
        var button = new UIButton(UIButtonType.System);
        button.AccessibilityTraits = UIAccessibilityTrait.Button;
        return button;
    }

    protected override void ConnectHandler(UIButton platformView)
    {
        base.ConnectHandler(platformView);
        platformView.ShowsMenuAsPrimaryAction = true;
        Rebuild();
    }

    private void Rebuild()
    {
        // Mapper calls can come while the handler is not attached to both views; in that case
        // there is nothing to draw, so the call does nothing.
        if (PlatformView is not { } button || VirtualView is null)
        {
            return;
        }
        // With nothing selected the button shows the Title; once an item is selected, its Features
        // text replaces the Title and is also read as the accessibility label.
        var label = VirtualView.SelectedItem?.Features ?? VirtualView.Title;
        button.SetTitle(label, UIControlState.Normal);
        button.Enabled = VirtualView.IsEnabled;
        button.AccessibilityLabel = label;

        var actions = new List<UIMenuElement>();
        foreach (var item in VirtualView.Items)
        {
            var action = UIAction.Create(item.Features, null, null, _ =>
            {
                VirtualView.SelectHandler.Select(item);
                // Re-mapping SelectedItem runs the mapper entry, which calls Rebuild, so the
                // button title and the checkmarks follow the new choice.
                VirtualView.Handler?.UpdateValue(nameof(MenuPicker.SelectedItem));
            });
            // The checkmark reads the item's own flag rather than comparing it with SelectedItem.
            action.State = item.IsSelected ? UIMenuElementState.On : UIMenuElementState.Off;
            if (!item.IsEnabled)
            {
                action.Attributes = UIMenuElementAttributes.Disabled;
            }
            actions.Add(action);
        }

        button.Menu = UIMenu.Create(VirtualView.Title ?? string.Empty, actions.ToArray());
        button.ShowsMenuAsPrimaryAction = true;
    }
}
