/*
 * Drives the login page's password sign-in, Google sign-in, the start of one-time-code login, and
 * a three-step forgot-password flow (request a code, verify it, set a new password). Each async
 * handler follows the same pattern. A busy flag blocks re-entry. The handler disables its button,
 * awaits one auth API call, shows the server message or a fallback in that step's status banner on
 * failure, and restores the button in finally. Reset state (identifier, verified code, channel,
 * cooldown timer) lives in fields shared by these handlers and is cleared by
 * ResetForgotPasswordState. Successful password and Google sign-ins go through CompleteLoginAsync,
 * which stores tokens and replaces the window's root page.
 */
using System.Runtime.CompilerServices;
using WelriNix.Maui.Student.Layout;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Hybrid;
using WelriNix.Maui.Student.Services.Offline;
using Keyboard = Microsoft.Maui.Keyboard;

namespace WelriNix.Maui.Student.Pages;

public partial class LoginPage : ContentPage
{
	/// <summary>
	/// Flips the show flag and keeps entry masking and the eye icon in step; IsPassword is always
	/// the inverse of the flag.
	/// </summary>
	private void OnTogglePasswordTapped(object sender, TappedEventArgs e)
	{
		_showPassword = !_showPassword;
		PasswordEntry.IsPassword = !_showPassword;
		PasswordToggleIcon.Open = _showPassword;
	}

	private async void OnForgotPasswordTapped(object sender, TappedEventArgs e)
	{
		// The reset must run before the prefill below, because it empties
		// ForgotPasswordIdentifierEntry and would wipe the copied email. It also sets the channel
		// back to email, whatever the copied text looks like.
		ResetForgotPasswordState();
		var email = EmailEntry.Text?.Trim();
		if (!string.IsNullOrWhiteSpace(email))
		{
			ForgotPasswordIdentifierEntry.Text = email;
		}
		HideStatus();

		// Hides the sign-in chrome so only the forgot-password panel remains while the containers
		// cross-fade.
		GoogleButtonBorder.IsVisible = false;
		LoginEmailDividerGrid.IsVisible = false;
		LoginHeadingSection.IsVisible = false;
		AuthTabsBar.IsVisible = false;

		await CrossFadeAsync(PasswordLoginContainer, ForgotPasswordContainer);
	}

	private async void OnBackToLoginFromForgotPasswordTapped(object sender, TappedEventArgs e)
	{
		ResetForgotPasswordState();

		// The Google button and its divider come back only when AppPlatform.IsApple is false, so
		// Apple platforms keep them hidden.
		GoogleButtonBorder.IsVisible = !AppPlatform.IsApple;
		LoginEmailDividerGrid.IsVisible = !AppPlatform.IsApple;
		LoginHeadingSection.IsVisible = true;
		AuthTabsBar.IsVisible = true;

		await CrossFadeAsync(ForgotPasswordContainer, PasswordLoginContainer);
	}

	/// <summary>
	/// Returns the flow to step 1 on the email channel. Stopping and nulling the timer keeps a
	/// later tick from rewriting the resend label. Clearing the verified flag and code makes the
	/// submit guard demand a fresh verification.
	/// </summary>
	private void ResetForgotPasswordState()
	{
		_resetPasswordCooldownTimer?.Stop();
		_resetPasswordCooldownTimer = null;
		_resetPasswordIdentifier = null;
		_resetPasswordOtpVerified = false;
		_resetPasswordVerifiedOtpCode = null;
		ForgotPasswordIdentifierEntry.Text = string.Empty;
		ForgotPasswordIdentifierEntry.IsEnabled = true;
		HideForgotPasswordStatus();
		ResetPasswordOtpBoxes.Clear();
		ResetNewPasswordEntry.Text = string.Empty;
		_showResetNewPassword = false;
		ResetNewPasswordEntry.IsPassword = true;
		ResetNewPasswordToggleIcon.Open = false;
		ResetConfirmPasswordEntry.Text = string.Empty;
		_showResetConfirmPassword = false;
		ResetConfirmPasswordEntry.IsPassword = true;
		ResetConfirmPasswordToggleIcon.Open = false;
		HideForgotPasswordOtpStatus();
		HideForgotPasswordNewPwStatus();
		ForgotPasswordVerifyStep.IsVisible = false;
		ForgotPasswordNewPasswordStep.IsVisible = false;
		ForgotPasswordSuccessStep.IsVisible = false;
		ForgotPasswordRequestStep.IsVisible = true;
		SetResetChannel("email");
		SetForgotStep(1);
	}

