/*
 * Exercises the student app's sign-in and account flows against the test backend: password,
 * one-time code, Google, registration, password reset, mobile verification, update checks and
 * logout. Tests drive the login page by element names and read the codes the backend last issued
 * through _test/otp. Results are checked through the tokens in h.SecureStorage and the backend's
 * user sessions. Driver.Start(h) starts a new host over the same secure storage, as the
 * refresh-token checks show. Tests use it to see what a restart keeps.
 */
using System.Text.Json.Nodes;
using Headless;
using WelriNix.Maui.Student.Layout;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Services.Api;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

/// Sign-in and account jobs against the backend stand-in.
public class SignInTests
{
    /// <summary>
    /// The secure-storage keys of the access token and the refresh token.
    /// </summary>
    const string Token = Driver.TokenKey, Refresh = "welrinix_refresh_token";
    /// <summary>
    /// Passed as the before action, so the platform is set before the app starts and chooses which
    /// sign-in options to show.
    /// </summary>
    static readonly Action<HeadlessHost> Android = o => o.DeviceInfo.Platform = DevicePlatform.Android;

    /// <summary>
    /// Reads the last code issued to a recipient. The recipient is escaped because phone numbers
    /// start with '+', which would otherwise turn into a space in a query.
    /// </summary>
    static string Otp(string recipient) => (string)Driver.StandIn(HttpMethod.Get, "_test/otp/last?recipient=" + Uri.EscapeDataString(recipient))!;

    /// A refusal the app passes on from the server: the status banner shows, the login screen stays and no token is kept.
    static void Refused(HeadlessHost h, string banner)
    {
        h.Until(() => h.Find<VisualElement>(banner).IsVisible, banner);
        Assert.IsType<LoginPage>(h.CurrentPage);
        Assert.False(h.SecureStorage.Values.ContainsKey(Token));
    }

    /// <summary>
    /// Finds one of the student's sessions by id. Single throws if the session is missing or listed
    /// twice.
    /// </summary>
    static JsonNode Session(Guid id) =>
        Driver.StandIn(HttpMethod.Get, $"_test/users/{Driver.StudentEmail}")!["sessions"]!.AsArray().Single(s => (Guid)s!["id"]! == id)!;

    [Fact]
    public void A_stored_session_signs_in_at_the_next_start()
    {
        var h = Driver.StartSignedIn();
        var next = Driver.Start(h).UntilMain();
        next.UntilShows("Welcome back, Asha!");
    }

    [Fact]
    public void At_start_a_rejected_token_is_refreshed_offline_the_cached_user_signs_in_and_a_failed_refresh_signs_out()
    {
        var h = Driver.StartSignedIn();
        var stored = h.SecureStorage.Values;
        var spent = stored[Refresh];
        // A corrupt access token makes the server reject it at start. The app then refreshes and
        // stores a different refresh token, as the next assertion checks.
        stored[Token] = "not-a-token";
        Driver.Start(h).UntilMain();
        Assert.NotEqual(spent, stored[Refresh]);

        // With no network the app cannot check the token, yet it still signs in the cached user.
        var offline = Driver.Start(h, o => o.Connectivity.NetworkAccess = NetworkAccess.None).UntilMain();
        offline.UntilShows("Welcome back, Asha!");

        (stored[Token], stored[Refresh]) = ("not-a-token", spent);
        var signedOut = Driver.Start(h);
        signedOut.Until(() => !stored.ContainsKey(Token) && !stored.ContainsKey(Refresh), "the tokens cleared");
        Assert.IsType<LoginPage>(signedOut.CurrentPage);
    }

