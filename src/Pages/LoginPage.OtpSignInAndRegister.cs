/*
 * Runs the code-entry steps of sign-in and the two-step registration flow on the login page, plus
 * banner and field-focus helpers. Sign-in resend and verify reuse the identifier and captcha token
 * kept in shared fields, and a 30-second dispatcher-timer cooldown limits how often a code can be
 * resent. Registration first checks the details form locally, asks the register API to send codes,
 * stores the email and phone the codes went to, and cross-fades to the code step. The second step
 * sends those stored values back with the entered codes and, on success, clears the form and
 * finishes through CompleteLoginAsync. Each async handler guards itself with a busy flag and
 * restores its button in a finally block.
 */
using Microsoft.Maui.Storage;
using WelriNix.Maui.Student.Components.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages;

public partial class LoginPage : ContentPage
{
	private async void OnResendLoginOtpTapped(object sender, TappedEventArgs e)
	{
		// Returns silently while a send is in flight, during the cooldown, or before any
		// identifier is stored, so extra taps do nothing; the label stays enabled during the
		// cooldown, so this guard is what blocks taps.
		if (_isSendingLoginOtp || _loginOtpCooldownSecondsRemaining > 0 || _loginOtpIdentifier is null)
			return;

		_isSendingLoginOtp = true;
		ResendLoginOtpLabel.Text = "Sending…";
		ResendLoginOtpLabel.IsEnabled = false;
		HideLoginOtpStatus();

		try
		{
			// The captcha token from the earlier sign-in step is sent again with the resend.
			var (success, message, expiresIn) = await _authApi.SendLoginOtpAsync(_loginOtpIdentifier, _loginCaptchaToken);
			if (!success)
			{
				ShowLoginOtpStatus(message ?? "Couldn't resend the code. Please try again.");
				return;
			}

			// expiresIn is nullable and the pattern binds it only when present, so 10 gives "It's
			// valid for 10 minutes." and null drops that sentence.
			LoginOtpInstructionsLabel.Text = expiresIn is { } expiryMinutes
				? $"We sent a new 6-digit code to {_loginOtpIdentifier}. It's valid for {expiryMinutes} minutes."
				: $"We sent a new 6-digit code to {_loginOtpIdentifier}.";
			// The cooldown starts only after a successful send; after a failure the finally block
			// re-enables resend at once.
			StartLoginOtpCooldown();
		}
		finally
		{
			_isSendingLoginOtp = false;
			// After success the cooldown has already set the remaining count to 30 and shown the
			// countdown, so this resets the text only on failure paths.
			if (_loginOtpCooldownSecondsRemaining <= 0)
				ResendLoginOtpLabel.Text = "Resend code";
			ResendLoginOtpLabel.IsEnabled = true;
		}
	}

	private void StartLoginOtpCooldown()
	{
		// Stops any earlier timer so two tick handlers never decrement the shared counter
		// together.
		_loginOtpCooldownTimer?.Stop();
		_loginOtpCooldownSecondsRemaining = 30;
		ResendLoginOtpLabel.Text = $"Resend code ({_loginOtpCooldownSecondsRemaining}s)";
		_loginOtpCooldownTimer = Dispatcher.CreateTimer();
		_loginOtpCooldownTimer.Interval = TimeSpan.FromSeconds(1);
		_loginOtpCooldownTimer.Tick += (_, _) =>
		{
			// Trace: the count starts at 30, and the first tick shows "Resend code (29s)". On the
			// thirtieth tick it reaches 0, the timer is stopped and cleared, and resend is allowed
			// again.
			_loginOtpCooldownSecondsRemaining--;
			if (_loginOtpCooldownSecondsRemaining <= 0)
			{
				_loginOtpCooldownTimer?.Stop();
				_loginOtpCooldownTimer = null;
				ResendLoginOtpLabel.Text = "Resend code";
			}
			else
			{
				ResendLoginOtpLabel.Text = $"Resend code ({_loginOtpCooldownSecondsRemaining}s)";
			}
		};
		_loginOtpCooldownTimer.Start();
	}

