/*
 * Carries a login outcome, an optional message and authentication response.
 */
namespace WelriNix.Maui.Student.Services.Api;

public class LoginResult
{
    public LoginOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public AuthResponse? AuthResponse { get; init; }
}
