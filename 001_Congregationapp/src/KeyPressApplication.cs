using Foundation;
using UIKit;

namespace Congregation.App;

/// <summary>
/// The application class passed to UIApplication.Main: hands the Up/Down arrow keys to the page
/// that listens (ArrowHandler: -1 up, +1 down); other keys go on as usual.
/// </summary>
[Register("KeyPressApplication")]
public class KeyPressApplication : UIApplication
{
    public static Action<int>? ArrowHandler { get; set; }

    public override void PressesBegan(NSSet<UIPress> presses, UIPressesEvent evt)
    {
        var handler = ArrowHandler;
        foreach (var press in presses)
        {
            var delta = press.Key?.KeyCode switch
            {
                UIKeyboardHidUsage.KeyboardUpArrow => -1,
                UIKeyboardHidUsage.KeyboardDownArrow => 1,
                _ => 0,
            };
            if (handler != null && delta != 0)
            {
                handler(delta);
                return;
            }
        }
        base.PressesBegan(presses, evt);
    }
}