	private async void OnSendResetCodeTapped(object sender, TappedEventArgs e)
	{
		// The busy flag blocks a second tap while the send request is still awaiting, and the
		// finally block clears it.
		if (_isSendingResetCode) return;

		var identifier = ForgotPasswordIdentifierEntry.Text?.Trim() ?? string.Empty;
		if (string.IsNullOrWhiteSpace(identifier))
		{
			ShowForgotPasswordStatus("Enter your email or phone number to continue.");
			return;
		}

		_isSendingResetCode = true;
		SendResetCodeButtonLabel.Text = "Sending code…";
		SendResetCodeButtonBorder.IsEnabled = false;
		SendResetCodeSpinner.IsVisible = SendResetCodeSpinner.IsRunning = true;
		HideForgotPasswordStatus();

		try
		{
			// The channel comes from the email/SMS toggle, not from the identifier's content.
			var channel = _resetChannel;
			var (success, message) = await _authApi.SendPasswordResetOtpAsync(channel, identifier);
			if (!success)
			{
				ShowForgotPasswordStatus(message ?? "Couldn't send the reset code. Please try again.");
				return;
			}

			// Remembers the identifier for resend, verify and submit, and locks the entry so the
			// code on screen always belongs to that identifier.
			_resetPasswordIdentifier = identifier;
			_resetPasswordOtpVerified = false;
			_resetPasswordVerifiedOtpCode = null;
			ForgotPasswordIdentifierEntry.IsEnabled = false;
			ResetPasswordInstructionsLabel.Text = $"We sent a 6-digit code to {identifier}. It's valid for 10 minutes.";
			HideForgotPasswordOtpStatus();
			SetForgotStep(2);
			await CrossFadeAsync(ForgotPasswordRequestStep, ForgotPasswordVerifyStep);
			// The 30-second resend cooldown starts only after the panel has switched to the verify
			// step.
			StartResetPasswordCooldown();
		}
		finally
		{
			// The finally block runs after the early return on failure too, so the button is
			// restored either way.
			_isSendingResetCode = false;
			SendResetCodeButtonLabel.Text = "Send Reset Code";
			SendResetCodeButtonBorder.IsEnabled = true;
			SendResetCodeSpinner.IsVisible = SendResetCodeSpinner.IsRunning = false;
		}
	}

	private async void OnResendResetCodeTapped(object sender, TappedEventArgs e)
	{
		// The send shares _isSendingResetCode with the first send. A tap during the countdown, or
		// before any code was sent (identifier null), does nothing.
		if (_isSendingResetCode || _resetPasswordCooldownSecondsRemaining > 0 || _resetPasswordIdentifier == null)
			return;

		_isSendingResetCode = true;
		ResendResetCodeLabel.Text = "Sending…";
		ResendResetCodeLabel.IsEnabled = false;
		HideForgotPasswordOtpStatus();
		try
		{
			var channel = _resetChannel;
			var (success, message) = await _authApi.SendPasswordResetOtpAsync(channel, _resetPasswordIdentifier);
			if (!success)
			{
				ShowForgotPasswordOtpStatus(message ?? "Couldn't resend the code. Please try again.");
				return;
			}

			// A fresh code invalidates any previous attempt — the user must
			// re-enter it, and any previously-verified state is reset too.
			_resetPasswordOtpVerified = false;
			_resetPasswordVerifiedOtpCode = null;
			ResetPasswordOtpBoxes.Clear();
			ResetPasswordInstructionsLabel.Text =
				$"We sent a new 6-digit code to {_resetPasswordIdentifier}. It's valid for 10 minutes.";
			StartResetPasswordCooldown();
		}
		finally
		{
			_isSendingResetCode = false;
			// On success StartResetPasswordCooldown has just created a timer and written the
			// countdown text. The plain label is restored only when no timer exists, which
			// replaces the "Sending…" text after a failure.
			if (_resetPasswordCooldownTimer == null)
			{
				ResendResetCodeLabel.Text = "Resend code";
			}
			// The label is re-enabled even during a countdown; the seconds-remaining guard at the
			// top rejects taps until it reaches zero.
			ResendResetCodeLabel.IsEnabled = true;
		}
	}

