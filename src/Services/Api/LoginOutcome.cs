namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Discriminated result for a student login attempt.
/// </summary>
public enum LoginOutcome
{
    /// <summary>Session opened.</summary>
    Success,
    /// <summary>Credentials OK but account role isn't Student.</summary>
    WrongRole,
    /// <summary>Username / password mismatch.</summary>
    InvalidCredentials,
    /// <summary>Account exists but is disabled or not yet verified.</summary>
    AccountNotVerified,
    /// <summary>Server rate-limited the attempt. Retry later.</summary>
    TooManyAttempts,
    /// <summary>No connectivity or unexpected server error.</summary>
    NetworkError,
}
