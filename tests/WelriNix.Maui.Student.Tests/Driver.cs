using Headless;
using WelriNix.Maui.Student;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelriNix.Maui.Student.Tests;

/// Starts the app as the start command does and drives it like a user, by x:Name or visible text.
public static class Driver
{
    public const string StudentEmail = "student@example.com";
    public const string StudentPassword = "Student@123";

    public static HeadlessHost Start(HeadlessHost? previous = null) => HeadlessHost.Start(MauiProgram.CreateMauiApp, previous);

    public static string Screen(this HeadlessHost h) => Headless.Screen.Render(h);

    /// Pumps the UI loop until the condition holds; fails with the screen as it is.
    public static void Until(this HeadlessHost h, Func<bool> condition, string what, int ms = 20_000)
    {
        if (!h.Loop.RunUntil(condition, ms))
            throw new XunitException($"Timed out waiting for {what}. Screen:\n{h.Screen()}");
    }

    public static void UntilShows(this HeadlessHost h, string text, int ms = 20_000)
        => h.Until(() => h.Screen().Contains(text), $"'{text}'", ms);

    public static HeadlessHost SignIn(this HeadlessHost h, string email = StudentEmail, string password = StudentPassword)
    {
        h.Type("EmailEntry", email);
        h.Type("PasswordEntry", password);
        h.Tap("LoginSubmitButtonBorder");
        return h;
    }

    public static HeadlessHost StartSignedIn()
    {
        var h = Start().SignIn();
        h.Until(() => h.CurrentPage is Layout.MainLayout, "the main layout");
        return h;
    }
}
