using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Storage;
using WelriNix.Maui.Student.Components.Shared;
using WelriNix.Maui.Student.Services.Auth;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages;

public partial class LoginPage : ContentPage
{
	private async void OnResendLoginOtpTapped(object sender, TappedEventArgs e)
	{
		// Ignored while a send is in flight, during the 30-second cooldown, or before a sign-in
		// step has set the identifier; this is the only guard against double-sending, since the
		// label is re-enabled in finally.
		if (_isSendingLoginOtp || _loginOtpCooldownSecondsRemaining > 0 || _loginOtpIdentifier is null)
			return;

		_isSendingLoginOtp = true;
		ResendLoginOtpLabel.Text = "Sending…";
		ResendLoginOtpLabel.IsEnabled = false;
		HideLoginOtpStatus();

		try
		{
			var (success, message, expiresIn) = await _authApi.SendLoginOtpAsync(_loginOtpIdentifier, _loginCaptchaToken);
			if (!success)
			{
				ShowLoginOtpStatus(message ?? "Couldn't resend the code. Please try again.");
				return;
			}

			LoginOtpInstructionsLabel.Text = expiresIn is { } expiryMinutes
				? $"We sent a new 6-digit code to {_loginOtpIdentifier}. It's valid for {expiryMinutes} minutes."
				: $"We sent a new 6-digit code to {_loginOtpIdentifier}.";
			StartLoginOtpCooldown();
		}
		finally
		{
			_isSendingLoginOtp = false;
			// A successful send has already started the cooldown and set the countdown text;
			// resetting the text here only when no cooldown runs keeps that countdown visible.
			if (_loginOtpCooldownSecondsRemaining <= 0)
				ResendLoginOtpLabel.Text = "Resend code";
			// Always re-enabled, even during cooldown, because the guard at the top of the handler
			// is what actually blocks taps until the countdown reaches zero.
			ResendLoginOtpLabel.IsEnabled = true;
		}
	}

