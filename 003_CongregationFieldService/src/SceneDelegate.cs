/*
 * Registers MAUI's stock scene delegate under this Objective-C name.
 */
using Foundation;
using Microsoft.Maui;
using UIKit;

namespace Congregation.FieldService;

[Register("SceneDelegate")]
public class SceneDelegate : Microsoft.Maui.MauiUISceneDelegate
{
}