	private void StartResetPasswordCooldown()
	{
		// Stops any earlier timer first so two tickers never decrement the same counter.
		_resetPasswordCooldownTimer?.Stop();
		_resetPasswordCooldownSecondsRemaining = 30;
		ResendResetCodeLabel.Text = $"Resend code ({_resetPasswordCooldownSecondsRemaining}s)";

		_resetPasswordCooldownTimer = Dispatcher.CreateTimer();
		_resetPasswordCooldownTimer.Interval = TimeSpan.FromSeconds(1);
		// Example: the counter starts at 30 and shows "(30s)". After 29 ticks it shows "(1s)". On
		// the 30th tick it reaches 0, the timer stops and is nulled, and the label reads "Resend
		// code". Timers from Dispatcher.CreateTimer tick on the dispatcher, so the label can be
		// set directly.
		_resetPasswordCooldownTimer.Tick += (_, _) =>
		{
			_resetPasswordCooldownSecondsRemaining--;
			if (_resetPasswordCooldownSecondsRemaining <= 0)
			{
				_resetPasswordCooldownTimer?.Stop();
				_resetPasswordCooldownTimer = null;
				ResendResetCodeLabel.Text = "Resend code";
			}
			else
			{
				ResendResetCodeLabel.Text = $"Resend code ({_resetPasswordCooldownSecondsRemaining}s)";
			}
		};
		_resetPasswordCooldownTimer.Start();
	}

	private static string ResetPasswordChannelFor(string identifier) =>
		identifier.Contains('@') ? "email" : "sms";

	private void OnForgotChannelEmailTapped(object sender, TappedEventArgs e) => SetResetChannel("email");
	private void OnForgotChannelSmsTapped(object sender, TappedEventArgs e) => SetResetChannel("sms");

	private void SetResetChannel(string channel)
	{
		// This stored channel is what the send, verify and reset calls pass to the API. Any value
		// other than "email" is styled as SMS but kept as given.
		_resetChannel = channel;

		var isEmail = channel == "email";
		var gold = (Color)Application.Current!.Resources["WelsatroGold"];
		var border = (Color)Application.Current.Resources["WelsatroBorder"];
		var gray500 = (Color)Application.Current.Resources["WelsatroGray500"];
		var activeBg = (Color)Application.Current.Resources["WelsatroActiveBg"];
		var white = (Color)Application.Current.Resources["WelsatroWhite"];

		FpChannelEmailButton.Stroke = isEmail ? gold : border;
		FpChannelEmailButton.BackgroundColor = isEmail ? activeBg : white;
		FpChannelEmailLabel.TextColor = isEmail ? gold : gray500;

		FpChannelSmsButton.Stroke = isEmail ? border : gold;
		FpChannelSmsButton.BackgroundColor = isEmail ? white : activeBg;
		FpChannelSmsLabel.TextColor = isEmail ? gray500 : gold;

		FpIdentifierLabel.Text = isEmail ? "Email Address" : "Mobile Number";
		ForgotPasswordIdentifierEntry.Placeholder = isEmail ? "you@example.com" : "Enter your mobile number";
		ForgotPasswordIdentifierEntry.Keyboard = isEmail ? Keyboard.Email : Keyboard.Telephone;
	}

	/// <summary>
	/// The step indicator is cumulative. Step 2 colors labels 1 and 2 gold and leaves 3 gray. Zero
	/// or less leaves all three gray, and anything above 3 makes all three gold.
	/// </summary>
	private void SetForgotStep(int step)
	{
		var gold = (Color)Application.Current!.Resources["WelsatroGold"];
		var gray500 = (Color)Application.Current.Resources["WelsatroGray500"];

		FpStepLabel1.TextColor = step >= 1 ? gold : gray500;
		FpStepLabel2.TextColor = step >= 2 ? gold : gray500;
		FpStepLabel3.TextColor = step >= 3 ? gold : gray500;
	}

