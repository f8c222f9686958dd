using ObjCRuntime;
using Foundation;
using UIKit;
using Congregation.Crypto;
using System;

namespace Congregation.FieldService;

/// <summary>
/// Entry point; hands control to UIKit, which then builds the MAUI app through AppDelegate.
/// </summary>
public class Program
{
    // This is the main entry point of the application.
    static void Main(string[] args)
    {
        // if you want to use a different Application Delegate class from "AppDelegate"
        // you can specify it here.
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
