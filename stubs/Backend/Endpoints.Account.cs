// Stand-in for the learning platform's backend (not the real service): the sign-in and account
// endpoints past password login: one-time codes for sign-in, password reset, the
// mobile number and registration; Google sign-in; the country list. Codes are random, valid for
// 10 minutes, spent by use or after 5 wrong tries, written to the log, and readable by a test
// through GET /_test/otp/last?recipient=…

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Backend;

public sealed partial class Store
{
    public void AddUser(User user, string password)
    {
        user.Salt = RandomNumberGenerator.GetBytes(16);
        user.PasswordHash = Hash(password, user.Salt);
        user.CreatedAt = DateTimeOffset.UtcNow;
        lock (_gate) _users[user.Id] = user;
    }

    public void SetPassword(User user, string password)
    {
        lock (_gate) user.PasswordHash = Hash(password, user.Salt);
    }

    public void ConfirmPhone(User user, string phone)
    {
        lock (_gate) (user.PhoneNumber, user.PhoneNumberConfirmed) = (phone, true);
    }
}

public record Country(int Id, string Name, string Iso2, int PhoneCode);

/// <summary>Codes sent and not yet spent, the seed's countries and the account Google signs in as.</summary>
public sealed class AccountStore
{
    private sealed record Code(string Value, string Recipient, DateTimeOffset ExpiresAt)
    {
        public int WrongTries;
        public bool Verified;
    }

    private readonly Lock _gate = new();
    private readonly ILogger _log;
    private Dictionary<string, Code> _codes = [];
    private Dictionary<string, string> _last = [];

    public List<Country> Countries { get; private set; } = [];
    public string GoogleEmail { get; private set; } = "";

    public AccountStore(Store store, ILoggerFactory logs)
    {
        _log = logs.CreateLogger("Backend");
        store.Loaded += () => Load(store.SeedPath);
        Load(store.SeedPath);
    }

    private void Load(string seedPath)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
        using var seed = JsonDocument.Parse(File.ReadAllText(seedPath), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        lock (_gate)
        {
            Countries = seed.RootElement.GetProperty("countries").Deserialize<List<Country>>(options)!;
            GoogleEmail = seed.RootElement.GetProperty("googleAccount").GetString()!;
            _codes = [];
            _last = [];
        }
    }

    /// <summary>A new code for purpose|subject (replacing any earlier one), sent to recipient.</summary>
    public void Send(string purpose, string subject, string recipient)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_gate)
        {
            _codes[Key(purpose, subject)] = new Code(code, recipient, DateTimeOffset.UtcNow.AddMinutes(10));
            _last[Norm(recipient)] = code;
        }
        _log.LogInformation("OTP {Code} sent to {Recipient} ({Purpose})", code, recipient, purpose);
    }

    /// <summary>Whether a code was sent for purpose|subject and is still unspent.</summary>
    public bool Pending(string purpose, string subject)
    {
        lock (_gate) return _codes.TryGetValue(Key(purpose, subject), out var c) && c.ExpiresAt > DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The code's recipient when value matches the unexpired code for purpose|subject (and, with
    /// mustBeVerified, it passed Verify before); spends it when spend. Null otherwise; the fifth
    /// wrong try spends the code.
    /// </summary>
    public string? Check(string purpose, string subject, string? value, bool spend = true, bool mustBeVerified = false)
    {
        lock (_gate)
        {
            var key = Key(purpose, subject);
            if (!_codes.TryGetValue(key, out var c) || c.ExpiresAt <= DateTimeOffset.UtcNow) return null;
            if (c.Value != value?.Trim() || (mustBeVerified && !c.Verified))
            {
                if (++c.WrongTries >= 5) _codes.Remove(key);
                return null;
            }
            c.Verified = true;
            if (spend) _codes.Remove(key);
            return c.Recipient;
        }
    }

    public string? Last(string recipient)
    {
        lock (_gate) return _last.GetValueOrDefault(Norm(recipient));
    }

    private static string Key(string purpose, string subject) => $"{purpose}|{Norm(subject)}";

    private static string Norm(string s) => s.Trim().ToLowerInvariant();
}

public static partial class AccountEndpoints
{
    private const string WrongCode = "Incorrect or expired code. Please try again.";

    [GeneratedRegex(@"^\+[1-9]\d{7,14}$")]
    private static partial Regex E164();

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex Email();