	private async void OnVerifyResetOtpTapped(object sender, TappedEventArgs e)
	{
		// Verification needs an identifier from a successful send; without one the tap is ignored
		// silently.
		if (_isVerifyingResetOtp || _resetPasswordIdentifier == null) return;

		var code = ResetPasswordOtpBoxes.Code;
		// Only the length is checked here; a 5-character code shows the prompt and never reaches
		// the server.
		if (code.Length != 6)
		{
			ShowForgotPasswordOtpStatus("Please enter the complete 6-digit code.");
			return;
		}

		_isVerifyingResetOtp = true;
		VerifyResetOtpButtonBorder.IsEnabled = false;
		VerifyResetOtpSpinner.IsVisible = VerifyResetOtpSpinner.IsRunning = true;
		HideForgotPasswordOtpStatus();
		try
		{
			var channel = _resetChannel;
			var (success, message) = await _authApi.VerifyPasswordResetOtpAsync(channel, _resetPasswordIdentifier, code);
			if (!success)
			{
				ShowForgotPasswordOtpStatus(message ?? "Incorrect code. Please try again.");
				return;
			}

			_resetPasswordOtpVerified = true;
			// Keeps the exact code the server accepted, because the final reset call sends that
			// code again.
			_resetPasswordVerifiedOtpCode = code;
			SetForgotStep(3);
			await CrossFadeAsync(ForgotPasswordVerifyStep, ForgotPasswordNewPasswordStep);
		}
		finally
		{
			_isVerifyingResetOtp = false;
			VerifyResetOtpButtonBorder.IsEnabled = true;
			VerifyResetOtpSpinner.IsVisible = VerifyResetOtpSpinner.IsRunning = false;
		}
	}

	/// <summary>
	/// Going back leaves the verified flag and stored code as they are; the user only reaches the
	/// new-password step again by tapping verify.
	/// </summary>
	private async void OnBackToVerifyOtpTapped(object sender, TappedEventArgs e)
	{
		HideForgotPasswordNewPwStatus();
		SetForgotStep(2);
		await CrossFadeAsync(ForgotPasswordNewPasswordStep, ForgotPasswordVerifyStep);
	}

	private void OnToggleResetNewPasswordTapped(object sender, TappedEventArgs e)
	{
		_showResetNewPassword = !_showResetNewPassword;
		ResetNewPasswordEntry.IsPassword = !_showResetNewPassword;
		ResetNewPasswordToggleIcon.Open = _showResetNewPassword;
	}

	private void OnToggleResetConfirmPasswordTapped(object sender, TappedEventArgs e)
	{
		_showResetConfirmPassword = !_showResetConfirmPassword;
		ResetConfirmPasswordEntry.IsPassword = !_showResetConfirmPassword;
		ResetConfirmPasswordToggleIcon.Open = _showResetConfirmPassword;
	}

