/*
 * Shows a two-factor status badge and hosts the setup flow over it. On creation it asks the
 * proctoring service for the identity and marks the badge verified if a signature or photo URL
 * exists. Tapping the row fades a setup view in, which reports back through two callbacks: one
 * recolours the badge and one fades the view out and removes it.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class SecurityTab : ContentView
{
    private enum StatusKind { Neutral, Success, Error }

    private readonly ProctoringApiService _proctoringApi = new();

    public SecurityTab()
    {
        InitializeComponent();
        // Not awaited, so the constructor returns while the badge still reads "Checking…".
        RefreshStatusFromServerAsync();
    }

    private async Task RefreshStatusFromServerAsync()
    {
        SetStatus("Checking…", StatusKind.Neutral);
        var (success, _, identity) = await _proctoringApi.GetProctoringIdentityAsync();
        if (!success)
        {
            SetStatus("Couldn't check status", StatusKind.Error);
            return;
        }

        // Either URL alone counts as verified; a null identity leaves both empty and gives "Not
        // set up yet".
        var hasRawMaterials =
            !string.IsNullOrWhiteSpace(identity?.SignatureUrl) ||
            !string.IsNullOrWhiteSpace(identity?.PhotoUrl);

        SetStatus(
            hasRawMaterials ? "Verified" : "Not set up yet",
            hasRawMaterials ? StatusKind.Success : StatusKind.Neutral);
    }

    private void SetStatus(string text, StatusKind kind)
    {
        var resources = Application.Current!.Resources;
        // Neutral and any other value fall to the gray keys; each key must map to a Color resource
        // or the casts below throw.
        var (textKey, bgKey, borderKey) = kind switch
        {
            StatusKind.Success => ("WelsatroGreenText", "WelsatroGreenBg", "WelsatroGreenBorder"),
            StatusKind.Error => ("WelsatroRedText", "WelsatroRedBg", "WelsatroRedBorder"),
            _ => ("WelsatroGray500", "WelsatroGray100", "WelsatroBorder"),
        };

        TwoFactorStatusLabel.Text = text;
        TwoFactorStatusLabel.TextColor = (Color)resources[textKey];
        TwoFactorStatusBadge.BackgroundColor = (Color)resources[bgKey];
        TwoFactorStatusBadge.Stroke = (Color)resources[borderKey];
        SemanticProperties.SetDescription(TwoFactorRow,
            $"2FA Authentication. Status: {text}");
    }

    private async void OnTwoFactorTapped(object? sender, TappedEventArgs e)
    {
        // The new view gets both callbacks, so a result and a close can arrive separately.
        SetupHost.Content = new TwoFactorSetupView(OnSetupClosed, OnSetupResult);
        // Fade in - also acts as the scrim, blocking taps to the
        // sections behind while the flow is open.
        SetupHost.Opacity = 0;
        SetupHost.IsVisible = true;
        await SetupHost.FadeToAsync(1, 200, Easing.CubicIn);
    }

    private void OnSetupResult(bool success)
    {
        SetStatus(
            success ? "Verified" : "Failed — tap to try again",
            success ? StatusKind.Success : StatusKind.Error);
    }

    private async void OnSetupClosed()
    {
        await SetupHost.FadeToAsync(0, 150, Easing.CubicOut);
        SetupHost.IsVisible = false;
        // Dropping the content discards the finished flow, so the next tap builds a fresh one.
        SetupHost.Content = null;
        SetupHost.Opacity = 1;
    }

    public void ShowMessage(string? message)
    {
        // Null, empty or whitespace hides the message box instead of showing a blank one.
        if (string.IsNullOrWhiteSpace(message))
        {
            MessageBorder.IsVisible = false;
            return;
        }

        MessageLabel.Text = message;
        MessageBorder.IsVisible = true;
    }
}
