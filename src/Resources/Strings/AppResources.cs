/*
 * Fixed English strings for the sign-in, password-reset and registration screens, each exposed as
 * a static get-only property whose getter returns the same literal on every read. No culture
 * lookup and no resource file sit behind them, so changing the wording means editing the literal
 * here and rebuilding.
 */
namespace WelriNix.Maui.Student.Resources.Strings;

/// <summary>
/// English texts of the sign-in and registration screens, read from XAML through x:Static.
/// </summary>
public static class AppResources
{
    /// <summary>
    /// Captions of the two authentication tabs.
    /// </summary>
    public static string AuthTabCreateAccount => "Create Account";
    public static string AuthTabLogin => "Login";
    public static string BtnContinueWithGoogle => "Continue with Google";
    /// <summary>
    /// Same text as AuthTabLogin but a separate property, so editing one leaves the other
    /// unchanged.
    /// </summary>
    public static string BtnPasswordSignIn => "Login";
    public static string BtnRegisterWithGoogle => "Sign up with Google";
    public static string BtnResendOtp => "Resend OTP";
    public static string BtnSendOtp => "Send OTP";
    /// <summary>
    /// The ampersand is part of a C# literal, so it reaches the XAML through x:Static without XML
    /// escaping.
    /// </summary>
    public static string BtnVerifyAndCreate => "Verify & Create Account";
    public static string BtnVerifyOtp => "Verify Code";
    public static string ForgotBtnChannelEmail => "Email";
    public static string ForgotBtnChannelSms => "SMS";
    /// <summary>
    /// Differs from BtnResendOtp: the password-reset texts say "code" where the Btn texts say
    /// "OTP".
    /// </summary>
    public static string ForgotBtnResendCode => "Resend code";
    public static string ForgotBtnResetPassword => "Reset Password";
    public static string ForgotBtnSendCode => "Send Code";
    public static string ForgotConfirmPasswordLabel => "Confirm New Password";
    public static string ForgotIdentifierLabelEmail => "Email Address";
    public static string ForgotLinkBack => "Back";
    public static string ForgotLinkBackToLogin => "Back to login";
    public static string ForgotNewPasswordLabel => "New Password";
    /// <summary>
    /// The three step captions read Request, Verify and Reset, in that order.
    /// </summary>
    public static string ForgotStep1 => "Request";
    /// <summary>
    /// The 6-digit length appears only as text and nothing here checks a code's length, so this
    /// wording must be kept in line with the real code length by hand.
    /// </summary>
    public static string ForgotStep1Instructions => "Enter your email or mobile number and we'll send you a 6-digit code.";
    public static string ForgotStep2 => "Verify";
    public static string ForgotStep3 => "Reset";
    public static string ForgotSuccessBody => "Your password has been changed. You can now log in with your new password.";
    public static string ForgotSuccessTitle => "Password reset";
    public static string LoginAccAriaTogglePasswordVisibility => "Show or hide password";
    public static string LoginDividerEmailContinue => "or continue with email";
    public static string LoginLabelEmailOrPhone => "Email or Phone";
    public static string LoginLabelPassword => "Password";
    public static string LoginLinkForgotPassword => "Forgot password?";
    public static string LoginLinkOtpSignIn => "Sign in with a code";
    public static string LoginLinkPasswordSignIn => "Use your password";
    public static string LoginOptRememberMe => "Remember me";
    public static string LoginPlaceholderEmailPhone => "Enter your email or phone number";
    public static string LoginPlaceholderPassword => "Enter your password";
    public static string LoginSubtitle => "Sign in to continue learning";
    public static string LoginTitle => "Welcome back";
    public static string RegisterCountrySearchPlaceholder => "Search country or code";
    public static string RegisterCountrySelectTitle => "Select country code";
    /// <summary>
    /// Names no age, so the minimum age itself does not come from this string.
    /// </summary>
    public static string RegisterFormAgeRequirement => "You must meet the minimum age to create an account";
    public static string RegisterLabelConfirmPassword => "Confirm Password";
    public static string RegisterLabelEmail => "Email";
    public static string RegisterLabelFirstName => "First Name";
    public static string RegisterLabelLastName => "Last Name";
    public static string RegisterLabelPassword => "Password";
    public static string RegisterLabelPhone => "Mobile Number";
    public static string RegisterLinkBackToDetails => "Back to details";
    /// <summary>
    /// Shown as it is by the XAML (nothing formats it), so it holds no placeholder.
    /// </summary>
    public static string RegisterOtpEmailLabelFormat => "Email verification code";
    /// <summary>
    /// Says "codes" in the plural because the email and mobile verification labels each ask for
    /// their own code.
    /// </summary>
    public static string RegisterOtpInstructions => "Enter the 6-digit codes we sent you to finish creating your account.";
    /// <summary>
    /// Shown as it is by the XAML (nothing formats it), so it holds no placeholder.
    /// </summary>
    public static string RegisterOtpPhoneLabelFormat => "Mobile verification code";
    public static string RegisterPlaceholderConfirmPassword => "Re-enter your password";
    public static string RegisterPlaceholderCreatePassword => "Create a password";
    public static string RegisterPlaceholderEmail => "you@example.com";
    public static string RegisterPlaceholderFirstName => "First name";
    public static string RegisterPlaceholderLastName => "Last name";
    public static string RegisterPlaceholderPhone => "Mobile number";
    public static string RegisterPwReqDigit => "One number";
    /// <summary>
    /// The figure 8 is part of the literal only, so changing the length rule elsewhere leaves this
    /// text still stating 8.
    /// </summary>
    public static string RegisterPwReqLen => "At least 8 characters";
    public static string RegisterPwReqLower => "One lowercase letter";
    public static string RegisterPwReqSpecial => "One special character";
    public static string RegisterPwReqUpper => "One uppercase letter";
    /// <summary>
    /// Ends with a colon and holds no placeholder, so any strength value has to be shown as
    /// separate text.
    /// </summary>
    public static string RegisterPwStrengthLabel => "Password strength:";
    /// <summary>
    /// One plain sentence with no link markup, so this string alone doesn't make the terms or the
    /// policy tappable.
    /// </summary>
    public static string RegisterTermsAgree => "I agree to the Terms of Use and Privacy Policy";
}