	private async void OnResetPasswordSubmitTapped(object sender, TappedEventArgs e)
	{
		// The checks run in order: busy or no identifier (ignored), not verified, shorter than 8,
		// mismatch. For example "abc1234" fails on length and "abc12345" passes it.
		if (_isResettingPassword || _resetPasswordIdentifier == null) return;
		if (!_resetPasswordOtpVerified || _resetPasswordVerifiedOtpCode == null)
		{
			ShowForgotPasswordNewPwStatus("Please verify your code again.");
			return;
		}

		var newPassword = ResetNewPasswordEntry.Text ?? string.Empty;
		var confirm = ResetConfirmPasswordEntry.Text ?? string.Empty;

		if (newPassword.Length < 8)
		{
			ShowForgotPasswordNewPwStatus("Password must be at least 8 characters.");
			return;
		}
		if (newPassword != confirm)
		{
			ShowForgotPasswordNewPwStatus("Passwords don't match.");
			return;
		}

		_isResettingPassword = true;
		ResetPasswordSubmitButtonLabel.Text = "Resetting…";
		ResetPasswordSubmitButtonBorder.IsEnabled = false;
		ResetPasswordSubmitSpinner.IsVisible = ResetPasswordSubmitSpinner.IsRunning = true;
		HideForgotPasswordNewPwStatus();

		try
		{
			// Both the new password and its confirmation are sent along with the channel,
			// identifier and verified code.
			var (success, message) = await _authApi.ResetPasswordWithOtpAsync(
				_resetChannel, _resetPasswordIdentifier, _resetPasswordVerifiedOtpCode, newPassword, confirm);
			if (!success)
			{
				ShowForgotPasswordNewPwStatus(message ?? "Couldn't reset your password. Please try again.");
				return;
			}

			// Copies the identifier into the login email field, even when it is a phone number.
			EmailEntry.Text = _resetPasswordIdentifier;
			SetForgotStep(3);
			await CrossFadeAsync(ForgotPasswordNewPasswordStep, ForgotPasswordSuccessStep);
		}
		finally
		{
			_isResettingPassword = false;
			ResetPasswordSubmitButtonLabel.Text = "Reset Password";
			ResetPasswordSubmitButtonBorder.IsEnabled = true;
			ResetPasswordSubmitSpinner.IsVisible = ResetPasswordSubmitSpinner.IsRunning = false;
		}
	}

	/// <summary>
	/// Stops the countdown and unlocks the identifier entry. _resetPasswordIdentifier is kept until
	/// a new successful send overwrites it.
	/// </summary>
	private async void OnBackToForgotPasswordRequestTapped(object sender, TappedEventArgs e)
	{
		_resetPasswordCooldownTimer?.Stop();
		_resetPasswordCooldownTimer = null;
		ForgotPasswordIdentifierEntry.IsEnabled = true;
		HideForgotPasswordOtpStatus();
		SetForgotStep(1);
		await CrossFadeAsync(ForgotPasswordVerifyStep, ForgotPasswordRequestStep);
	}

	private void OnForgotPasswordFieldFocused(object? sender, FocusEventArgs e)
	{
		// Entries with a toggle icon sit in a Grid inside a Border, and plain entries sit directly
		// in a Border. Either way the Border gets the highlight, and any other layout is ignored.
		if (sender is Entry entry && entry.Parent is Grid grid && grid.Parent is Border border)
		{
			SetFieldFocused(border, true);
		}
		else if (sender is Entry directEntry && directEntry.Parent is Border directBorder)
		{
			SetFieldFocused(directBorder, true);
		}
	}

	private void OnForgotPasswordFieldUnfocused(object? sender, FocusEventArgs e)
	{
		if (sender is Entry entry && entry.Parent is Grid grid && grid.Parent is Border border)
		{
			SetFieldFocused(border, false);
		}
		else if (sender is Entry directEntry && directEntry.Parent is Border directBorder)
		{
			SetFieldFocused(directBorder, false);
		}
	}

	/// <summary>
	/// Each forgot-password step has its own banner (request, code, new password), so a message
	/// appears only on the step the user is viewing.
	/// </summary>
	private void ShowForgotPasswordStatus(string message)
	{
		ForgotPasswordStatusLabel.Text = message;
		ForgotPasswordStatusBorder.IsVisible = true;
	}

	private void HideForgotPasswordStatus() => ForgotPasswordStatusBorder.IsVisible = false;

	private void ShowForgotPasswordOtpStatus(string message)
	{
		ForgotPasswordOtpStatusLabel.Text = message;
		ForgotPasswordOtpStatusBorder.IsVisible = true;
	}

	private void HideForgotPasswordOtpStatus() => ForgotPasswordOtpStatusBorder.IsVisible = false;

	private void ShowForgotPasswordNewPwStatus(string message)
	{
		ForgotPasswordNewPwStatusLabel.Text = message;
		ForgotPasswordNewPwStatusBorder.IsVisible = true;
	}

	private void HideForgotPasswordNewPwStatus() => ForgotPasswordNewPwStatusBorder.IsVisible = false;

