/*
 * Request and response shapes exchanged as JSON with the auth and master-data endpoints.
 * AuthApiService serializes the request classes and reads the response classes out of an
 * ApiResponse envelope. Only two members compute anything: a case-insensitive role check and a
 * country label that includes the dialing code.
 */
namespace WelriNix.Maui.Student.Services.Api;

public class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class RefreshTokenRequest
{
    public string RefreshToken { get; set; } = string.Empty;
}

/// <summary>
/// This is the payload of a login, refresh or OTP verification. AuthApiService returns it only when
/// User holds the Student role. Every member is nullable, so a partial reply still deserializes.
/// </summary>
public class AuthResponse
{
    public string? Token { get; set; }
    public string? RefreshToken { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public AuthenticatedUser? User { get; set; }
    public bool RequiresPhoneEntry { get; set; }
}

public class AuthenticatedUser
{
    public Guid Id { get; set; }
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? UserName { get; set; }
    public string? PhoneNumber { get; set; }
    public int? Gender { get; set; }
    public DateTimeOffset? BirthDate { get; set; }
    public string? Bio { get; set; }
    public bool HasProfilePicture { get; set; }
    public bool EmailConfirmed { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public List<string>? Roles { get; set; }
    public string? SignupMode { get; set; }
    public string? SignupOrigin { get; set; }
    public DateTimeOffset? LockoutEnd { get; set; }
    public bool IsLockedOut { get; set; }
    public bool IsPermanentlyLocked { get; set; }

    /// <summary>
    /// The match is ordinal and case-insensitive, so "student" and "Student" both satisfy
    /// HasRole("Student"). A null Roles list yields false rather than throwing.
    /// </summary>
    public bool HasRole(string roleName) =>
        Roles is not null && Roles.Any(r => string.Equals(r, roleName, StringComparison.OrdinalIgnoreCase));
}

public class LoginOtpSendRequest
{
    public string Identifier { get; set; } = string.Empty;
    public string? CaptchaToken { get; set; }
    /// <summary>
    /// SendLoginOtpAsync fills this from ApiConfig.TenantId.
    /// </summary>
    public Guid? TenantId { get; set; }
}

public class LoginOtpSendResponse
{
    public int? ExpiresInMinutes { get; set; }
    public string? Message { get; set; }
}

public class LoginOtpVerifyRequest
{
    public string Identifier { get; set; } = string.Empty;
    public string Otp { get; set; } = string.Empty;
}

public class SendOtpRequest
{
    public string Channel { get; set; } = string.Empty;
    public string Recipient { get; set; } = string.Empty;
    public Guid? TenantId { get; set; }
}

public class VerifyOtpRequest
{
    public string Channel { get; set; } = string.Empty;
    public string Recipient { get; set; } = string.Empty;
    public string OtpCode { get; set; } = string.Empty;
}

public class OtpResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// VerifyPasswordResetOtpAsync accepts a code only when this flag is exactly true, in addition
    /// to the envelope's success. The Success member of this DTO is never consulted.
    /// </summary>
    public bool OtpVerified { get; set; }
}

public class ResetPasswordWithOtpRequest
{
    public string Channel { get; set; } = string.Empty;
    public string Recipient { get; set; } = string.Empty;
    public string OtpCode { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
    public string ConfirmPassword { get; set; } = string.Empty;
}

public class CountryDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Iso2 { get; set; } = string.Empty;
    public int PhoneCode { get; set; }
    /// <summary>
    /// For example, Name "India" with PhoneCode 91 gives "India (+91)". A PhoneCode of 0 or less
    /// drops the suffix and shows the bare name.
    /// </summary>
    public string DisplayName => PhoneCode > 0 ? $"{Name} (+{PhoneCode})" : Name;
}

public class SendPhoneOtpRequest
{
    public string? PhoneNumber { get; set; }
}

public class VerifyOtpCodeRequest
{
    public string Code { get; set; } = string.Empty;
}
