using Xunit;

namespace WelriNix.Maui.Student.Tests;

public class StartAndSignInTests
{
    [Fact]
    public void Start_shows_login_then_password_sign_in_opens_my_courses()
    {
        var h = Driver.Start();
        Assert.IsType<Pages.LoginPage>(h.CurrentPage);
        Assert.Contains("Welcome back", h.Screen());

        h.SignIn(password: "");
        h.UntilShows("Enter your email and password to continue.");

        h.SignIn(password: "wrong-password");
        h.UntilShows("Invalid email or password.");
        Assert.IsType<Pages.LoginPage>(h.CurrentPage);

        h.SignIn();
        h.UntilMain();
        h.UntilShows("Welcome back, Asha!");
        h.UntilShows("Foundations of Algebra");
    }
}
