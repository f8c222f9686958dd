using Foundation;

namespace Congregation.App;

/// <summary>
/// The registered name must match the delegate name passed to UIApplication.Main.
/// </summary>
[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
