/*
 * Makes the user verify a mobile number before the app can go on. It loads a country list to get
 * the dial code, asks AuthApiService to send a one-time code to the number built from that country
 * and the typed digits, then confirms the typed code. The TaskCompletionSource passed in is
 * completed only after a confirmed code, just before the modal page pops itself, so a caller
 * awaiting its Task resumes at that point. One busy flag, set around each API call, drops taps
 * while a request is running.
 */
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages;

public partial class MobileVerificationPage : ContentPage
{
    private readonly AuthApiService _authApi;
    private readonly string _existingPhone;
    /// <summary>
    /// Completed by OnVerifyClicked; TrySetResult leaves an already completed source unchanged
    /// instead of throwing.
    /// </summary>
    private readonly TaskCompletionSource _completed;
    /// <summary>
    /// The async void click handlers can fire again while an earlier call is still awaiting, so
    /// each one returns early while this is true.
    /// </summary>
    private bool _busy;

    public MobileVerificationPage(AuthApiService authApi, string existingPhone, TaskCompletionSource completed)
    {
        InitializeComponent();
        _authApi = authApi;
        _existingPhone = existingPhone;
        _completed = completed;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing runs each time the page is shown, so the country list is fetched again each
        // time.
        await LoadCountriesAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        // Mobile verification is mandatory — don't let the user back out.
        return true;
    }

    private async Task LoadCountriesAsync()
    {
        try
        {
            var list = await _authApi.GetCountriesAsync();
            // An empty result is replaced by a single India entry, so the picker always has
            // something to select.
            if (list.Count == 0)
            {
                // Offline fallback — at least let an India number through.
                list = new List<CountryDto>
                {
                    new() { Name = "India", Iso2 = "IN", PhoneCode = 91 }
                };
            }

            CountryPicker.ItemsSource = list;
            // Default to India when present, else the first entry.
            var idx = list.FindIndex(c => string.Equals(c.Iso2, "IN", StringComparison.OrdinalIgnoreCase) || c.PhoneCode == 91);
            CountryPicker.SelectedIndex = idx >= 0 ? idx : 0;
        }
        catch (Exception)
        {
            // A failed fetch leaves the same single-entry list as an empty result.
            CountryPicker.ItemsSource = new List<CountryDto>
            {
                new() { Name = "India", Iso2 = "IN", PhoneCode = 91 }
            };
            CountryPicker.SelectedIndex = 0;
        }
    }

    private async void OnSendOtpClicked(object? sender, EventArgs e)
    {
        if (_busy) return;
        var phone = BuildE164();
        if (phone is null)
        {
            ShowMessage("Select a country and enter your mobile number.", isError: true);
            return;
        }

        SetBusy(true);
        var (ok, error) = await _authApi.SendPhoneOtpAsync(phone);
        SetBusy(false);

        if (ok)
        {
            OtpPanel.IsVisible = true;
            VerifyButton.IsVisible = true;
            ResendButton.IsVisible = true;
            OtpEntry.Text = string.Empty;
            OtpEntry.Focus();
            ShowMessage("We've sent a 6-digit code to your mobile number.", isError: false);
        }
        else
        {
            ShowMessage(error ?? "Something went wrong while sending the code.", isError: true);
        }
    }

    private async void OnResendClicked(object? sender, EventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        // Resends to the number now in the form, which may differ from the one the first code went
        // to.
        var (ok, error) = await _authApi.SendPhoneOtpAsync(BuildE164()!);
        SetBusy(false);
        // On success, any text the service returns replaces the default and is shown in the
        // success colour.
        ShowMessage(ok ? (error ?? "A new code has been sent.") : (error ?? "Couldn't resend the code."), isError: !ok);
    }

    private async void OnVerifyClicked(object? sender, EventArgs e)
    {
        if (_busy) return;
        var phone = BuildE164();
        var otp = OtpEntry.Text?.Trim();
        if (phone is null || string.IsNullOrEmpty(otp))
        {
            ShowMessage("Enter the 6-digit code we sent you.", isError: true);
            return;
        }

        SetBusy(true);
        // Only the code is sent; the phone number is checked just to make sure the form still
        // holds one.
        var (ok, error) = await _authApi.ConfirmPhoneOtpAsync(otp);
        SetBusy(false);

        if (!ok)
        {
            ShowMessage(error ?? "That code didn't match. Please try again.", isError: true);
            return;
        }

        // Success — release the gate so the app can continue.
        _completed.TrySetResult();
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// "+", the selected country's code and the digits typed, e.g. India and "98765 43210" give
    /// "+919876543210"; a number typed with its own "+code" is not given the code twice. Null when
    /// no country is selected or no digits were typed.
    /// </summary>
    private string? BuildE164()
    {
        var text = PhoneEntry.Text?.Trim() ?? string.Empty;
        var digits = new string(text.Where(char.IsDigit).ToArray());
        if (CountryPicker.SelectedItem is not CountryDto country || country.PhoneCode <= 0)
        {
            return null;
        }

        var code = country.PhoneCode.ToString();
        // The code is stripped only after a leading '+'. For example, "+91 98765 43210" gives
        // digits "919876543210" and becomes "9876543210". Typed without the '+', the same digits
        // would keep the code and give "+91919876543210".
        if (text.StartsWith('+') && digits.StartsWith(code, StringComparison.Ordinal))
        {
            digits = digits[code.Length..];
        }
        return digits.Length == 0 ? null : "+" + code + digits;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BusyIndicator.IsRunning = busy;
        BusyIndicator.IsVisible = busy;
        SendOtpButton.IsEnabled = !busy;
        VerifyButton.IsEnabled = !busy;
        ResendButton.IsEnabled = !busy;
        if (busy)
        {
            // Hides the previous message while a request runs; ShowMessage makes it visible again
            // afterwards.
            MessageLabel.IsVisible = false;
        }
    }

    private void ShowMessage(string text, bool isError)
    {
        MessageLabel.Text = text;
        MessageLabel.TextColor = isError ? Color.FromArgb("#DC2626") : Color.FromArgb("#059669");
        MessageLabel.IsVisible = true;
    }
}
