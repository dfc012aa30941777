/*
 * Routes section and security-settings navigation through static events, and builds the app's
 * window with a login page inside a navigation stack. App logs unhandled and unobserved task
 * exceptions, and flushes queued video interactions whenever internet access returns. When the
 * window is destroyed, App checks in any active playback lease and ends the tracked session. When
 * the window is stopped, App only checks in the lease.
 */
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student;

public static class AppNavigation
{
    public static event Action<string?>? SecuritySettingsRequested;
    /// <summary>
    /// The optional message goes to subscribers as is, and the call does nothing when there are no
    /// handlers.
    /// </summary>
    public static void RequestSecuritySettings(string? message = null)
        => SecuritySettingsRequested?.Invoke(message);

    public static event Action<string>? SectionRequested;
    public static void RequestSection(string key)
        => SectionRequested?.Invoke(key);
}

public partial class App : Application
{
    private readonly IServiceProvider _serviceProvider;

    public App(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _serviceProvider = serviceProvider;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            CrashLogger.Log(e.ExceptionObject as Exception, "UnhandledException");

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            CrashLogger.Log(e.Exception, "UnobservedTaskException");
            e.SetObserved();
        };

        Connectivity.Current.ConnectivityChanged += (_, e) =>
        {
            if (e.NetworkAccess == NetworkAccess.Internet)
                _ = VideoInteractionSyncQueue.FlushAsync(new VideoInteractionApiService());
        };
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var loginPage = _serviceProvider.GetRequiredService<LoginPage>();
        var navPage = new NavigationPage(loginPage);
        // Only the login page has its navigation bar hidden, and pages pushed later keep the
        // default.
        NavigationPage.SetHasNavigationBar(loginPage, false);
        var window = new Window(navPage) { Title = "WelsatroPlay 10" };

        window.Destroying += (_, _) =>
        {
            var leaseId = ActiveLeaseTracker.CurrentLeaseId;
            if (leaseId.HasValue)
                _ = new PlaybackLeaseService().CheckinAsync(leaseId.Value);

            var sessionId = ActiveSessionTracker.CurrentSessionId;
            if (sessionId.HasValue)
                _ = new SessionApiService().EndSessionAsync(sessionId.Value, "app_closed");
        };

        // Stopping checks in the lease but leaves the session open; the session is ended only in
        // Destroying.
        window.Stopped += (_, _) =>
        {
            var leaseId = ActiveLeaseTracker.CurrentLeaseId;
            if (leaseId.HasValue)
                _ = new PlaybackLeaseService().CheckinAsync(leaseId.Value);
        };

        return window;
    }
}