    [Fact]
    public void Password_sign_in_opens_my_courses_remembers_the_user_and_refuses_empty_fields_non_students_and_a_wrong_password()
    {
        var h = Driver.Start();
        // At first only the password form shows, with the code and reset forms hidden.
        Assert.False(HeadlessHost.IsShown(h.Find<Element>("OtpLoginContainer")) || HeadlessHost.IsShown(h.Find<Element>("ForgotPasswordContainer")));
        h.SignIn(password: "");
        h.UntilShows("Enter your email and password to continue.");
        // A valid non-student account is refused by the app itself, and no token is kept.
        h.SignIn("instructor@example.com", "Teach@123");
        h.UntilShows("This app is for students only.");
        Refused(h, "StatusBorder");
        h.SignIn(password: "wrong-password");
        Refused(h, "StatusBorder");
        // Each tap flips the entry between showing the password and masking it.
        h.Tap("PasswordToggleIcon");
        h.UntilShows("#PasswordEntry <Entry> wrong-password");
        h.Tap("PasswordToggleIcon");
        h.UntilShows("#PasswordEntry <Entry> ••••");

        // With Remember me ticked, removing the token makes the next start show the login form
        // prefilled with the saved email and password.
        h.Tap("RememberMeCheckBox");
        h.SignIn();
        h.UntilMain();
        h.SecureStorage.Values.TryRemove(Token, out _);
        var next = Driver.Start(h);
        Assert.Equal(Driver.StudentEmail, next.Find<Entry>("EmailEntry").Text);
        Assert.Equal(Driver.StudentPassword, next.Find<Entry>("PasswordEntry").Text);
        // This tap unticks Remember me, so signing in this time removes the saved password from
        // storage.
        next.Tap("RememberMeCheckBox");
        next.Tap("LoginSubmitButtonBorder");
        next.UntilMain();
        next.UntilShows("Welcome back, Asha!");
        next.UntilShows("Foundations of Algebra");
        Assert.False(h.SecureStorage.Values.ContainsKey("welrinix_saved_password"));
    }

    [Fact]
    public void One_time_code_sign_in_opens_my_courses()
    {
        var h = Driver.Start();
        h.Tap("Sign in with a code");
        h.Type("LoginOtpIdentifierEntry", Driver.StudentEmail);
        h.Tap("SendLoginOtpButtonBorder");
        h.UntilShows("We sent a 6-digit code to student@example.com. It's valid for 10 minutes.");
        h.Type("LoginOtpBoxes", Otp(Driver.StudentEmail));
        h.Tap("VerifyLoginOtpButtonBorder");
        h.UntilMain();
    }

    [Fact]
    public void One_time_code_needs_an_identifier_and_the_latest_code_and_resends_only_after_the_cooldown()
    {
        var h = Driver.Start();
        h.Tap("Sign in with a code");
        // Moves through the code form, back to the password form and the login tab, then reopens
        // the code form from a known state.
        h.Tap("Use your password");
        h.Tap("LoginTabBorder");
        Assert.True(HeadlessHost.IsShown(h.Find<Element>("PasswordLoginContainer")));
        h.Tap("Sign in with a code");
        h.Tap("SendLoginOtpButtonBorder");
        h.UntilShows("Enter your email or phone number to continue.");
        h.Type("LoginOtpIdentifierEntry", Driver.StudentEmail);
        h.Tap("SendLoginOtpButtonBorder");
        h.UntilShows("We sent a 6-digit code to student@example.com.");
        var first = Otp(Driver.StudentEmail);
        h.Tap("VerifyLoginOtpButtonBorder");
        h.UntilShows("Please enter your 6-digit code.");

        var resend = h.Find<Label>("ResendLoginOtpLabel");
        Assert.True(HeadlessHost.IsShown(resend));
        // Tapping Resend while the cooldown runs issues no new code, so the last code stays the
        // same.
        h.Tap(resend);
        Assert.Equal(first, Otp(Driver.StudentEmail));
        // The cooldown is the last timer started. Thirty firings end it and restore the plain
        // "Resend code" label.
        var cooldown = h.Loop.Timers.Last(t => t.IsRunning);
        for (var s = 0; s < 30; s++) cooldown.Fire();
        Assert.Equal("Resend code", resend.Text);
        h.Tap(resend);
        h.UntilShows("We sent a new 6-digit code to student@example.com.");
        // A real resend starts a new countdown at once, so the label shows the remaining time
        // again.
        Assert.StartsWith("Resend code (", resend.Text);

        // After a resend the first code is refused, and only the latest one signs in.
        h.Type("LoginOtpBoxes", first);
        h.Tap("VerifyLoginOtpButtonBorder");
        Refused(h, "LoginOtpStatusBorder");
        h.Type("LoginOtpBoxes", Otp(Driver.StudentEmail));
        h.Tap("VerifyLoginOtpButtonBorder");
        h.UntilMain();
    }