	private async void OnVerifyLoginOtpTapped(object sender, TappedEventArgs e)
	{
		if (_isVerifyingLoginOtp) return;
		HideLoginOtpStatus();

		// Only emptiness is checked here; whether the code is correct is left to the server.
		var otp = LoginOtpBoxes.Code;
		if (string.IsNullOrWhiteSpace(otp))
		{
			ShowLoginOtpStatus("Please enter your 6-digit code.");
			return;
		}

		// Verification needs the identifier stored by the sign-in step, so without it the user is
		// sent back.
		if (_loginOtpIdentifier is null)
		{
			ShowLoginOtpStatus("Something went wrong. Please go back and sign in again.");
			return;
		}

		_isVerifyingLoginOtp = true;
		VerifyLoginOtpButtonBorder.IsEnabled = false;
		VerifyLoginOtpSpinner.IsVisible = VerifyLoginOtpSpinner.IsRunning = true;
		try
		{
			var result = await _authApi.VerifyLoginOtpAsync(_loginOtpIdentifier, otp);
			// A success outcome that carries no AuthResponse is still treated as a failure.
			if (result.Outcome != LoginOutcome.Success || result.AuthResponse is null)
			{
				ShowLoginOtpStatus(result.Message ?? "Incorrect code. Please try again.");
				return;
			}

			// Awaited inside the try block, so the button and spinner are restored only after
			// login completion finishes.
			await CompleteLoginAsync(result.AuthResponse);
		}
		finally
		{
			_isVerifyingLoginOtp = false;
			VerifyLoginOtpButtonBorder.IsEnabled = true;
			VerifyLoginOtpSpinner.IsVisible = VerifyLoginOtpSpinner.IsRunning = false;
		}
	}

	private void ShowLoginOtpStatus(string message)
	{
		LoginOtpStatusLabel.Text = message;
		LoginOtpStatusBorder.IsVisible = true;
	}

	private void HideLoginOtpStatus()
	{
		LoginOtpStatusBorder.IsVisible = false;
	}

	private void OnRegisterFieldFocused(object? sender, FocusEventArgs e)
	{
		// The focus style goes on the Border around the Entry, whether the Entry sits inside a
		// Grid within that Border or directly in it. Any other layout is ignored.
		if (sender is Entry { Parent: Grid { Parent: Border borderedParent } })
			SetFieldFocused(borderedParent, true);
		else if (sender is Entry { Parent: Border borderedEntry })
			SetFieldFocused(borderedEntry, true);
	}

	private void OnRegisterFieldUnfocused(object? sender, FocusEventArgs e)
	{
		if (sender is Entry { Parent: Grid { Parent: Border borderedParent } })
			SetFieldFocused(borderedParent, false);
		else if (sender is Entry { Parent: Border borderedEntry })
			SetFieldFocused(borderedEntry, false);
	}

	// -------- Register-specific password show/hide toggles --------

	private void OnToggleRegisterPasswordTapped(object? sender, TappedEventArgs e)
	{
		// The flag means "visible", so IsPassword takes its inverse and the icon's Open state
		// matches it.
		_showRegisterPassword = !_showRegisterPassword;
		RegisterPasswordEntry.IsPassword = !_showRegisterPassword;
		RegisterPasswordToggleIcon.Open = _showRegisterPassword;
	}

	private void OnToggleRegisterConfirmPasswordTapped(object? sender, TappedEventArgs e)
	{
		_showRegisterConfirmPassword = !_showRegisterConfirmPassword;
		RegisterConfirmPasswordEntry.IsPassword = !_showRegisterConfirmPassword;
		RegisterConfirmPasswordToggleIcon.Open = _showRegisterConfirmPassword;
	}

	// -------- Password-rule checklist live update --------

	private static void SetPwRule(Label mark, bool ok)
	{
		mark.Text = ok ? "✓" : "✗";
		// Both resource keys must hold Color values in the application resources, or the cast
		// fails.
		mark.TextColor = (Color)Application.Current!.Resources[ok ? "WelsatroGreenText" : "WelsatroGray500"];
	}

