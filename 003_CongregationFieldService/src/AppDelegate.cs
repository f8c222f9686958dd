/*
 * Hands iOS and Mac Catalyst startup to MauiProgram.CreateMauiApp, which builds the app and its
 * services.
 */
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Congregation.FieldService;
using CoreGraphics;

namespace Congregation.FieldService;

/// <summary>
/// The name registered here is the one UIKit looks up for the app delegate.
/// </summary>
[Register("AppDelegate")]
public class AppDelegate : Microsoft.Maui.MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
