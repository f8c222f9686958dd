/*
 * Lets the user export a copy of an existing file to a location they choose, using the system
 * document picker. A static list holds the picker until it is cancelled or a destination is
 * picked.
 */
using System;
using System.Collections.Generic;
using Foundation;
using UIKit;

namespace Congregation.FieldService;

public static class MacFileSaver
{
    private static readonly List<NSObject> Alive = new();

    public static void Present(string path)
    {
        // Throws when there is no key window or root controller, so call this only after the UI is
        // up.
        var controller = UIApplication.SharedApplication.KeyWindow?.RootViewController
            ?? throw new InvalidOperationException("No active root view controller found.");

        var srcUrl = NSUrl.FromFilename(path);

        // With asCopy true, the file at path stays where it is.
        var picker = new UIDocumentPickerViewController(new[] { srcUrl }, asCopy: true);

        // Retain the picker on the managed heap until the user is done with it
        Alive.Add(picker);

        picker.WasCancelled += (s, e) => Alive.Remove(picker);
        picker.DidPickDocumentAtUrls += (s, e) => Alive.Remove(picker);

        controller.PresentViewController(picker, animated: true, completionHandler: null);
    }
}