    [Fact]
    public void Forgot_password_by_email_resets_it_then_only_the_new_password_signs_in()
    {
        var h = Driver.Start();
        h.Type("EmailEntry", Driver.StudentEmail);
        // The email already typed is carried over into the reset form's identifier field.
        h.Tap("Forgot password?");
        h.UntilShows("#ForgotPasswordIdentifierEntry <Entry> student@example.com");
        h.Tap("SendResetCodeButtonBorder");
        h.UntilShows("We sent a 6-digit code to student@example.com. It's valid for 10 minutes.");
        h.Type("ResetPasswordOtpBoxes", Otp(Driver.StudentEmail));
        h.Tap("VerifyResetOtpButtonBorder");
        h.Type("ResetNewPasswordEntry", "Renewed@456");
        h.Type("ResetConfirmPasswordEntry", "Renewed@456");
        h.Tap("ResetPasswordSubmitButtonBorder");
        h.UntilShows("Password reset");
        h.Tap("Back to login");

        // After the reset the old password is refused, and only the new one works.
        h.Type("PasswordEntry", Driver.StudentPassword);
        h.Tap("LoginSubmitButtonBorder");
        Refused(h, "StatusBorder");
        h.Type("PasswordEntry", "Renewed@456");
        h.Tap("LoginSubmitButtonBorder");
        h.UntilMain();
    }

    [Fact]
    public void Forgot_password_by_SMS_checks_the_code_length_and_the_new_password_rules_and_goes_back_step_by_step_to_another_number()
    {
        var h = Driver.Start();
        h.Tap("Forgot password?");
        h.Tap("FpChannelSmsButton");
        h.UntilShows("Mobile Number");
        h.Tap("SendResetCodeButtonBorder");
        h.UntilShows("Enter your email or phone number to continue.");
        h.Type("ForgotPasswordIdentifierEntry", "+919876543210");
        h.Tap("SendResetCodeButtonBorder");
        h.UntilShows("We sent a 6-digit code to +919876543210.");
        var code = Otp("+919876543210");
        // A 5-character code is caught on the device before any request is sent.
        h.Type("ResetPasswordOtpBoxes", code[..5]);
        h.Tap("VerifyResetOtpButtonBorder");
        h.UntilShows("Please enter the complete 6-digit code.");
        h.Type("ResetPasswordOtpBoxes", code);
        h.Tap("VerifyResetOtpButtonBorder");

        // The length rule is checked first, then the match with the confirmation.
        h.Type("ResetNewPasswordEntry", "Short1");
        h.Tap("ResetPasswordSubmitButtonBorder");
        h.UntilShows("Password must be at least 8 characters.");
        h.Type("ResetNewPasswordEntry", "Renewed@456");
        h.Type("ResetConfirmPasswordEntry", "Renewed@457");
        h.Tap("ResetPasswordSubmitButtonBorder");
        h.UntilShows("Passwords don't match.");

        // Back steps from the new-password step to the verify step, then to the request step,
        // where another number can be entered.
        foreach (var step in new[] { "ForgotPasswordVerifyStep", "ForgotPasswordRequestStep" })
        {
            h.Tap("Back");
            h.Until(() => HeadlessHost.IsShown(h.Find<Element>(step)), step);
        }
        h.Type("ForgotPasswordIdentifierEntry", "+14155550123");
        h.Tap("SendResetCodeButtonBorder");
        h.UntilShows("We sent a 6-digit code to +14155550123.");
        h.Tap("Back");
        h.Tap("Back to login");
        h.Until(() => HeadlessHost.IsShown(h.Find<Element>("PasswordLoginContainer")), "the password form");
    }

    [Fact]
    public void Google_sign_in_is_offered_off_Apple_platforms_and_opens_my_courses_unless_cancelled()
    {
        // A default host hides the Google button, but a host set to Android before start shows it.
        Assert.False(HeadlessHost.IsShown(Driver.Start().Find<Border>("GoogleButtonBorder")));

        var h = Driver.Start(before: Android);
        Assert.True(HeadlessHost.IsShown(h.Find<Border>("GoogleButtonBorder")));
        // With CompleteSignIn false the recorded sign-in ends as cancelled, and the app stays on
        // the login page with a message.
        h.Recorder.CompleteSignIn = false;
        h.Tap("GoogleButtonBorder");
        h.UntilShows("Google sign-in was cancelled.");
        h.Recorder.CompleteSignIn = true;
        h.Tap("GoogleButtonBorder");
        h.UntilMain();
        h.UntilShows("Welcome back, Asha!");
    }

