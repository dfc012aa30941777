/*
 * Wraps the authentication endpoints for the student app: password login, token refresh, login by
 * one-time code, password reset by code, the current profile, the country list and phone
 * verification. Each method sends JSON over the shared HttpClient and reads the body as an
 * ApiResponse envelope. Any transport or parse failure becomes a result value instead of an
 * exception. Login, refresh and OTP verify share one rule: Success needs a good HTTP status, a
 * successful envelope with data, and a user holding the Student role. Authenticated calls read the
 * bearer token from SecureTokenStorageService on each request.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelriNix.Maui.Student.Services.Api;

public class AuthApiService
{
    /// <summary>
    /// The constructor mutates BaseAddress and Timeout on this injected instance, so the changes
    /// affect every holder of the same client. HttpClient throws if Timeout is changed after it has
    /// sent a request, so construction must happen before the client is used.
    /// </summary>
    private readonly HttpClient _httpClient;

    public AuthApiService(HttpClient httpClient)
    {
        _httpClient = httpClient;
        // The ??= keeps a base address the caller already configured and supplies the default only
        // when none is set. Relative paths such as api/auth/login resolve against it.
        _httpClient.BaseAddress ??= new Uri("https://learning-api.example/");
        _httpClient.Timeout = TimeSpan.FromSeconds(15);
    }

    public async Task<LoginResult> LoginAsync(string email, string password)
    {
        HttpResponseMessage response;
        try
        {
            var request = new LoginRequest { Email = email, Password = password };
            // Only the send sits inside this try. A thrown exception, including the 15-second
            // timeout, maps to NetworkError, while HTTP error statuses still arrive as a response
            // for the checks below.
            response = await _httpClient.PostAsJsonAsync("api/auth/login", request, JsonOptions);
        }
        catch (Exception)
        {
            return new LoginResult
            {
                Outcome = LoginOutcome.NetworkError,
                Message = "Couldn't reach the server. Check your connection and try again."
            };
        }

        ApiResponse<AuthResponse>? body = null;
        try
        {
            // The body is parsed even for error statuses so a server message can be shown. An
            // empty or non-JSON body leaves body null, which the next check treats as failure.
            body = await response.Content.ReadFromJsonAsync<ApiResponse<AuthResponse>>(JsonOptions);
        }
        catch (Exception)
        {
        }

        // All four conditions must pass. For example, a 200 whose envelope has Success false still
        // lands here and is classified by its status code.
        if (!response.IsSuccessStatusCode || body == null || !body.Success || body.Data == null)
        {
            // The server's message wins. Otherwise the status code is embedded, so a 500 with no
            // body gives "Login failed (500).".
            return new LoginResult
            {
                Outcome = OutcomeForFailedStatus(response.StatusCode),
                Message = body?.Message ?? $"Login failed ({(int)response.StatusCode})."
            };
        }

        var user = body.Data.User;
        // Authentication may have succeeded, but a non-student account is rejected here. The
        // tokens in body.Data are dropped and never reach the caller.
        if (user == null || !user.HasRole("Student"))
        {
            return new LoginResult
            {
                Outcome = LoginOutcome.WrongRole,
                Message = "This app is for students only."
            };
        }

        return new LoginResult { Outcome = LoginOutcome.Success, AuthResponse = body.Data };
    }

    /// <summary>
    /// A 403 maps to AccountNotVerified and a 429 to TooManyAttempts. Every other failed status
    /// falls to InvalidCredentials, including 500, or a 200 whose envelope failed.
    /// </summary>
    private static LoginOutcome OutcomeForFailedStatus(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Forbidden => LoginOutcome.AccountNotVerified,
        (HttpStatusCode)429 => LoginOutcome.TooManyAttempts,
        _ => LoginOutcome.InvalidCredentials
    };

    /// <summary>
    /// Exchanges a refresh token for a new AuthResponse. Unlike LoginAsync, every non-network
    /// failure is InvalidCredentials whatever the status, with a session-expired message as the
    /// fallback text.
    /// </summary>
    public async Task<LoginResult> RefreshAsync(string refreshToken)
    {
        HttpResponseMessage response;
        try
        {
            var request = new RefreshTokenRequest { RefreshToken = refreshToken };
            response = await _httpClient.PostAsJsonAsync("api/auth/refresh", request, JsonOptions);
        }
        catch (Exception)
        {
            return new LoginResult
            {
                Outcome = LoginOutcome.NetworkError,
                Message = "Couldn't reach the server. Check your connection and try again."
            };
        }

        ApiResponse<AuthResponse>? body = null;
        try
        {
            body = await response.Content.ReadFromJsonAsync<ApiResponse<AuthResponse>>(JsonOptions);
        }
        catch (Exception)
        {
        }

        if (!response.IsSuccessStatusCode || body == null || !body.Success || body.Data == null)
        {
            return new LoginResult
            {
                Outcome = LoginOutcome.InvalidCredentials,
                Message = body?.Message ?? "Session expired. Please log in again."
            };
        }

        var user = body.Data.User;
        if (user == null || !user.HasRole("Student"))
        {
            return new LoginResult
            {
                Outcome = LoginOutcome.WrongRole,
                Message = "This app is for students only."
            };
        }

        return new LoginResult { Outcome = LoginOutcome.Success, AuthResponse = body.Data };
    }

    /// <summary>
    /// Requests a login code for an identifier. On success it returns the server's message and the
    /// code lifetime in minutes, and either can be null when Data is missing. The outer catch also
    /// covers the send, so a network failure yields (false, message, null).
    /// </summary>
    public async Task<(bool ok, string message, int? expiresInMinutes)> SendLoginOtpAsync(string identifier, string? captchaToken = null)
    {
        try
        {
            var request = new LoginOtpSendRequest { Identifier = identifier, CaptchaToken = captchaToken, TenantId = ApiConfig.TenantId };
            var response = await _httpClient.PostAsJsonAsync("api/auth/login-otp/send", request, JsonOptions);

            ApiResponse<LoginOtpSendResponse>? body = null;
            try { body = await response.Content.ReadFromJsonAsync<ApiResponse<LoginOtpSendResponse>>(JsonOptions); }
            catch (Exception) { }

            if (!response.IsSuccessStatusCode || body == null || !body.Success)
                return (false, body?.Message ?? $"Couldn't send the code ({(int)response.StatusCode}).", null);

            return (true, body.Data?.Message, body.Data?.ExpiresInMinutes);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection and try again.", null);
        }
    }

    /// <summary>
    /// This is the second step after SendLoginOtpAsync with the same identifier. It applies the
    /// same status mapping and Student-role gate as LoginAsync.
    /// </summary>
    public async Task<LoginResult> VerifyLoginOtpAsync(string identifier, string otp)
    {
        HttpResponseMessage response;
        try
        {
            var request = new LoginOtpVerifyRequest { Identifier = identifier, Otp = otp };
            response = await _httpClient.PostAsJsonAsync("api/auth/login-otp/verify", request, JsonOptions);
        }
        catch (Exception)
        {
            return new LoginResult { Outcome = LoginOutcome.NetworkError, Message = "Couldn't reach the server. Check your connection and try again." };
        }

        ApiResponse<AuthResponse>? body = null;
        try { body = await response.Content.ReadFromJsonAsync<ApiResponse<AuthResponse>>(JsonOptions); }
        catch (Exception) { }

        if (!response.IsSuccessStatusCode || body == null || !body.Success || body.Data == null)
            return new LoginResult { Outcome = OutcomeForFailedStatus(response.StatusCode), Message = body?.Message ?? $"Verification failed ({(int)response.StatusCode})." };

        var user = body.Data.User;
        if (user == null || !user.HasRole("Student"))
            return new LoginResult { Outcome = LoginOutcome.WrongRole, Message = "This app is for students only." };

        return new LoginResult { Outcome = LoginOutcome.Success, AuthResponse = body.Data };
    }

    /// <summary>
    /// This is the first of three reset steps (send, verify, reset), which are meant to share
    /// channel and recipient. The envelope's bool Data is ignored; only Success and the status
    /// decide the result.
    /// </summary>
    public async Task<(bool ok, string message)> SendPasswordResetOtpAsync(string channel, string recipient)
    {
        try
        {
            var request = new SendOtpRequest { Channel = channel, Recipient = recipient, TenantId = ApiConfig.TenantId };
            var response = await _httpClient.PostAsJsonAsync("api/auth/send-otp", request, JsonOptions);

            ApiResponse<bool>? body = null;
            try { body = await response.Content.ReadFromJsonAsync<ApiResponse<bool>>(JsonOptions); }
            catch (Exception) { }

            if (!response.IsSuccessStatusCode || body == null || !body.Success)
                return (false, body?.Message ?? $"Couldn't send the reset code ({(int)response.StatusCode}).");

            return (true, body.Message);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection and try again.");
        }
    }

    public async Task<(bool ok, string message)> VerifyPasswordResetOtpAsync(string channel, string recipient, string otpCode)
    {
        try
        {
            var request = new VerifyOtpRequest { Channel = channel, Recipient = recipient, OtpCode = otpCode };
            var response = await _httpClient.PostAsJsonAsync("api/auth/verify-otp", request, JsonOptions);

            ApiResponse<OtpResultDto>? body = null;
            try { body = await response.Content.ReadFromJsonAsync<ApiResponse<OtpResultDto>>(JsonOptions); }
            catch (Exception) { }

            // A null Data fails through the != true comparison, so a 200 without data is still a
            // failure. The message falls back from the envelope to the DTO and then to the status
            // code.
            if (!response.IsSuccessStatusCode || body == null || !body.Success || body.Data?.OtpVerified != true)
                return (false, body?.Message ?? body?.Data?.Message ?? $"Couldn't verify the code ({(int)response.StatusCode}).");

            // Data cannot be null here, because the check above required OtpVerified to be true.
            return (true, body.Message ?? body.Data.Message);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection and try again.");
        }
    }

    /// <summary>
    /// This final step sends the code again with the new password and its confirmation; the two
    /// passwords are not compared here. A fixed success text is used when the server sends no
    /// message.
    /// </summary>
    public async Task<(bool ok, string message)> ResetPasswordWithOtpAsync(string channel, string recipient, string otpCode, string newPassword, string confirmPassword)
    {
        try
        {
            var request = new ResetPasswordWithOtpRequest
            {
                Channel = channel,
                Recipient = recipient,
                OtpCode = otpCode,
                NewPassword = newPassword,
                ConfirmPassword = confirmPassword
            };
            var response = await _httpClient.PostAsJsonAsync("api/auth/reset-password-otp", request, JsonOptions);

            ApiResponse<bool>? body = null;
            try { body = await response.Content.ReadFromJsonAsync<ApiResponse<bool>>(JsonOptions); }
            catch (Exception) { }

            if (!response.IsSuccessStatusCode || body == null || !body.Success)
                return (false, body?.Message ?? $"Couldn't reset your password ({(int)response.StatusCode}).");

            return (true, body.Message ?? "Your password has been reset. Please log in with your new password.");
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection and try again.");
        }
    }

    /// <summary>
    /// Loads the signed-in user's profile. A missing or blank stored token returns the
    /// not-signed-in result without any network call.
    /// </summary>
    public async Task<(bool ok, string message, AuthenticatedUser? user)> GetMeAsync()
    {
        try
        {
            var storage = new Hybrid.SecureTokenStorageService();
            var token = await storage.GetTokenAsync();

            if (string.IsNullOrWhiteSpace(token))
                return (false, "You're not signed in.", null);

            // The bearer header goes on this request, not on DefaultRequestHeaders, so the shared
            // client carries no token between calls.
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/auth/me");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var response = await _httpClient.SendAsync(request);
            ApiResponse<AuthenticatedUser>? body = null;

            try
            {
                body = await response.Content.ReadFromJsonAsync<ApiResponse<AuthenticatedUser>>(JsonOptions);
            }
            catch (Exception)
            {
            }

            if (!response.IsSuccessStatusCode || body == null || !body.Success || body.Data == null)
                return (false, body?.Message ?? $"Couldn't load your profile ({(int)response.StatusCode}).", null);

            return (true, body.Message, body.Data);
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection and try again.", null);
        }
    }

    /// <summary>
    /// Any exception, or a reply without Data, yields an empty list, so a failure and an empty
    /// catalogue look alike to callers. The token is attached only when one is stored.
    /// </summary>
    public async Task<List<CountryDto>> GetCountriesAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/masters/countries");
            var storage = new Hybrid.SecureTokenStorageService();
            var token = await storage.GetTokenAsync();
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var response = await _httpClient.SendAsync(request);
            // There is no status check. An error response that parses but lacks Data falls through
            // to the empty list, and an unparsable one reaches the catch.
            var body = await response.Content.ReadFromJsonAsync<ApiResponse<List<CountryDto>>>(JsonOptions);
            return body?.Data ?? new List<CountryDto>();
        }
        catch (Exception)
        {
            return new List<CountryDto>();
        }
    }

    /// <summary>
    /// Both phone-verification steps go through PostAuthedBoolAsync: send a code to the number
    /// here, then confirm it with ConfirmPhoneOtpAsync. The number is passed on unchanged.
    /// </summary>
    public Task<(bool ok, string message)> SendPhoneOtpAsync(string phoneNumberE164) =>
        PostAuthedBoolAsync("api/auth/me/verify-phone-send-otp", new SendPhoneOtpRequest { PhoneNumber = phoneNumberE164 });

    public Task<(bool ok, string message)> ConfirmPhoneOtpAsync(string code) =>
        PostAuthedBoolAsync("api/auth/me/verify-phone-confirm", new VerifyOtpCodeRequest { Code = code });

    /// <summary>
    /// Posts payload as JSON with the stored bearer token. It returns (true, server message) only
    /// for a 2xx status with an envelope whose Success is true; the bool Data itself is not read.
    /// </summary>
    private async Task<(bool ok, string message)> PostAuthedBoolAsync(string url, object payload)
    {
        try
        {
            var token = await new Hybrid.SecureTokenStorageService().GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return (false, "You're not signed in.");

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = JsonContent.Create(payload, options: JsonOptions);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var response = await _httpClient.SendAsync(request);
            ApiResponse<bool>? body = null;
            try { body = await response.Content.ReadFromJsonAsync<ApiResponse<bool>>(JsonOptions); }
            catch (Exception) { }

            if (response.IsSuccessStatusCode && body is { Success: true })
                return (true, body.Message);

            return (false, body?.Message ?? "Something went wrong. Please try again.");
        }
        catch (Exception)
        {
            return (false, "Couldn't reach the server. Check your connection.");
        }
    }

    /// <summary>
    /// The web defaults use camelCase names and case-insensitive reading, so Email is written as
    /// email and replies match either casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
