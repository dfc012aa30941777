using System.Net.Http.Json;
using System.Text.Json;

namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Customer self-registration.
///
///   1. GetRecaptchaPublicConfigAsync()        GET  api/notification-config/recaptcha/public
///   2. SendRegisterOtpAsync()                 POST api/auth/register-send-otp
///                                              (validates email/phone, sends OTPs)
///   3. VerifyAndCreateAsync()                 POST api/auth/register-verify-and-create
///                                              (consumes both OTPs, creates the Customer, returns JWT)
///
/// Every call uses the ApiResponse envelope: ReadResponseAsync turns Message into the
/// user-visible failure text but NEVER throws on a non-200. Never throws.
/// </summary>
public class RegisterApiService
{
    private readonly HttpClient _httpClient;

    public RegisterApiService()
    {
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri(ApiConfig.BaseUrl),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Fetch the public reCAPTCHA config.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage, RecaptchaPublicDto? Data)> GetRecaptchaPublicConfigAsync()
    {
        try
        {
            using var response = await _httpClient.GetAsync("api/notification-config/recaptcha/public");
            // The response is disposed only after ReadResponseAsync has read the body.
            return await ReadResponseAsync<RecaptchaPublicDto>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Validate email/phone and send an OTP to each contact. On success the client
    /// collects both OTPs and calls VerifyAndCreateAsync() within ExpiresInMinutes.
    /// TenantId is stamped from the app-level ApiConfig.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage, RegisterSendOtpResponse? Data)>
        SendRegisterOtpAsync(RegisterSendOtpRequest request)
    {
        try
        {
            // Overwrites any TenantId the caller set; the caller's request object is changed.
            request.TenantId = ApiConfig.TenantId;

            using var response = await _httpClient.PostAsJsonAsync("api/auth/register-send-otp", request, JsonOptions);
            return await ReadResponseAsync<RegisterSendOtpResponse>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    /// <summary>
    /// Consume both OTPs and create the customer in one step. The returned AuthResponse
    /// already carries a JWT.
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage, AuthResponse? Data)>
        VerifyAndCreateAsync(RegisterVerifyAndCreateRequest request)
    {
        try
        {
            // Same overwrite as the send-OTP step, so both steps carry the same tenant.
            request.TenantId = ApiConfig.TenantId;

            using var response = await _httpClient.PostAsJsonAsync("api/auth/register-verify-and-create", request, JsonOptions);
            return await ReadResponseAsync<AuthResponse>(response);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.", null);
        }
    }

    private static async Task<(bool Success, string? ErrorMessage, T? Data)> ReadResponseAsync<T>(HttpResponseMessage response)
    {
        // The backend can return a non-JSON/empty body on a hard 500 — a bare
        // ReadFromJsonAsync would throw JsonException. Catch it and fall through
        // to the status-aware message below.
        ApiResponse<T>? result = null;
        try
        {
            // Reading is done without checking the status first, so an error envelope's Message
            // can still reach the user.
            result = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonOptions);
        }
        catch (Exception)
        {
            // Expected on non-JSON/empty error bodies — falls through to null result.
        }

        // A 2xx with Success false is still a failure, reported with the server's Message.
        if (!response.IsSuccessStatusCode || result is null || !result.Success)
            return (false, result?.Message ?? $"Request failed ({(int)response.StatusCode}).", default);

        return (true, result.Message, result.Data);
    }
}

/// <summary>GET api/notification-config/recaptcha/public data.</summary>
public class RecaptchaPublicDto
{
    public Guid ConfigId { get; set; }
    public string? Version { get; set; }
    public string? SiteKey { get; set; }
    public decimal? MinScore { get; set; }
    public bool EnableOnLogin { get; set; }
    public bool EnableOnRegister { get; set; }
    public bool EnableOnContactForm { get; set; }
    public bool EnableOnCheckout { get; set; }
    public bool EnableOnPasswordReset { get; set; }
}

/// <summary>POST api/auth/register-send-otp body.</summary>
public class RegisterSendOtpRequest
{
    public string? CaptchaToken { get; set; }
    public Guid? TenantId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
}

/// <summary>POST api/auth/register-send-otp data.</summary>
public class RegisterSendOtpResponse
{
    public bool EmailSent { get; set; }
    public bool PhoneSent { get; set; }
    public string? Message { get; set; }
    public int ExpiresInMinutes { get; set; } = 10;
}

/// <summary>POST api/auth/register-verify-and-create body.</summary>
public class RegisterVerifyAndCreateRequest
{
    public string? CaptchaToken { get; set; }
    public string? EmailOtp { get; set; }
    public string? PhoneOtp { get; set; }
    public Guid? TenantId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
}