	private async void OnGoogleSignInTapped(object sender, TappedEventArgs e)
	{
		if (_isGoogleSigningIn) return;
		_isGoogleSigningIn = true;
		GoogleButtonLabel.Text = "Signing in…";
		GoogleButtonBorder.IsEnabled = false;
		HideStatus();

		try
		{
			var result = await _googleAuth.SignInAsync();
			// An empty token from the Google flow is treated as a cancellation, not an error.
			if (string.IsNullOrEmpty(result.Token))
			{
				ShowStatus("Google sign-in was cancelled.");
				return;
			}

			// Store the token first so GetMeAsync can authenticate the request.
			await _authState.MarkUserAsAuthenticatedAsync(result.Token, result.RefreshToken);
			// The profile lookup decides the outcome. On failure or a non-student role, the tokens
			// just stored are cleared again, so no signed-in state is left behind.
			var (meOk, meMessage, user) = await _authApi.GetMeAsync();
			if (!meOk || user == null)
			{
				await _authState.MarkUserAsLoggedOutAsync();
				ShowStatus(meMessage ?? "Couldn't complete Google sign-in. Please try again.");
				return;
			}

			if (!user.HasRole("Student"))
			{
				await _authState.MarkUserAsLoggedOutAsync();
				ShowStatus("This app is for students only.");
				return;
			}

			// CompleteLoginAsync stores the same tokens a second time before continuing the login.
			await CompleteLoginAsync(new AuthResponse
			{
				Token = result.Token,
				RefreshToken = result.RefreshToken,
				User = user,
			});
		}
		catch (Exception ex)
		{
			// Surface the real failure instead of a generic message, so a
			// misconfiguration (e.g. a rejected OAuth client) is diagnosable
			// without reading a log file off the device.
			CrashLogger.Log(ex, "GoogleSignIn");
			// Shows the exception type name and message alongside the logged crash entry.
			ShowStatus($"Google sign-in failed: {ex.GetType().Name} — {ex.Message}");
		}
		finally
		{
			_isGoogleSigningIn = false;
			GoogleButtonLabel.Text = "Sign in with Google";
			GoogleButtonBorder.IsEnabled = true;
		}
	}

	private async void OnRegisterGoogleSignInTapped(object sender, TappedEventArgs e)
	{
		// Shares _isGoogleSigningIn with the login-tab Google button, so only one Google flow runs
		// at a time. Errors go to the register banner, and exceptions get a generic message here.
		if (_isGoogleSigningIn) return;
		_isGoogleSigningIn = true;
		RegisterGoogleButtonLabel.Text = "Signing in…";
		RegisterGoogleButtonBorder.IsEnabled = false;
		HideRegisterStatus();

		try
		{
			var result = await _googleAuth.SignInAsync();
			if (string.IsNullOrEmpty(result.Token))
			{
				ShowRegisterStatus("Google sign-in was cancelled.");
				return;
			}

			// Store the token first so GetMeAsync can authenticate the request.
			await _authState.MarkUserAsAuthenticatedAsync(result.Token, result.RefreshToken);
			var (meOk, meMessage, user) = await _authApi.GetMeAsync();
			if (!meOk || user == null)
			{
				await _authState.MarkUserAsLoggedOutAsync();
				ShowRegisterStatus(meMessage ?? "Couldn't complete Google sign-in. Please try again.");
				return;
			}

			if (!user.HasRole("Student"))
			{
				await _authState.MarkUserAsLoggedOutAsync();
				ShowRegisterStatus("This app is for students only.");
				return;
			}

			await CompleteLoginAsync(new AuthResponse
			{
				Token = result.Token,
				RefreshToken = result.RefreshToken,
				User = user,
			});
		}
		catch (Exception ex)
		{
			CrashLogger.Log(ex, "GoogleSignIn");
			ShowRegisterStatus("Couldn't sign in with Google. Please try again.");
		}
		finally
		{
			_isGoogleSigningIn = false;
			RegisterGoogleButtonLabel.Text = "Sign up with Google";
			RegisterGoogleButtonBorder.IsEnabled = true;
		}
	}

