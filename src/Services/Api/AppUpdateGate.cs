/*
 * Asks AppVersionApiService whether the installed version must be blocked and, if so, shows an
 * update popup that cannot be dismissed. CheckAsync runs once per launch and stays silent on
 * errors, while CheckOnDemandAsync runs on every call and tells the user whether the app is
 * current or the server was unreachable. Both reach the popup through ShowBlockingPopupAsync,
 * which tries the store link through TryOpenUpdateUrlAsync.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

public static class AppUpdateGate
{
    /// <summary>
    /// A static flag, so it resets only when the process restarts.
    /// </summary>
    private static bool _checkedThisLaunch;

    public static async Task CheckAsync(string? bearerToken = null)
    {
        if (_checkedThisLaunch) return;
        // Set before the awaited call, so a failed or still-running check is not repeated during
        // this launch.
        _checkedThisLaunch = true;

        try
        {
            var api = new AppVersionApiService();
            var decision = await api.EvaluateAsync(bearerToken, false);
            if (!decision.ShouldBlock) return;

            await ShowBlockingPopupAsync(decision);
        }
        catch (Exception ex)
        {
            // Failures are only logged; startup carries on as if no update were needed.
            CrashLogger.Log(ex, "AppUpdateGate.Check");
        }
    }

    /// <summary>
    /// Manual / on-demand version of CheckAsync. Bypasses the once-per-launch
    /// guard; returns true when the blocking update popup was shown.
    /// </summary>
    public static async Task<bool> CheckOnDemandAsync(string? bearerToken = null)
    {
        try
        {
            var api = new AppVersionApiService();
            var decision = await api.EvaluateAsync(bearerToken, true);

            if (decision.ShouldBlock)
            {
                await ShowBlockingPopupAsync(decision);
                return true;
            }

            // Uses the first window's page when a window exists; with none there is nowhere to
            // show the alert, so it returns false.
            var page = Application.Current?.Windows.Count > 0
                ? Application.Current.Windows[0].Page : null;
            if (page is null) return false;

            await page.DisplayAlert(
                "You're up to date",
                $"You're using the latest version of the app (version {decision.InstalledVersion}).",
                "OK");
            return false;
        }
        catch (Exception ex)
        {
            // On any failure the user gets a connection message if a page exists, and the method
            // returns false.
            CrashLogger.Log(ex, "AppUpdateGate.CheckOnDemand");

            var page = Application.Current?.Windows.Count > 0
                ? Application.Current.Windows[0].Page : null;
            if (page is not null)
            {
                await page.DisplayAlert(
                    "Couldn't check for updates",
                    "We couldn't reach the server. Please check your connection and try again.",
                    "OK");
            }

            return false;
        }
    }

    /// <summary>
    /// Wording depends on the reason: MinSupport names the installed version as unsupported, any
    /// other reason names the latest version, and release notes are appended when present.
    /// </summary>
    private static async Task ShowBlockingPopupAsync(Api.AppUpdateDecision d)
    {
        var page = Application.Current?.Windows[0].Page;
        if (page is null) return;

        var title = d.Reason == AppUpdateReason.MinSupport
            ? "App No Longer Supported"
            : "Update Required";

        var body = d.Reason == AppUpdateReason.MinSupport
            ? $"This version ({d.InstalledVersion}) is no longer supported. Please update to continue using the app."
            : $"A new version ({d.LatestVersion}) is available. Please update to continue.";

        if (!string.IsNullOrWhiteSpace(d.ReleaseNotes))
            body += "\n\nWhat's new:\n" + d.ReleaseNotes;

        // The loop has no exit: after each Update Now tap it tries the link, shows a store hint if
        // that fails, then shows the popup again, so the awaiting caller never resumes.
        while (true)
        {
            await page.DisplayAlert(title, body, "Update Now");
            if (!await TryOpenUpdateUrlAsync(d.UpdateUrl))
                await page.DisplayAlert("Update", "Please update the app from your app store.", "OK");
        }
    }

    private static async Task<bool> TryOpenUpdateUrlAsync(string? updateUrl)
    {
        try
        {
            // Only a non-blank absolute URI is opened; anything else, or a launch error, yields
            // false so the caller shows the store hint.
            if (!string.IsNullOrWhiteSpace(updateUrl)
                && Uri.TryCreate(updateUrl, UriKind.Absolute, out var uri))
            {
                await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(uri);
                return true;
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "AppUpdateGate.OpenUrl");
        }
        return false;
    }
}
