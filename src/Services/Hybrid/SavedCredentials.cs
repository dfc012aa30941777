/*
 * Immutable email and password pair with record value equality.
 */
namespace WelriNix.Maui.Student.Services.Hybrid
{
    public record SavedCredentials(string Email, string Password);
}