    [Fact]
    public void An_unconfirmed_mobile_number_is_verified_after_sign_in_before_my_courses()
    {
        var h = Driver.Start();
        h.SignIn("newstudent@example.com");
        h.Until(() => h.CurrentPage is MobileVerificationPage, "mobile verification");
        h.Tap("SendOtpButton");
        h.UntilShows("Select a country and enter your mobile number.");
        // The code goes to "+919812345678", so the app strips the space and prefixes the selected
        // country code.
        h.Type("PhoneEntry", "98123 45678");
        h.Tap("SendOtpButton");
        h.UntilShows("We've sent a 6-digit code to your mobile number.");
        h.Tap("VerifyButton");
        h.UntilShows("Enter the 6-digit code we sent you.");
        h.Type("OtpEntry", Otp("+919812345678"));
        h.Tap("VerifyButton");
        h.UntilMain();
        h.UntilShows("Welcome back, Neha!");
    }

    [Fact]
    public void Register_with_a_picked_country_code_creates_the_account_and_signs_in()
    {
        var h = Driver.Start(before: Android);
        h.Tap("CreateAccountTabBorder");
        h.Type("RegisterFirstNameEntry", "Ravi");
        h.Type("RegisterLastNameEntry", "Kumar");
        h.Type("RegisterEmailEntry", "ravi.kumar@example.com");
        // Searching the picker and choosing a row sets the country code shown next to the phone
        // field.
        h.Tap("RegisterCountryCodeLabel");
        h.Type("CountryCodeSearchEntry", "uk");
        h.Type("CountryCodeList", "UK");
        h.UntilShows("+44");
        h.Type("RegisterPhoneEntry", "7700900123");
        h.Type("RegisterPasswordEntry", "Learn2024!");
        h.Type("RegisterConfirmPasswordEntry", "Learn2024!");
        h.Tap("SendRegisterOtpButtonBorder");
        h.UntilShows("We sent a 6-digit code to ravi.kumar@example.com.");
        h.Type("RegisterEmailOtpBoxes", Otp("ravi.kumar@example.com"));
        h.Tap("VerifyAndCreateButtonBorder");
        h.UntilMain();
        h.UntilShows("Welcome back, Ravi!");
    }

    [Fact]
    public void Register_checks_email_password_match_taken_email_and_both_codes_for_Indian_numbers()
    {
        var h = Driver.Start(before: Android);
        h.Tap("CreateAccountTabBorder");
        h.Type("RegisterFirstNameEntry", "Ravi");
        h.Type("RegisterEmailEntry", "ravi");
        h.Type("RegisterPhoneEntry", "9800011122");
        h.Type("RegisterPasswordEntry", "short1");
        // Each row fixes one field and checks the next error, so the checks run in order: email
        // format, then password rule, then the password match.
        foreach (var (field, text, message) in new[]
        {
            ("RegisterEmailEntry", "ravi", "Please enter a valid email address."),
            ("RegisterEmailEntry", Driver.StudentEmail, "Password must be at least 8 characters with both a letter and a number."),
            ("RegisterPasswordEntry", "Learn2024!", "Passwords do not match."),
        })
        {
            h.Type(field, text);
            h.Tap("SendRegisterOtpButtonBorder");
            h.UntilShows(message);
        }
        // The email of an existing account passes the device checks but is refused by the server,
        // and the details step stays open.
        h.Type("RegisterConfirmPasswordEntry", "Learn2024!");
        h.Tap("SendRegisterOtpButtonBorder");
        h.Until(() => h.Find<Label>("RegisterStatusLabel").Text != "Passwords do not match.", "the server's refusal");
        Assert.True(HeadlessHost.IsShown(h.Find<Element>("RegisterDetailsStep")));
        h.Type("RegisterEmailEntry", "ravi.new@example.com");
        h.Tap("SendRegisterOtpButtonBorder");
        // An Indian number gets a code by SMS as well as by email.
        h.UntilShows("We sent 6-digit codes to ravi.new@example.com and +919800011122.");
        h.Type("RegisterEmailOtpBoxes", Otp("ravi.new@example.com"));
        // Only the email code is entered, so verifying asks for the missing code.
        h.Tap("VerifyAndCreateButtonBorder");
        h.UntilShows("Please enter the verification code.");
        // Going back keeps the details that were typed.
        h.Tap("Back to details");
        h.UntilShows("#RegisterEmailEntry <Entry> ravi.new@example.com");
    }