	private async void OnLoginSubmitTapped(object sender, TappedEventArgs e)
	{
		if (_isSubmitting) return;

		// Both fields are checked as raw text; only the email is trimmed before sending, and the
		// password is sent exactly as typed.
		if (string.IsNullOrWhiteSpace(EmailEntry.Text) || string.IsNullOrWhiteSpace(PasswordEntry.Text))
		{
			ShowStatus("Enter your email and password to continue.");
			return;
		}

		// Require the human-verification widget to be completed first (only
		// for sites that actually enabled it — otherwise this is always true).
		if (_recaptchaConfig?.EnableOnLogin == true && string.IsNullOrWhiteSpace(_loginCaptchaToken))
		{
			ShowStatus("Please complete the verification check above before logging in.");
			return;
		}

		_isSubmitting = true;
		SubmitButtonLabel.Text = "Logging in…";
		LoginSubmitButtonBorder.IsEnabled = false;
		LoginSubmitSpinner.IsVisible = LoginSubmitSpinner.IsRunning = true;
		HideStatus();

		try
		{
			var result = await _authApi.LoginAsync(EmailEntry.Text.Trim(), PasswordEntry.Text);
			// Each outcome prefers the server's message and falls back to fixed text.
			switch (result.Outcome)
			{
				case LoginOutcome.Success:
					// Persist credentials only after a fully successful login.
					if (RememberMeCheckBox.IsChecked)
					{
						await _credentials.SaveCredentialsAsync(EmailEntry.Text.Trim(), PasswordEntry.Text);
					}
					else
					{
						await _credentials.ClearCredentialsAsync();
					}

					// A Success outcome is taken to carry an AuthResponse.
					await CompleteLoginAsync(result.AuthResponse!);
					break;
				case LoginOutcome.WrongRole:
					ShowStatus(result.Message ?? "This app is for students only.");
					break;
				case LoginOutcome.AccountNotVerified:
					ShowStatus(result.Message ?? "Please verify your account before logging in.");
					break;
				case LoginOutcome.TooManyAttempts:
					ShowStatus(result.Message ?? "Too many attempts. Please wait a while before trying again.");
					break;
				case LoginOutcome.NetworkError:
				// NetworkError and any outcome not listed above share the generic message.
				default:
					ShowStatus(result.Message ?? "Something went wrong. Please try again.");
					break;
			}
		}
		finally
		{
			_isSubmitting = false;
			SubmitButtonLabel.Text = "Login";
			LoginSubmitButtonBorder.IsEnabled = true;
			LoginSubmitSpinner.IsVisible = LoginSubmitSpinner.IsRunning = false;
		}
	}

	private async Task CompleteLoginAsync(AuthResponse authResponse)
	{
		// A null token is stored as an empty string. The steps then run in a fixed order: tokens,
		// active user, session start, optional mobile gate, root page, update check.
		await _authState.MarkUserAsAuthenticatedAsync(authResponse.Token ?? string.Empty, authResponse.RefreshToken);

		// Record which user session is now active so the single shared offline
		// database keeps each user's own cached data isolated from other users.
		var loggedInUser = authResponse.User;
		if (loggedInUser != null)
		{
			ActiveUserTracker.SetActive(loggedInUser.Id);

			// Persist the profile so a later launch can build the main menu
			// instantly from cache instead of waiting on a network round trip.
			AuthUserCache.SaveAsync(loggedInUser);
		}

		// Send a SessionStart activity right after a fresh login.
		await new SessionApiService().StartSessionAsync();

		// If the account still needs a confirmed mobile number, require
		// entering and verifying it before reaching the app itself. A
		// failure here (offline, unexpected error) must never block login
		// outright — this is a best-effort gate, not a hard dependency.
		try
		{
			var u = authResponse.User;
			// Setup is needed when the server asks for a phone number or the user's number is
			// unconfirmed, and IsIndianOrMissingCountryCode also returns true for the stored
			// number. With no user object, a null number is passed.
			var needsMobileSetup = (authResponse.RequiresPhoneEntry || (u != null && !u.PhoneNumberConfirmed))
				&& IsIndianOrMissingCountryCode(u?.PhoneNumber);
			if (needsMobileSetup)
			{
				// The modal page receives this completion source, and login waits on its Task
				// until that page completes it.
				var phoneVerified = new TaskCompletionSource();
				await Navigation.PushModalAsync(new MobileVerificationPage(_authApi, u?.PhoneNumber, phoneVerified));
				await phoneVerified.Task;
			}
		}
		catch (Exception)
		{
			// Offline/unexpected — never block the login flow over this.
		}

		// Replaces the first window's root page with a NavigationPage around MainLayout, with its
		// bar hidden, which takes the login page out of the visible stack.
		var flyout = new MainLayout(authResponse.User);
		var navPage = new NavigationPage(flyout);
		NavigationPage.SetHasNavigationBar(flyout, false);
		Application.Current!.Windows[0].Page = navPage;

		// Start the separate update check once the user is signed in.
		var storedToken = await new WelriNix.Maui.Student.Services.Hybrid.SecureTokenStorageService().GetTokenAsync();
		WelriNix.Maui.Student.Services.Api.AppUpdateGate.CheckAsync(storedToken);
	}