    public static void MapAccountEndpoints(this WebApplication app)
    {
        var auth = app.MapGroup("api/auth");

        // Sign-in with a code: sent to the account's email or phone, whichever the identifier names.
        auth.MapPost("login-otp/send", (LoginOtpSendRequest body, Store store, AccountStore codes) =>
        {
            var id = body.Identifier?.Trim() ?? "";
            if (id.Length == 0) return Api.Fail(400, "Enter your email or phone number.");
            // reCAPTCHA expects the server to verify the token with Google. This stub only checks
            // that a token is present, so any non-empty string passes.
            if (store.Settings.Recaptcha.EnableOnLogin && string.IsNullOrWhiteSpace(body.CaptchaToken))
                return Api.Fail(400, "Please complete the verification check.");
            if (store.FindUserByLogin(id) is null) return Api.Fail(404, "No account found for that email or phone number.");
            codes.Send("login", id, id);
            return Api.Ok(new { expiresInMinutes = 10, message = $"Code sent to {id}." }, "Code sent.");
        });

        auth.MapPost("login-otp/verify", (LoginOtpVerifyRequest body, Store store, Tokens tokens, AccountStore codes) =>
        {
            var id = body.Identifier?.Trim() ?? "";
            if (store.FindUserByLogin(id) is not { } user || codes.Check("login", id, body.Otp) is null)
                return Api.Fail(401, WrongCode);
            if (!user.EmailConfirmed) return Api.Fail(403, "Please verify your account before logging in.");
            return Api.Ok(StartEndpoints.IssueSession(user, store, tokens), "Login successful.");
        });

        // Password reset: send, verify (the code stays for the reset), reset (spends it).
        auth.MapPost("send-otp", (ResetOtpRequest body, Store store, AccountStore codes) =>
        {
            var recipient = body.Recipient?.Trim() ?? "";
            if (ResetUser(body.Channel, recipient, store) is null)
                return Api.FailBool(404, body.Channel == "sms" ? "No account found with that mobile number." : "No account found with that email address.");
            codes.Send("reset", recipient, recipient);
            return Api.Ok(true, "Reset code sent.");
        });

        auth.MapPost("verify-otp", (ResetOtpRequest body, AccountStore codes) =>
            codes.Check("reset", body.Recipient ?? "", body.OtpCode, spend: false) is null
                ? Api.Fail(400, WrongCode)
                : Api.Ok(new { success = true, message = "Code verified.", otpVerified = true }));

        auth.MapPost("reset-password-otp", (ResetOtpRequest body, Store store, AccountStore codes) =>
        {
            var recipient = body.Recipient?.Trim() ?? "";
            if ((body.NewPassword?.Length ?? 0) < 8) return Api.FailBool(400, "Password must be at least 8 characters.");
            if (body.NewPassword != body.ConfirmPassword) return Api.FailBool(400, "Passwords don't match.");
            if (ResetUser(body.Channel, recipient, store) is not { } user
                || codes.Check("reset", recipient, body.OtpCode, mustBeVerified: true) is null)
                return Api.FailBool(400, WrongCode);
            store.SetPassword(user, body.NewPassword!);
            store.ClearLoginFailures(recipient);
            return Api.Ok(true, "Your password has been reset. Please log in with your new password.");
        });

        app.MapGet("api/masters/countries", (AccountStore codes) => Api.Ok(codes.Countries));

        // The signed-in user's mobile number: the code goes to the new number, which is saved
        // (confirmed) only when the code comes back.
        var me = app.MapGroup("api/auth/me").RequireBearer();
        me.MapPost("verify-phone-send-otp", (PhoneOtpRequest body, HttpContext ctx, AccountStore codes) =>
        {
            var phone = body.PhoneNumber?.Trim() ?? "";
            if (!E164().IsMatch(phone)) return Api.FailBool(400, "Enter a valid mobile number with its country code.");
            codes.Send("phone", ctx.CurrentUser().Id.ToString(), phone);
            return Api.Ok(true, "Code sent to your mobile number.");
        });

        me.MapPost("verify-phone-confirm", (PhoneOtpRequest body, HttpContext ctx, Store store, AccountStore codes) =>
        {
            var user = ctx.CurrentUser();
            if (codes.Check("phone", user.Id.ToString(), body.Code) is not { } phone) return Api.FailBool(400, WrongCode);
            store.ConfirmPhone(user, phone);
            return Api.Ok(true, "Your mobile number is verified.");
        });

        // Registration: a code to the email, and one to the phone for Indian (+91) numbers (the
        // only ones SMS reaches); the account is made when the codes come back.
        auth.MapPost("register-send-otp", (RegisterRequest body, Store store, AccountStore codes) =>
        {
            if (Invalid(body, store) is { } problem) return problem;
            codes.Send("register-email", body.Email!, body.Email!.Trim());
            var phoneSent = body.PhoneNumber!.StartsWith("+91");
            if (phoneSent) codes.Send("register-phone", body.PhoneNumber, body.PhoneNumber);
            return Api.Ok(new { emailSent = true, phoneSent, message = "Verification codes sent.", expiresInMinutes = 10 });
        });

        auth.MapPost("register-verify-and-create", (RegisterRequest body, Store store, Tokens tokens, AccountStore codes) =>
        {
            if (Invalid(body, store) is { } problem) return problem;
            var name = body.FullName?.Trim() ?? "";
            var password = body.Password ?? "";
            if (name.Length == 0) return Api.Fail(400, "Please enter your name.");
            if (password.Length < 8 || !password.Any(char.IsLetter) || !password.Any(char.IsDigit))
                return Api.Fail(400, "Password must be at least 8 characters with both a letter and a number.");
            var phoneCode = codes.Pending("register-phone", body.PhoneNumber!);
            if (codes.Check("register-email", body.Email!, body.EmailOtp, spend: false) is null
                || (phoneCode && codes.Check("register-phone", body.PhoneNumber!, body.PhoneOtp, spend: false) is null))
                return Api.Fail(400, WrongCode);
            codes.Check("register-email", body.Email!, body.EmailOtp);
            if (phoneCode) codes.Check("register-phone", body.PhoneNumber!, body.PhoneOtp);

            var parts = name.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var user = new User
            {
                Id = Guid.NewGuid(), Email = body.Email!.Trim(), FirstName = parts[0], LastName = parts.ElementAtOrDefault(1) ?? "",
                PhoneNumber = body.PhoneNumber, PhoneNumberConfirmed = phoneCode, Roles = ["Student"],
                SignupMode = "Self", SignupOrigin = "Mobile",
            };
            store.AddUser(user, password);
            return Api.Ok(StartEndpoints.IssueSession(user, store, tokens), "Account created.");
        });

        // Google: the consent screen is skipped; the seed's googleAccount is the one that signs in.
        app.MapGet("api/Auth/google/start", (string? origin, Store store, Tokens tokens, AccountStore codes) =>
        {
            if (origin != "mobile") return Api.Fail(400, "Unsupported origin.");
            if (store.FindUserByEmail(codes.GoogleEmail) is not { } user) return Api.Fail(404, "No account for this Google user.");
            var (token, _) = tokens.IssueAccessToken(user);
            return Results.Redirect($"welrinixapp://auth?token={Uri.EscapeDataString(token)}&refreshToken={Uri.EscapeDataString(store.IssueRefreshToken(user))}");
        });

        app.MapGet("_test/otp/last", (string recipient, AccountStore codes) =>
            codes.Last(recipient) is { } code ? Api.Ok(code) : Api.Fail(404, $"No code was sent to {recipient}."));

        // Replaces the version policy of its platform (until the next reset).
        app.MapPost("_test/app-versions", (AppVersionPolicy policy, Store store) =>
        {
            store.Settings.AppVersions.RemoveAll(v => v.PlatformKey.Equals(policy.PlatformKey, StringComparison.OrdinalIgnoreCase));
            store.Settings.AppVersions.Add(policy);
            return Api.Ok(true);
        });
    }

