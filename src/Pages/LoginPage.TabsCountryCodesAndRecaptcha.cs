/*
 * Runs the sign-in and create-account screen: it restores a saved session, switches between the
 * two tabs, builds the registration phone number from a country picker and drives the reCAPTCHA
 * widgets. The constructor starts three background tasks without waiting for them: loading the
 * login reCAPTCHA, trying auto-login and refilling saved credentials. Login and registration share
 * `_recaptchaConfig`, which is set by whichever load method ran last and read when the register
 * captcha is refreshed or a code is resent. Each tab switch clears both forms and then reloads the
 * reCAPTCHA for the tab being shown. The registration OTP resend uses its own reCAPTCHA bridge and
 * a 30-second cooldown.
 */
using System.Linq;
using System.Security.Cryptography;
using WelriNix.Maui.Student.Auth;
using WelriNix.Maui.Student.Components;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Hybrid;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Pages;

public partial class LoginPage : ContentPage
{
    /// <summary>
    /// Each bridge below is created once and kept for the page's lifetime. The constructor places
    /// each one in its clip container and subscribes to its challenge-state event.
    /// </summary>
    private readonly RegisterApiService _registerApi = new();
    private readonly RecaptchaWebView _registerRecaptchaBridge = new();
    private readonly RecaptchaWebView _registerResendRecaptchaBridge = new();
    private readonly SecureTokenStorageService _tokenStorage = new();
    private readonly CredentialStorageService _credentials = new();
    /// <summary>
    /// Which channel the password-reset flow uses. It starts as "email".
    /// </summary>
    private string _resetChannel = "email";

    public LoginPage(
        GoogleAuthService googleAuth,
        StudentAuthenticationStateProvider authState,
        AuthApiService authApi)
    {
        InitializeComponent();
        // On Apple platforms the create-account tab, the Google button and its divider are hidden,
        // and the login tab label is set to a plain "Login". `ResetLoginFormState` hides the
        // Google button and divider again on every reset, so they stay hidden there.
        if (AppPlatform.IsApple)
        {
            if (CreateAccountTabBorder is not null)
            {
                CreateAccountTabBorder.IsVisible = false;
            }
            if (LoginTabLabel is not null)
            {
                LoginTabLabel.Text = "Login";
            }
            if (GoogleButtonBorder is not null)
            {
                GoogleButtonBorder.IsVisible = false;
            }
            if (LoginEmailDividerGrid is not null)
            {
                LoginEmailDividerGrid.IsVisible = false;
            }
        }
        _googleAuth = googleAuth;
        _authState = authState;
        _authApi = authApi;

        // The first country code is the default dial code until the user picks another one.
        // `ResetRegisterFormState` sets the same default again.
        _selectedCountryIndex = 0;
        RegisterCountryCodeLabel.Text = CountryCodes[0].DialCode;

        // Each challenge-state handler resizes its own clip, so every bridge must be wired to its
        // matching clip here.
        RegisterRecaptchaClip.Content = _registerRecaptchaBridge;
        _registerRecaptchaBridge.ChallengeStateChanged += OnRegisterRecaptchaChallengeStateChanged;
        RegisterResendRecaptchaClip.Content = _registerResendRecaptchaBridge;
        _registerResendRecaptchaBridge.ChallengeStateChanged += OnRegisterResendRecaptchaChallengeStateChanged;

        // These run at the same time without being awaited. Errors are handled inside each method,
        // so the constructor never sees them.
        _ = LoadLoginRecaptchaAsync();
        _ = TryAutoLoginAsync();
        _ = RestoreSavedLoginDetailsAsync();
    }