	// ---------------------------------------------------------------
	//  REGISTER FLOW – Step 1: send OTP for new account
	// ---------------------------------------------------------------

	private async void OnSendRegisterOtpTapped(object? sender, TappedEventArgs e)
	{
		if (_isSendingOtp) return;
		HideRegisterStatus();

		if (string.IsNullOrWhiteSpace(GetFullRegisterName()))
		{
			ShowRegisterStatus("Please enter your name.");
			return;
		}

		var email = RegisterEmailEntry.Text?.Trim();
		// The email check is only that the trimmed text is not blank and contains '@'.
		if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
		{
			ShowRegisterStatus("Please enter a valid email address.");
			return;
		}

		var password = RegisterPasswordEntry.Text;
		var confirmPassword = RegisterConfirmPasswordEntry.Text;

		if (string.IsNullOrWhiteSpace(password))
		{
			ShowRegisterStatus("Please enter a password.");
			return;
		}

		// Example: "abcdefg1" passes, while "abcdefgh" fails for lack of a digit. char.IsLetter
		// and char.IsDigit also accept non-Latin letters and digits.
		if (password.Length < 8 || !password.Any(char.IsLetter) || !password.Any(char.IsDigit))
		{
			ShowRegisterStatus("Password must be at least 8 characters with both a letter and a number.");
			return;
		}

		// The two passwords are compared exactly as typed, without trimming.
		if (password != confirmPassword)
		{
			ShowRegisterStatus("Passwords do not match.");
			return;
		}

		// The inline check is shown whenever the server has a site key, so its token is then needed.
		if (!string.IsNullOrEmpty(_recaptchaConfig?.SiteKey) && string.IsNullOrWhiteSpace(_registerCaptchaToken))
		{
			ShowRegisterStatus("Please complete the verification check to continue.");
			return;
		}

		// Disabled before the request so the handler cannot be re-entered while the request is
		// pending.
		_isSendingOtp = true;
		SendOtpButtonLabel.Text = "Sending…";
		SendRegisterOtpButtonBorder.IsEnabled = false;
		SendRegisterOtpSpinner.IsVisible = SendRegisterOtpSpinner.IsRunning = true;
		try
		{
			var phone = GetFullRegisterPhoneNumber();
			var (success, error, data) = await _registerApi.SendRegisterOtpAsync(new RegisterSendOtpRequest
			{
				Email = email,
				PhoneNumber = phone,
				CaptchaToken = _registerCaptchaToken
			});
			if (!success)
			{
				// The server message, when present, wins.
				ShowRegisterStatus(error ?? "Couldn't send the codes. Please try again.");
				// The token was spent on this attempt, so a new check is needed for the next one.
				RefreshRegisterCaptcha();
				return;
			}

			// Kept for the resend and verify steps, which send the codes' recipients again.
			_registerOtpEmail = email;
			_registerOtpPhone = phone;
			RegisterEmailOtpBoxes.Clear();
			RegisterPhoneOtpBoxes.Clear();
			HideRegisterOtpStatus();
			// As on resend, a phone code counts as sent only for a number that counts as Indian.
			var sentToPhone = IsIndianOrMissingCountryCode(phone);
			// This visibility later decides, in OnVerifyAndCreateTapped, whether a phone code is
			// read and required.
			RegisterPhoneOtpBlock.IsVisible = sentToPhone;
			// When the response has no data, the expiry sentence is left out.
			var validity = data is null ? string.Empty : $" They're valid for {data.ExpiresInMinutes} minutes.";
			RegisterOtpInstructionsLabel.Text = sentToPhone
				? $"We sent 6-digit codes to {email} and {phone}. Enter both below to finish creating your account.{validity}"
				: $"We sent a 6-digit code to {email}. Enter it below to finish creating your account.{validity}";
			await CrossFadeAsync(RegisterDetailsStep, RegisterOtpStep);
			// The resend cooldown starts only after the cross-fade to the code step has finished.
			StartRegisterResendCooldown();
		}
		finally
		{
			// Restored whatever the result, so every outcome leaves the button usable.
			_isSendingOtp = false;
			SendOtpButtonLabel.Text = "Send OTP";
			SendRegisterOtpButtonBorder.IsEnabled = true;
			SendRegisterOtpSpinner.IsVisible = SendRegisterOtpSpinner.IsRunning = false;
		}
	}

