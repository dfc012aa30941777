/*
 * Builds the MAUI app with the toolkit and media element, one shared HttpClient whose requests
 * pass through ApiLoggingHandler, singleton auth, session and lease services, and a transient
 * login page. An optional callback then adds the host's own registrations before the build.
 */
using CommunityToolkit.Maui;
using WelriNix.Maui.Student.Auth;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp(Action<MauiAppBuilder>? configure = null)
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .UseMauiCommunityToolkitMediaElement()
            .ConfigureFonts(fonts =>
            {
            });

        // Every service resolved from the container gets this same client instance.
        builder.Services.AddSingleton<HttpClient>(sp => new HttpClient(new ApiLoggingHandler()));

        // Services
        builder.Services.AddSingleton<GoogleAuthService>();
        builder.Services.AddSingleton<SecureTokenStorageService>();
        builder.Services.AddSingleton<StudentAuthenticationStateProvider>();
        builder.Services.AddSingleton<AuthApiService>();
        builder.Services.AddSingleton<SessionApiService>();
        builder.Services.AddSingleton<PlaybackLeaseService>();

        // Pages
        builder.Services.AddTransient<LoginPage>();

        // The platform host's own registrations (dispatcher, essentials, handlers).
        configure?.Invoke(builder);

        // Registrations made after Build have no effect, so the callback must run before this
        // line.
        return builder.Build();
    }
}