	private async void OnSwitchToOtpLoginTapped(object sender, TappedEventArgs e)
	{
		HideStatus();
		// Clears any earlier code attempt before the OTP panel fades in, so stale codes, locks or
		// countdowns never show.
		ResetLoginOtpState();
		await CrossFadeAsync(PasswordLoginContainer, OtpLoginContainer);
	}

	private async void OnSwitchToPasswordLoginTapped(object sender, TappedEventArgs e)
	{
		ResetLoginOtpState();
		await CrossFadeAsync(OtpLoginContainer, PasswordLoginContainer);
	}

	private void ResetLoginOtpState()
	{
		// Mirrors the forgot-password reset: stops the countdown, forgets the identifier, unlocks
		// the entry and shows the send button again in place of the code step.
		_loginOtpCooldownTimer?.Stop();
		_loginOtpCooldownTimer = null;
		_loginOtpIdentifier = null;
		LoginOtpIdentifierEntry.Text = string.Empty;
		LoginOtpIdentifierEntry.IsEnabled = true;
		LoginOtpBoxes.Clear();
		LoginOtpCodeStep.IsVisible = false;
		SendLoginOtpButtonBorder.IsVisible = true;
		HideLoginOtpStatus();
	}

	private async void OnSendLoginOtpTapped(object sender, TappedEventArgs e)
	{
		if (_isSendingLoginOtp) return;

		var identifier = LoginOtpIdentifierEntry.Text?.Trim() ?? string.Empty;
		if (string.IsNullOrWhiteSpace(identifier))
		{
			ShowLoginOtpStatus("Enter your email or phone number to continue.");
			return;
		}

		_isSendingLoginOtp = true;
		SendLoginOtpButtonLabel.Text = "Sending code…";
		SendLoginOtpButtonBorder.IsEnabled = false;
		SendLoginOtpSpinner.IsVisible = SendLoginOtpSpinner.IsRunning = true;
		HideLoginOtpStatus();

		try
		{
			// The login-captcha token goes with the request. The server may also return an expiry
			// time in minutes.
			var (success, message, expiryMinutes) = await _authApi.SendLoginOtpAsync(identifier, _loginCaptchaToken);
			if (!success)
			{
				ShowLoginOtpStatus(message ?? "Couldn't send the code. Please try again.");
				return;
			}

			_loginOtpIdentifier = identifier;
			LoginOtpIdentifierEntry.IsEnabled = false;
			// With expiryMinutes 5 the text ends "valid for 5 minutes"; when it is null the
			// validity sentence is left out.
			LoginOtpInstructionsLabel.Text = expiryMinutes is int mins
				? $"We sent a 6-digit code to {identifier}. It's valid for {mins} minutes."
				: $"We sent a 6-digit code to {identifier}.";
			// The code step fades in over the send button before the resend countdown starts.
			await CrossFadeAsync(SendLoginOtpButtonBorder, LoginOtpCodeStep);
			StartLoginOtpCooldown();
		}
		finally
		{
			_isSendingLoginOtp = false;
			SendLoginOtpButtonLabel.Text = "Send Code";
			SendLoginOtpButtonBorder.IsEnabled = true;
			SendLoginOtpSpinner.IsVisible = SendLoginOtpSpinner.IsRunning = false;
		}
	}
}