    private static User? ResetUser(string? channel, string recipient, Store store) => channel switch
    {
        "email" when recipient.Contains('@') => store.FindUserByEmail(recipient),
        "sms" when !recipient.Contains('@') => store.FindUserByLogin(recipient),
        _ => null,
    };

    private static IResult? Invalid(RegisterRequest body, Store store)
    {
        // As at login, only the captcha token's presence is checked here, not its verification
        // with reCAPTCHA.
        if (store.Settings.Recaptcha.EnableOnRegister && string.IsNullOrWhiteSpace(body.CaptchaToken))
            return Api.Fail(400, "Please complete the verification check.");
        if (!Email().IsMatch(body.Email?.Trim() ?? "")) return Api.Fail(400, "Please enter a valid email address.");
        if (!E164().IsMatch(body.PhoneNumber ?? "")) return Api.Fail(400, "Please enter a valid mobile number.");
        if (store.FindUserByEmail(body.Email!.Trim()) is not null)
            return Api.Fail(409, "An account with this email already exists. Please sign in instead.");
        return null;
    }
}

public record LoginOtpSendRequest(string? Identifier, string? CaptchaToken, Guid? TenantId);
public record LoginOtpVerifyRequest(string? Identifier, string? Otp);
public record ResetOtpRequest(string? Channel, string? Recipient, string? OtpCode, string? NewPassword, string? ConfirmPassword);
public record PhoneOtpRequest(string? PhoneNumber, string? Code);
public record RegisterRequest(
    string? CaptchaToken, Guid? TenantId, string? Email, string? PhoneNumber, string? EmailOtp, string? PhoneOtp,
    string? FullName, string? Password);