	private void StartLoginOtpCooldown()
	{
		// Stopping the old timer first means a second call never leaves two timers decrementing
		// the same counter, which would halve the countdown.
		_loginOtpCooldownTimer?.Stop();
		_loginOtpCooldownSecondsRemaining = 30;
		ResendLoginOtpLabel.Text = $"Resend code ({_loginOtpCooldownSecondsRemaining}s)";
		_loginOtpCooldownTimer = Dispatcher.CreateTimer();
		_loginOtpCooldownTimer.Interval = TimeSpan.FromSeconds(1);
		_loginOtpCooldownTimer.Tick += (_, _) =>
		{
			// Runs on the dispatcher thread, so the label updates need no marshalling. Starting
			// from 30, the text shows 29s after one tick and "Resend code" after the thirtieth.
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
		HideLoginOtpStatus();

		// Read without trimming or null checks so the password is passed exactly as typed; the
		// OTP, by contrast, is trimmed.
		var loginPassword = PasswordEntry.Text;

		var otp = LoginOtpInput.Text?.Trim();
		if (string.IsNullOrWhiteSpace(otp))
		{
			ShowLoginOtpStatus("Please enter your 6-digit code.");
			return;
		}

		if (_loginOtpIdentifier is null)
		{
			ShowLoginOtpStatus("Something went wrong. Please go back and sign in again.");
			return;
		}

		var (success, message) = await _authApi.LoginAsync(_loginOtpIdentifier, loginPassword, otp);

		if (!success)
		{
			ShowLoginOtpStatus(message ?? "Incorrect password or code.");
		}
		else
		{
			HideLoginOtpStatus();
			// On success the message value is handed to post-auth routing rather than shown as an
			// error.
			await RoutePostAuthAsync(message);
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
		// Matches an Entry inside a Grid inside a Border (fields with a trailing icon) before a
		// bare Entry inside a Border; other layouts get no focus styling.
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
		// Assumes both colour keys exist in the application resources and hold Color values; the
		// indexer and cast throw otherwise.
		mark.TextColor = (Color)Application.Current!.Resources[ok ? "WelsatroGreenText" : "WelsatroGray500"];
	}

	// ---------------------------------------------------------------
	//  REGISTER FLOW – Step 1: send OTP for new account
	// ---------------------------------------------------------------

	private async void OnSendRegisterOtpTapped(object? sender, TappedEventArgs e)
	{
		HideRegisterStatus();

		var empN = RegisterEmpNInput.Text?.Trim();
		if (string.IsNullOrWhiteSpace(empN))
		{
			ShowRegisterStatus("Please enter your employee number.");
			return;
		}

		var email = LoginInput.Text?.Trim();
		// Only a presence check for '@'; full address validation is left to the server.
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

		// Same rule as the checklist text: at least 8 characters, at least one letter and one
		// digit. Unicode letters and digits count.
		if (password.Length < 8 || !password.Any(char.IsLetter) || !password.Any(char.IsDigit))
		{
			ShowRegisterStatus("Password must be at least 8 characters with both a letter and a number.");
			return;
		}

		// Compared only after the strength check, so a weak password reports strength before
		// mismatch.
		if (password != confirmPassword)
		{
			ShowRegisterStatus("Passwords do not match.");
			return;
		}

		// Disabled before the captcha dialog so the handler cannot be re-entered while the dialog
		// or request is pending.
		RegisterSendOtpButton.IsEnabled = false;
		RegisterSendOtpButton.Text = "Sending…";

		var captchaToken = await EmpNumberCaptchaDialog.ShowAsync(this);
		// A null token means the captcha was dismissed; the button is restored and nothing is
		// sent.
		if (captchaToken is null)
		{
			RegisterSendOtpButton.IsEnabled = true;
			RegisterSendOtpButton.Text = "Send OTP";
			return;
		}

		// Clear any stale block flags from a previous failed attempt before re-checking.
		_authApi.ClearBlockFlags();

		var (success, message, expiresIn, alreadyExists, blockedTooManyOtp) =
			await _authApi.SendRegisterOtpAsync(empN, email, captchaToken);

		// Restored before the result is inspected so every outcome, including the block dialog,
		// leaves the button usable.
		RegisterSendOtpButton.IsEnabled = true;
		RegisterSendOtpButton.Text = "Send OTP";

		if (!success)
		{
			if (blockedTooManyOtp)
			{
				var blockMessage = message ?? "You've been blocked due to too many OTP requests.";
				await ShowBlockedDialogAsync(
					"Too many OTP requests",
					$"{blockMessage} You can't register or log in with OTP again right now. Try again after 24 hours.");
				return;
			}

			// The server message, when present, wins in both branches; the fallback text depends
			// on whether the account already exists.
			ShowRegisterStatus(alreadyExists
				? (message ?? "This employee number is already registered. Please sign in instead.")
				: (message ?? "Couldn't reach the server. Please try again."));
			return;
		}

		RegisterOtpInstructionsLabel.Text = expiresIn is { } expiryMinutes
			? $"We sent a 6-digit verification code to {email}. It's valid for {expiryMinutes} minutes."
			: $"We sent a 6-digit verification code to {email}. Check your inbox.";
		// The details fields stay filled so going back from the OTP step keeps them for another
		// attempt.
		await CrossFadeAsync(RegisterDetailsStep, RegisterOtpStep);
	}

	// ---------------------------------------------------------------
	//  REGISTER FLOW – Step 2: verify OTP & create student
	// ---------------------------------------------------------------

	private async void OnVerifyAndCreateTapped(object? sender, TappedEventArgs e)
	{
		HideRegisterOtpStatus();

		var otp = RegisterOtpInput.Text?.Trim();
		if (string.IsNullOrWhiteSpace(otp))
		{
			ShowRegisterOtpStatus("Please enter the verification code.");
			return;
		}

		// Takes only the code, so the employee number and e-mail from step 1 must already be held
		// by the auth service.
		var response = await _authApi.RegisterStudentAsync(otp);

		if (!response.IsSuccess)
		{
			if (response.BlockedTooManyOtp)
			{
				var blockMessage = response.Message ?? "You've been blocked due to too many failed attempts.";
				await ShowBlockedDialogAsync(
					"Account locked",
					$"{blockMessage} You can't register or log in with OTP again right now. Try again after 24 hours.");
				return;
			}
			ShowRegisterOtpStatus(response.Message ?? "Invalid code. Please try again.");
			return;
		}

		// Clear register fields on success
		LoginInput.Text = string.Empty;
		RegisterEmpNInput.Text = string.Empty;
		RegisterPasswordEntry.Text = string.Empty;
		RegisterConfirmPasswordEntry.Text = string.Empty;
		RegisterOtpInput.Text = string.Empty;
		HideRegisterOtpStatus();

		// Null is passed because registration has no message for routing, unlike the sign-in path.
		await RoutePostAuthAsync(null);
	}

	private async void OnBackToRegisterDetailsTapped(object? sender, TappedEventArgs e)
	{
		HideRegisterOtpStatus();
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
		StatusLabel.Text = message;
		StatusBorder.IsVisible = true;
	}

	private void HideStatus()
	{
		StatusBorder.IsVisible = false;
	}

}
