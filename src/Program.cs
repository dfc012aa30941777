/*
 * iOS entry point: UIKit starts AppDelegate, which builds the MAUI app without a configure
 * callback.
 */
using Foundation;
using UIKit;

namespace WelriNix.Maui.Student;

public class Program
{
    static void Main(string[] args)
    {
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