	// ---------------------------------------------------------------
	//  REGISTER FLOW – Step 2: verify OTP & create student
	// ---------------------------------------------------------------

	private async void OnVerifyAndCreateTapped(object? sender, TappedEventArgs e)
	{
		if (_isVerifyingAndCreating) return;
		HideRegisterOtpStatus();

		var emailOtp = RegisterEmailOtpBoxes.Code;
		// phoneOtp stays null when the phone block is hidden, so only the email code is required
		// and a null PhoneOtp is sent.
		var phoneOtp = RegisterPhoneOtpBlock.IsVisible ? RegisterPhoneOtpBoxes.Code : null;
		if (string.IsNullOrWhiteSpace(emailOtp) || (phoneOtp is not null && string.IsNullOrWhiteSpace(phoneOtp)))
		{
			ShowRegisterOtpStatus("Please enter the verification code.");
			return;
		}

		_isVerifyingAndCreating = true;
		VerifyAndCreateButtonBorder.IsEnabled = false;
		VerifyAndCreateSpinner.IsVisible = VerifyAndCreateSpinner.IsRunning = true;
		try
		{
			// Email and phone come from the values stored when the codes were sent, not from the
			// current entries, while name and password are read from the form again.
			var (success, error, auth) = await _registerApi.VerifyAndCreateAsync(new RegisterVerifyAndCreateRequest
			{
				CaptchaToken = _registerCaptchaToken,
				EmailOtp = emailOtp,
				PhoneOtp = phoneOtp,
				FullName = GetFullRegisterName(),
				Email = _registerOtpEmail,
				Password = RegisterPasswordEntry.Text ?? string.Empty,
				PhoneNumber = _registerOtpPhone
			});
			if (!success || auth is null)
			{
				ShowRegisterOtpStatus(error ?? "Invalid code. Please try again.");
				return;
			}

			// Clear register fields on success
			ResetRegisterFormState();
			await CompleteLoginAsync(auth);
		}
		finally
		{
			_isVerifyingAndCreating = false;
			VerifyAndCreateButtonBorder.IsEnabled = true;
			VerifyAndCreateSpinner.IsVisible = VerifyAndCreateSpinner.IsRunning = false;
		}
	}

	private async void OnBackToRegisterDetailsTapped(object? sender, TappedEventArgs e)
	{
		HideRegisterOtpStatus();
		// Only the code-step banner is hidden; entered codes and stored recipients stay until the
		// next send replaces them.
		await CrossFadeAsync(RegisterOtpStep, RegisterDetailsStep);
	}

	// ---------------------------------------------------------------
	//  REGISTER FLOW – helpers
	// ---------------------------------------------------------------

	private void ShowRegisterStatus(string message)
	{
		RegisterStatusLabel.Text = message;
		RegisterStatusBorder.IsVisible = true;
	}

	private void HideRegisterStatus()
	{
		RegisterStatusBorder.IsVisible = false;
	}

	private void ShowRegisterOtpStatus(string message)
	{
		RegisterOtpStatusLabel.Text = message;
		RegisterOtpStatusBorder.IsVisible = true;
	}

	private void HideRegisterOtpStatus()
	{
		RegisterOtpStatusBorder.IsVisible = false;
	}

	private void ShowStatus(string message)
	{
		// Same show and hide pattern as the sign-in code and register banners, applied to the
		// page's general status banner.
		StatusLabel.Text = message;
		StatusBorder.IsVisible = true;
	}

	private void HideStatus()
	{
		StatusBorder.IsVisible = false;
	}

}
