/*
 * Holds the login page's state: injected Google sign-in, authentication-state and auth API
 * services, show/hide toggles for the password fields, busy flags for each asynchronous action,
 * captcha tokens, and dispatcher timers paired with remaining-second counters for resend
 * cooldowns.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using WelriNix.Maui.Student.Components;
using WelriNix.Maui.Student.Services.Hybrid;
using WelriNix.Maui.Student.Components.Shared;
using WelriNix.Maui.Student.Auth;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Resources.Strings;

namespace WelriNix.Maui.Student.Pages;

public partial class LoginPage : ContentPage
{
    private readonly GoogleAuthService _googleAuth;
    private readonly StudentAuthenticationStateProvider _authState;
    private readonly AuthApiService _authApi;
    private bool _showPassword;
    private bool _showRegisterPassword;
    private bool _showRegisterConfirmPassword;
    /// <summary>
    /// Each asynchronous action has its own busy flag rather than one shared flag.
    /// </summary>
    private bool _isSubmitting;
    private bool _isGoogleSigningIn;
    private bool _isSendingOtp;
    private bool _isVerifyingAndCreating;
    private bool _showResetNewPassword;
    private bool _showResetConfirmPassword;
    private RecaptchaPublicDto? _recaptchaConfig;
    /// <summary>
    /// Login and registration each keep a separate captcha token.
    /// </summary>
    private string? _loginCaptchaToken;
    private string? _registerCaptchaToken;
    private bool _isResendingRegisterOtp;
    /// <summary>
    /// This timer and the seconds counter below form one cooldown; password reset and code login
    /// each repeat the same pairing.
    /// </summary>
    private IDispatcherTimer? _registerResendCooldownTimer;
    private int _registerResendCooldownSecondsRemaining;
    private string? _registerOtpEmail;
    private string? _registerOtpPhone;
    private int _selectedCountryIndex;
    /// <summary>
    /// Fixed clip heights: a short one for the checkbox state and a taller one for the challenge
    /// state.
    /// </summary>
    private const double RecaptchaCheckboxClipHeight = 132d;
    private const double RecaptchaChallengeClipHeight = 500d;
    
    private bool _isSendingResetCode;
    private bool _isResettingPassword;
    private string? _resetPasswordIdentifier;
    private IDispatcherTimer? _resetPasswordCooldownTimer;
    private int _resetPasswordCooldownSecondsRemaining;
    private bool _resetPasswordOtpVerified;
    /// <summary>
    /// Nullable code kept alongside the verified flag above.
    /// </summary>
    private string? _resetPasswordVerifiedOtpCode;
    private bool _isVerifyingResetOtp;

    // OTP 登入(忘記密碼式流程):發送驗證碼 → 驗證碼輸入 → 登入
    private bool _isSendingLoginOtp;
    private bool _isVerifyingLoginOtp;
    /// <summary>
    /// Identifier for the code login, which has its own cooldown timer and counter.
    /// </summary>
    private string? _loginOtpIdentifier;
    private IDispatcherTimer? _loginOtpCooldownTimer;
    private int _loginOtpCooldownSecondsRemaining;
}