    /// <summary>
    /// Tries to sign in from a stored token, in this order: no token means stop; offline means use
    /// the cached user; online means ask the server for the current user, then fall back to the
    /// refresh token. Whatever the result, the auto-login overlay is faded out at the end.
    /// </summary>
    private async Task TryAutoLoginAsync()
    {
        try
        {
            var tokenStorage = new SecureTokenStorageService();
            var token = await tokenStorage.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            // Without internet the stored token is accepted together with the locally cached user.
            // If nothing is cached, the method stops without logging the user out.
            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {
                var cachedUser = await AuthUserCache.LoadAsync();
                if (cachedUser is not null)
                {
                    await CompleteLoginAsync(new AuthResponse { Token = token, User = cachedUser });
                }
                return;
            }

            // A server-confirmed user is only accepted if it has the "Student" role. Otherwise the
            // refresh path below is tried.
            var (success, _, user) = await _authApi.GetMeAsync();
            if (success && user is not null && user.HasRole("Student"))
            {
                await CompleteLoginAsync(new AuthResponse { Token = token, User = user });
                return;
            }

            var refreshToken = await tokenStorage.GetRefreshTokenAsync();
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                await _authState.MarkUserAsLoggedOutAsync();
                return;
            }

            var refreshResult = await _authApi.RefreshAsync(refreshToken);
            if (refreshResult.Outcome == LoginOutcome.Success && refreshResult.AuthResponse is not null)
            {
                await CompleteLoginAsync(refreshResult.AuthResponse);
                return;
            }

            // A network failure during refresh leaves the stored tokens in place, so a later
            // attempt can still succeed. Any other failed outcome logs the user out.
            if (refreshResult.Outcome == LoginOutcome.NetworkError)
            {
                return;
            }

            await _authState.MarkUserAsLoggedOutAsync();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "AutoLogin");
        }
        finally
        {
            // Errors from the fade are ignored so the overlay is still hidden. Opacity is set back
            // to 1 so the overlay can be shown again later without staying transparent.
            try
            {
                await AutoLoginOverlay.FadeToAsync(0, 220, Easing.CubicOut);
            }
            catch (Exception)
            {
            }
            AutoLoginOverlay.IsVisible = false;
            AutoLoginOverlay.Opacity = 1;
        }
    }

    /// <summary>
    /// Fades and slides `hide` up by 16 units over 120 ms, then fades and slides `show` in from 16
    /// units below over 200 ms. `hide` is only animated if it is visible. Its opacity and
    /// translation are restored after hiding so it appears normally the next time it is shown.
    /// </summary>
    private static async Task CrossFadeAsync(VisualElement hide, VisualElement show)
    {
        if (hide.IsVisible)
        {
            await Task.WhenAll(
                hide.FadeToAsync(0, 120, Easing.CubicIn),
                hide.TranslateToAsync(0, -16, 120, Easing.CubicIn));
            hide.IsVisible = false;
            hide.Opacity = 1;
            hide.TranslationY = 0;
        }

        show.Opacity = 0;
        show.TranslationY = 16;
        show.IsVisible = true;
        await Task.WhenAll(
            show.FadeToAsync(1, 200, Easing.CubicOut),
            show.TranslateToAsync(0, 0, 200, Easing.CubicOut));
    }

    /// <summary>
    /// Shrinks the pill to 94% of its size and springs it back to full size over 240 ms.
    /// </summary>
    private static async Task AnimateTabSelectionAsync(Border activePill)
    {
        activePill.Scale = 0.94;
        await activePill.ScaleToAsync(1, 240, Easing.SpringOut);
    }

    /// <summary>
    /// Opens the picker with the search text cleared and the full list shown, so an earlier filter
    /// does not carry over.
    /// </summary>
    private void OnCountryCodeFieldTapped(object? sender, TappedEventArgs e)
    {
        CountryCodeSearchEntry.Text = string.Empty;
        CountryCodeList.ItemsSource = CountryCodes;
        CountryCodeModal.IsVisible = true;
    }

    private void OnCountryCodeSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Matches the trimmed text against the country name or the dial code, ignoring case. For
        // example, "44" matches any entry whose dial code contains 44. An empty query shows the
        // full list again.
        var query = e.NewTextValue?.Trim() ?? string.Empty;
        CountryCodeList.ItemsSource = string.IsNullOrEmpty(query)
            ? CountryCodes
            : CountryCodes
                .Where(c => c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                         || c.DialCode.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }

    private void OnCountryCodeRowTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Border row || row.BindingContext is not CountryCodeOption option)
        {
            return;
        }

        SelectCountryCode(option);
    }

    private void OnCountryCodeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not CountryCodeOption option)
        {
            return;
        }

        // The selection is cleared so picking the same country again raises the event again.
        CountryCodeList.SelectedItem = null;
        SelectCountryCode(option);
    }

    /// <summary>
    /// The option may come from a filtered list. That list holds the same items as `CountryCodes`,
    /// so `IndexOf` finds the option's position there. An option that is not found is ignored, and
    /// the picker stays open.
    /// </summary>
    private void SelectCountryCode(CountryCodeOption option)
    {
        var index = CountryCodes.IndexOf(option);
        if (index < 0)
        {
            return;
        }

        _selectedCountryIndex = index;
        RegisterCountryCodeLabel.Text = option.DialCode;
        CountryCodeModal.IsVisible = false;
    }

    private void OnCountryCodeModalBackgroundTapped(object? sender, TappedEventArgs e)
    {
        CountryCodeModal.IsVisible = false;
    }

    private void OnCountryCodeCardTapped(object? sender, TappedEventArgs e)
    {
    }

    /// <summary>
    /// Returns true for a blank number, a number starting with "+91", or a number with no leading
    /// "+". For example, "9876543210" and "+91 98765" give true, while "+44 7700" gives false. The
    /// resend flow uses this to decide whether a phone code was sent as well as an email code.
    /// </summary>
    private static bool IsIndianOrMissingCountryCode(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return true;
        }

        var trimmed = phone.Trim();
        if (trimmed.StartsWith("+91"))
        {
            return true;
        }

        return !trimmed.StartsWith("+");
    }

    private string GetFullRegisterPhoneNumber()
    {
        // An out-of-range index falls back to "+91".
        var dialCode = _selectedCountryIndex >= 0 && _selectedCountryIndex < CountryCodes.Count
            ? CountryCodes[_selectedCountryIndex].DialCode
            : "+91";
        var number = (RegisterPhoneEntry.Text ?? string.Empty).Trim();
        // Removes a dial code typed into the number field so it is not doubled. With "+44"
        // selected, "+44 7700 900123" becomes "+447700 900123". A different typed code is removed
        // as well: "+1 555" becomes "+44555". Spaces inside the number are kept.
        if (number.StartsWith(dialCode, StringComparison.Ordinal))
        {
            number = number.Substring(dialCode.Length).Trim();
        }
        else if (number.StartsWith("+"))
        {
            var i = 1;
            while (i < number.Length && char.IsDigit(number[i]))
            {
                i++;
            }
            number = number.Substring(i).Trim();
        }
        return dialCode + number;
    }

    private string GetFullRegisterName()
    {
        var firstName = (RegisterFirstNameEntry.Text ?? string.Empty).Trim();
        var lastName = (RegisterLastNameEntry.Text ?? string.Empty).Trim();
        // Blank parts are skipped, so a first name alone gives "Ann" rather than "Ann ".
        return string.Join(" ", new[] { firstName, lastName }.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    // ---- reCAPTCHA (login) ----

    private async Task LoadLoginRecaptchaAsync()
    {
        try
        {
            var (success, _, config) = await _registerApi.GetRecaptchaPublicConfigAsync();
            _recaptchaConfig = config;
            _loginCaptchaToken = null;
            if (!success || config is null || string.IsNullOrWhiteSpace(config.SiteKey) || !config.EnableOnLogin)
            {
                LoginRecaptchaSlot.IsVisible = false;
                return;
            }

            LoginRecaptchaSlot.IsVisible = true;
            LoginRecaptchaBridge.Reset();
            _ = RunLoginRecaptchaAsync(config.SiteKey);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "LoginPage.LoadLoginRecaptcha");
            LoginRecaptchaSlot.IsVisible = false;
        }
    }

    /// <summary>
    /// Same as the login loader, except that it has no per-login switch: the widget is shown
    /// whenever a site key exists. The clip is first set back to checkbox height, in case a
    /// challenge had expanded it.
    /// </summary>
    private async Task LoadRegisterRecaptchaAsync()
    {
        try
        {
            var (success, _, config) = await _registerApi.GetRecaptchaPublicConfigAsync();
            _recaptchaConfig = config;
            _registerCaptchaToken = null;
            RegisterRecaptchaClip.HeightRequest = RecaptchaCheckboxClipHeight;
            if (!success || config is null || string.IsNullOrWhiteSpace(config.SiteKey))
            {
                RegisterRecaptchaInlineSlot.IsVisible = false;
                return;
            }

            RegisterRecaptchaInlineSlot.IsVisible = true;
            _registerRecaptchaBridge.Reset();
            _ = RunRegisterRecaptchaAsync(config.SiteKey);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "LoginPage.LoadRegisterRecaptcha");
            RegisterRecaptchaInlineSlot.IsVisible = false;
        }
    }

    /// <summary>
    /// Waits for the user to solve the widget and stores the token that a later login request will
    /// send.
    /// </summary>
    private async Task RunLoginRecaptchaAsync(string siteKey)
    {
        try
        {
            _loginCaptchaToken = await LoginRecaptchaBridge.GetTokenAsync(siteKey);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "LoginRecaptcha");
            ShowStatus("Couldn't load the verification check. Please restart the app and try again.");
        }
    }

    private async Task RunRegisterRecaptchaAsync(string siteKey)
    {
        try
        {
            _registerCaptchaToken = await _registerRecaptchaBridge.GetTokenAsync(siteKey);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "RegisterRecaptcha");
            ShowRegisterStatus("Couldn't load the verification check. Please restart the app and try again.");
        }
    }

    /// <summary>
    /// The bridge may raise this event off the UI thread, so the change is dispatched. The clip
    /// grows to challenge height while the challenge is open and shrinks back when it closes. When
    /// it opens, the slot is scrolled into view so the challenge is not hidden below the fold.
    /// </summary>
    private void OnRegisterRecaptchaChallengeStateChanged(bool isOpen)
    {
        Dispatcher.Dispatch(() =>
        {
            RegisterRecaptchaClip.HeightRequest = isOpen ? RecaptchaChallengeClipHeight : RecaptchaCheckboxClipHeight;
            if (isOpen && RegisterRecaptchaInlineSlot.IsVisible)
            {
                _ = ScrollRegisterRecaptchaIntoViewAsync();
            }
        });
    }

    /// <summary>
    /// Scroll errors are ignored; a failed scroll only leaves the challenge off-screen.
    /// </summary>
    private async Task ScrollRegisterRecaptchaIntoViewAsync()
    {
        try
        {
            await AuthFormScrollView.ScrollToAsync(RegisterRecaptchaInlineSlot, ScrollToPosition.MakeVisible, true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The same resize-and-scroll behavior, applied to the separate bridge used for resending
    /// codes.
    /// </summary>
    private void OnRegisterResendRecaptchaChallengeStateChanged(bool isOpen)
    {
        Dispatcher.Dispatch(() =>
        {
            RegisterResendRecaptchaClip.HeightRequest = isOpen ? RecaptchaChallengeClipHeight : RecaptchaCheckboxClipHeight;
            if (isOpen && RegisterResendRecaptchaInlineSlot.IsVisible)
            {
                _ = ScrollRegisterResendRecaptchaIntoViewAsync();
            }
        });
    }

    private async Task ScrollRegisterResendRecaptchaIntoViewAsync()
    {
        try
        {
            await AuthFormScrollView.ScrollToAsync(RegisterResendRecaptchaInlineSlot, ScrollToPosition.MakeVisible, true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Clears the old token and reruns the register widget with the stored site key. Without a
    /// stored key it does nothing, leaving the token null.
    /// </summary>
    private void RefreshRegisterCaptcha()
    {
        _registerCaptchaToken = null;
        try
        {
            var siteKey = _recaptchaConfig?.SiteKey;
            if (!string.IsNullOrEmpty(siteKey))
            {
                RegisterRecaptchaClip.HeightRequest = RecaptchaCheckboxClipHeight;
                _registerRecaptchaBridge.Reset();
                _ = RunRegisterRecaptchaAsync(siteKey);
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "LoginPage.RefreshRegisterCaptcha");
        }
    }

    /// <summary>
    /// Ignored while a resend is running or the cooldown is active. Requires the email and phone
    /// saved from the details step and a loaded site key. The user must pass a fresh reCAPTCHA on
    /// the resend bridge before the codes are requested again.
    /// </summary>
    private async void OnResendRegisterOtpTapped(object? sender, TappedEventArgs e)
    {
        if (_isResendingRegisterOtp || _registerResendCooldownSecondsRemaining > 0)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_registerOtpEmail) || string.IsNullOrWhiteSpace(_registerOtpPhone))
        {
            ShowRegisterOtpStatus("Please go back and re-enter your details to resend the codes.");
            return;
        }

        var siteKey = _recaptchaConfig?.SiteKey;
        if (string.IsNullOrEmpty(siteKey))
        {
            ShowRegisterOtpStatus("Couldn't load the verification check. Please try again in a moment.");
            return;
        }

        // Set before the first await, so taps during the captcha or network wait return early.
        _isResendingRegisterOtp = true;
        ResendRegisterOtpLabel.Text = "Verify to resend…";
        HideRegisterOtpStatus();
        try
        {
            RegisterResendRecaptchaInlineSlot.IsVisible = true;
            RegisterResendRecaptchaClip.HeightRequest = RecaptchaCheckboxClipHeight;
            _registerResendRecaptchaBridge.Reset();
            var captchaToken = await _registerResendRecaptchaBridge.GetTokenAsync(siteKey);
            if (string.IsNullOrWhiteSpace(captchaToken))
            {
                ShowRegisterOtpStatus("Please complete the verification check to resend the codes.");
                return;
            }

            var (success, error, _) = await _registerApi.SendRegisterOtpAsync(new RegisterSendOtpRequest
            {
                Email = _registerOtpEmail,
                PhoneNumber = _registerOtpPhone,
                CaptchaToken = captchaToken
            });
            if (!success)
            {
                ShowRegisterOtpStatus(error ?? "Couldn't resend the codes. Please try again.");
                return;
            }

            // After a successful send, the old code boxes are cleared and the resend captcha is
            // hidden. The instructions mention the phone only when `IsIndianOrMissingCountryCode`
            // says a phone code was also sent.
            RegisterEmailOtpBoxes.Clear();
            RegisterPhoneOtpBoxes.Clear();
            RegisterResendRecaptchaInlineSlot.IsVisible = false;
            RegisterResendRecaptchaClip.HeightRequest = RecaptchaCheckboxClipHeight;
            HideRegisterOtpStatus();
            var sentToPhone = IsIndianOrMissingCountryCode(_registerOtpPhone);
            RegisterOtpInstructionsLabel.Text = sentToPhone
                ? $"We sent new 6-digit codes to {_registerOtpEmail} and {_registerOtpPhone}. Enter both below to finish creating your account."
                : "We sent a new 6-digit code to " + _registerOtpEmail + ". Enter it below to finish creating your account.";
            StartRegisterResendCooldown();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "LoginPage.OnResendRegisterOtp");
            ShowRegisterOtpStatus("Couldn't resend the codes. Please try again.");
        }
        finally
        {
            _isResendingRegisterOtp = false;
            // After a success the cooldown has already set the label to a countdown, so the label
            // is only set back when no cooldown is running.
            if (_registerResendCooldownSecondsRemaining <= 0)
            {
                ResendRegisterOtpLabel.Text = "Resend OTP";
            }
        }
    }

    /// <summary>
    /// Any earlier timer is stopped so two timers never count down at once. The count starts at 30
    /// and drops by one each second, showing "Resend OTP (29s)" and so on. When it reaches 0, the
    /// timer stops and is cleared, and the label goes back to "Resend OTP".
    /// </summary>
    private void StartRegisterResendCooldown()
    {
        _registerResendCooldownTimer?.Stop();
        _registerResendCooldownSecondsRemaining = 30;
        ResendRegisterOtpLabel.Text = $"Resend OTP ({_registerResendCooldownSecondsRemaining}s)";
        _registerResendCooldownTimer = Dispatcher.CreateTimer();
        _registerResendCooldownTimer.Interval = TimeSpan.FromSeconds(1);
        _registerResendCooldownTimer.Tick += (_, _) =>
        {
            _registerResendCooldownSecondsRemaining--;
            if (_registerResendCooldownSecondsRemaining <= 0)
            {
                _registerResendCooldownTimer?.Stop();
                _registerResendCooldownTimer = null;
                ResendRegisterOtpLabel.Text = "Resend OTP";
                return;
            }
            ResendRegisterOtpLabel.Text = $"Resend OTP ({_registerResendCooldownSecondsRemaining}s)";
        };
        _registerResendCooldownTimer.Start();
    }

    // ---- Tabs ----

    private async void OnLoginTabTapped(object? sender, TappedEventArgs e)
    {
        LoginTabBorder.BackgroundColor = (Color)Application.Current!.Resources["WelsatroWhite"];
        LoginTabBorder.Stroke = (Color)Application.Current!.Resources["WelsatroBorder"];
        LoginTabLabel.TextColor = (Color)Application.Current!.Resources["WelsatroInk"];
        CreateAccountTabBorder.BackgroundColor = Colors.Transparent;
        CreateAccountTabBorder.Stroke = Colors.Transparent;
        CreateAccountTabLabel.TextColor = (Color)Application.Current!.Resources["WelsatroGray500"];
        _ = AnimateTabSelectionAsync(LoginTabBorder);
        ResetLoginFormState();
        ResetRegisterFormState();
        await CrossFadeAsync(CreateAccountSection, LoginFormSection);
        _ = LoadLoginRecaptchaAsync();
    }

    /// <summary>
    /// Mirror of the login tab handler. After the switch it loads the register reCAPTCHA instead.
    /// </summary>
    private async void OnCreateAccountTabTapped(object? sender, TappedEventArgs e)
    {
        CreateAccountTabBorder.BackgroundColor = (Color)Application.Current!.Resources["WelsatroWhite"];
        CreateAccountTabBorder.Stroke = (Color)Application.Current!.Resources["WelsatroBorder"];
        CreateAccountTabLabel.TextColor = (Color)Application.Current!.Resources["WelsatroInk"];
        LoginTabBorder.BackgroundColor = Colors.Transparent;
        LoginTabBorder.Stroke = Colors.Transparent;
        LoginTabLabel.TextColor = (Color)Application.Current!.Resources["WelsatroGray500"];
        _ = AnimateTabSelectionAsync(CreateAccountTabBorder);
        ResetLoginFormState();
        ResetRegisterFormState();
        await CrossFadeAsync(LoginFormSection, CreateAccountSection);
        _ = LoadRegisterRecaptchaAsync();
    }

    /// <summary>
    /// Returns the login side to plain email-and-password mode: fields cleared, password masked,
    /// status hidden and captcha token dropped. The OTP-login and forgot-password panels are hidden
    /// and their state reset.
    /// </summary>
    private void ResetLoginFormState()
    {
        EmailEntry.Text = string.Empty;
        PasswordEntry.Text = string.Empty;
        _showPassword = false;
        PasswordEntry.IsPassword = true;
        PasswordToggleIcon.Open = false;
        HideStatus();
        _loginCaptchaToken = null;
        GoogleButtonBorder.IsVisible = !AppPlatform.IsApple;
        LoginEmailDividerGrid.IsVisible = !AppPlatform.IsApple;
        LoginHeadingSection.IsVisible = true;
        AuthTabsBar.IsVisible = true;
        PasswordLoginContainer.IsVisible = true;
        OtpLoginContainer.IsVisible = false;
        ResetLoginOtpState();
        ForgotPasswordContainer.IsVisible = false;
        ResetForgotPasswordState();
    }

    /// <summary>
    /// Returns registration to the details step with every field, toggle and status cleared, and
    /// the default country selected. The resend timer, cooldown and saved OTP email and phone are
    /// also cleared, so a resend cannot run until the details are submitted again.
    /// </summary>
    private void ResetRegisterFormState()
    {
        RegisterFirstNameEntry.Text = string.Empty;
        RegisterLastNameEntry.Text = string.Empty;
        RegisterEmailEntry.Text = string.Empty;
        RegisterPhoneEntry.Text = string.Empty;
        RegisterPasswordEntry.Text = string.Empty;
        _showRegisterPassword = false;
        RegisterPasswordEntry.IsPassword = true;
        RegisterPasswordToggleIcon.Open = false;
        RegisterConfirmPasswordEntry.Text = string.Empty;
        _showRegisterConfirmPassword = false;
        RegisterConfirmPasswordEntry.IsPassword = true;
        RegisterConfirmPasswordToggleIcon.Open = false;
        RegisterPasswordChecklist.IsVisible = false;
        RegisterPasswordStrengthSection.IsVisible = false;
        _selectedCountryIndex = 0;
        RegisterCountryCodeLabel.Text = CountryCodes[0].DialCode;
        RegisterTermsCheckBox.IsChecked = false;
        HideRegisterStatus();
        _registerCaptchaToken = null;
        RegisterRecaptchaInlineSlot.IsVisible = false;
        RegisterRecaptchaClip.HeightRequest = RecaptchaCheckboxClipHeight;
        RegisterEmailOtpBoxes.Clear();
        RegisterPhoneOtpBoxes.Clear();
        HideRegisterOtpStatus();
        RegisterOtpStep.IsVisible = false;
        RegisterDetailsStep.IsVisible = true;
        _registerResendCooldownTimer?.Stop();
        _registerResendCooldownTimer = null;
        _registerResendCooldownSecondsRemaining = 0;
        _isResendingRegisterOtp = false;
        _registerOtpEmail = null;
        _registerOtpPhone = null;
        ResendRegisterOtpLabel.Text = "Resend OTP";
        RegisterResendRecaptchaInlineSlot.IsVisible = false;
        RegisterResendRecaptchaClip.HeightRequest = RecaptchaCheckboxClipHeight;
        _registerResendRecaptchaBridge.Reset();
    }

    private void OnRememberMeLabelTapped(object? sender, TappedEventArgs e)
    {
        RememberMeCheckBox.Toggle();
    }

    /// <summary>
    /// If credentials were saved, fills both fields and ticks remember-me. Any error is ignored and
    /// the form stays empty.
    /// </summary>
    private async Task RestoreSavedLoginDetailsAsync()
    {
        try
        {
            var saved = await _credentials.GetSavedCredentialsAsync();
            if (saved is not null)
            {
                EmailEntry.Text = saved.Email;
                PasswordEntry.Text = saved.Password;
                RememberMeCheckBox.IsChecked = true;
            }
        }
        catch (Exception)
        {
        }
    }

    private void OnRegisterTermsTapped(object? sender, TappedEventArgs e)
    {
        RegisterTermsCheckBox.Toggle();
    }

    // ---- Focus border ----

    private void OnEmailEntryFocused(object? sender, FocusEventArgs e) => SetFieldFocused(EmailFieldBorder, true);

    private void OnEmailEntryUnfocused(object? sender, FocusEventArgs e) => SetFieldFocused(EmailFieldBorder, false);

    private void OnPasswordEntryFocused(object? sender, FocusEventArgs e) => SetFieldFocused(PasswordFieldBorder, true);

    private void OnPasswordEntryUnfocused(object? sender, FocusEventArgs e) => SetFieldFocused(PasswordFieldBorder, false);

    /// <summary>
    /// Uses a gold stroke while the field has focus and the normal border color otherwise.
    /// </summary>
    private void SetFieldFocused(Border fieldBorder, bool isFocused)
    {
        fieldBorder.Stroke = isFocused
            ? (Color)Application.Current!.Resources["WelsatroGold"]
            : (Color)Application.Current!.Resources["WelsatroBorder"];
    }
}
