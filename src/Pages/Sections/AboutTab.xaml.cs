using Microsoft.Maui.Devices;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class AboutTab : ContentView
{
    private const string Unknown = "—";
    private bool _isCheckingForUpdates;

    public AboutTab()
    {
        InitializeComponent();
        // Values are read once at construction; they are not refreshed while the view stays alive.
        PopulateValues();
    }

    private void PopulateValues()
    {
        // App version: hard-coded MAJOR.MINOR.
        AppVersionValue.Text = SafeGet(() => "7.0");

        // Platform: derived from the OS the app is running on.
        PlatformValue.Text = SafeGet(ResolvePlatformName);

        // OS Version: the OS version string as reported by the device.
        OsVersionValue.Text = SafeGet(() => DeviceInfo.Current.VersionString);

        // Device Model: Manufacturer + Model.
        DeviceModelValue.Text = SafeGet(ResolveDeviceModel);

        // Device Name: the device's own name.
        DeviceNameValue.Text = SafeGet(ResolveDeviceName);
    }

    // ───────────────────────────────────────────────────────────────────────
    // Platform / OS / Device resolver helpers.
    // ───────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Reads <see cref="DeviceInfo.Platform"/> to compute a clean platform
    /// name. Mapping: WinUI → Windows, Mac Catalyst → macOS, iOS → iOS,
    /// Android → Android, macOS → macOS, tvOS → tvOS; anything else uses the
    /// platform's own name, or the em-dash sentinel when that is blank.
    /// </summary>
    private static string ResolvePlatformName()
    {
        switch (DeviceInfo.Current.Platform)
        {
            // DevicePlatform is compared with == in guards rather than constant case labels,
            // because its members are static values, not compile-time constants.
            case var p when p == DevicePlatform.WinUI:
                return "Windows";
            case var p when p == DevicePlatform.iOS:
                return "iOS";
            // Mac Catalyst and native macOS both display as "macOS".
            case var p when p == DevicePlatform.MacCatalyst:
                return "macOS";
            case var p when p == DevicePlatform.Android:
                return "Android";
            case var p when p == DevicePlatform.macOS:
                return "macOS";
            case var p when p == DevicePlatform.tvOS:
                return "tvOS";
            default:
                var name = DeviceInfo.Current.Platform.ToString();
                return string.IsNullOrWhiteSpace(name) ? Unknown : name;
        }
    }

    /// <summary>
    /// Builds the Device Model string: prefer Manufacturer + Model
    /// composition; fall back to whichever is populated, then to the
    /// em-dash sentinel.
    /// </summary>
    private static string ResolveDeviceModel()
    {
        var manufacturer = (DeviceInfo.Current.Manufacturer ?? string.Empty).Trim();
        var model = (DeviceInfo.Current.Model ?? string.Empty).Trim();

        // Both parts are trimmed first, so whitespace-only values count as missing.
        if (string.IsNullOrEmpty(manufacturer) && string.IsNullOrEmpty(model)) return Unknown;
        if (string.IsNullOrEmpty(manufacturer)) return model;
        if (string.IsNullOrEmpty(model)) return manufacturer;

        // Avoid the "Apple Apple iPad Pro" duplication when Model already
        // starts with the manufacturer.
        return model.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase)
            ? model
            : $"{manufacturer} {model}";
    }

    /// <summary>
    /// Trims <see cref="DeviceInfo.Current.Name"/>, falling back to the
    /// em-dash sentinel when it is empty.
    /// </summary>
    private static string ResolveDeviceName()
    {
        var name = (DeviceInfo.Current.Name ?? string.Empty).Trim();
        return string.IsNullOrEmpty(name) ? Unknown : name;
    }

    private static string SafeGet(Func<string> getter)
    {
        try
        {
            var value = getter();
            // Any null, empty or whitespace result, or any exception from the getter, shows the
            // em-dash sentinel instead, so a failing device query never breaks construction of the
            // tab.
            return string.IsNullOrWhiteSpace(value) ? Unknown : value;
        }
        catch
        {
            return Unknown;
        }
    }

    // ───────────────────────────────────────────────────────────────────────
    // Check for Updates — manual entry to the update gate
    // (AppUpdateGate.CheckOnDemandAsync). Taps are ignored while a check is
    // in flight.
    // ───────────────────────────────────────────────────────────────────────
    private async void OnCheckForUpdatesTapped(object? sender, TappedEventArgs e)
    {
        // The flag is only touched on the UI thread (tap handler and its continuations), so a
        // plain bool is enough to drop taps that arrive while a check is still awaiting.
        if (_isCheckingForUpdates) return;

        _isCheckingForUpdates = true;
        CheckUpdatesLabel.Text = "Checking…";
        CheckUpdatesSpinner.IsVisible = true;
        CheckUpdatesSpinner.IsRunning = true;
        CheckUpdatesButton.Opacity = 0.7;

        try
        {
            string? bearerToken = null;
            try
            {
                // A token read failure is swallowed so the check still runs, just without a bearer
                // token (null).
                bearerToken = await new SecureTokenStorageService().GetTokenAsync();
            }
            catch { /* proceed without a token on storage failure */ }

            await AppUpdateGate.CheckOnDemandAsync(bearerToken);
        }
        finally
        {
            // Restored in finally so the button returns to its idle look even if the update check
            // throws; the flag is cleared last so a new tap cannot start before the UI is reset.
            CheckUpdatesLabel.Text = "Check for Updates";
            CheckUpdatesSpinner.IsRunning = false;
            CheckUpdatesSpinner.IsVisible = false;
            CheckUpdatesButton.Opacity = 1.0;
            _isCheckingForUpdates = false;
        }
    }
}