    [Fact]
    public void Check_for_updates_in_About_says_up_to_date_or_that_it_failed_and_a_mandatory_newer_version_blocks_until_Update_Now_opens_its_page()
    {
        var h = Driver.StartSignedIn();
        h.Tap("SettingsNavItem");
        h.Tap("AboutTabItem");
        h.Tap("Check for Updates");
        Assert.StartsWith("[alert] You're up to date", h.Dialog());
        h.Answer("OK");

        // Offline, the check fails with an alert instead of a version result.
        h.Connectivity.NetworkAccess = NetworkAccess.None;
        h.Tap("Check for Updates");
        Assert.StartsWith("[alert] Couldn't check for updates", h.Dialog());
        h.Answer("OK");
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;
        // The default proxy is static, so it is pointed at an unreachable port and restored in
        // finally to keep other tests unaffected.
        var proxy = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new System.Net.WebProxy("http://127.0.0.1:9");   // the server can't be reached
        try
        {
            h.Tap("Check for Updates");
            Assert.StartsWith("[alert] Couldn't check for updates", h.Dialog());
            h.Answer("OK");
        }
        finally { HttpClient.DefaultProxy = proxy; }

        // Registers a newer mandatory version for maccatalyst. The alert that follows shows this
        // entry's version and notes.
        Driver.StandIn(HttpMethod.Post, "_test/app-versions", new { platformKey = "maccatalyst", platformName = "macOS",
            latestVersion = "7.1", minSupportedVersion = "6.0", isMandatoryUpdate = true, updateUrl = "https://portal.example/download/mac", releaseNotes = "Faster video start." });
        h.Tap("Check for Updates");
        Assert.StartsWith("[alert] Update Required: A new version (7.1) is available. Please update to continue.", h.Dialog());
        Assert.Contains("Faster video start.", h.Dialog());
        // Update Now opens the update URL but the alert returns, so the app stays blocked.
        h.Answer("Update Now");
        Assert.Contains(new Uri("https://portal.example/download/mac"), h.Recorder.Calls.OfType<Uri>());
        Assert.StartsWith("[alert] Update Required", h.Dialog());
    }

    [Fact]
    public void Log_out_from_Settings_after_confirming_ends_the_session_and_shows_the_login_screen()
    {
        var h = Driver.StartSignedIn();
        // The session id is read before logging out, so its end reason can be looked up
        // afterwards.
        var session = ActiveSessionTracker.CurrentSessionId!.Value;
        h.Tap("SettingsNavItem");
        h.Tap("LogoutButton");
        // Cancelling the confirmation leaves the user on the main layout.
        h.Answer("Cancel");
        Assert.IsType<MainLayout>(h.CurrentPage);
        h.Tap("LogoutButton");
        h.Answer("Log out");
        h.Until(() => h.CurrentPage is LoginPage, "the login screen");
        // Confirming ends the session at the backend with reason "logout" and removes the token,
        // so the next start shows login.
        Assert.Equal("logout", (string?)Session(session)["endReason"]);
        Assert.False(h.SecureStorage.Values.ContainsKey(Token));
        Assert.IsType<LoginPage>(Driver.Start(h).CurrentPage);
    }

    [Fact]
    public void Closing_the_window_ends_the_session_as_app_closed()
    {
        var h = Driver.StartSignedIn();
        var session = ActiveSessionTracker.CurrentSessionId!.Value;
        ((IWindow)h.Window).Destroying();
        h.Until(() => (string?)Session(session)["endReason"] == "app_closed", "the session ended");
    }
}
