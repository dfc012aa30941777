using CommunityToolkit.Maui;
using CommunityToolkit.Maui.MediaElement;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Services;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.ViewModels;

namespace WelriNix.Maui.Student;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .UseMauiCommunityToolkitMediaElement()
            .ConfigureFonts(fonts =>
            {
            });

        // One shared HttpClient for the app's lifetime, with every request going through
        // ApiLoggingHandler.
        builder.Services.AddSingleton<HttpClient>(sp => new HttpClient(new ApiLoggingHandler()));

        // Services
        builder.Services.AddSingleton<NavigationService>();
        builder.Services.AddSingleton<AuthService>();
        builder.Services.AddSingleton<CacheService>();
        // Registered as singletons, yet App builds its own instances of these in window and
        // connectivity handlers.
        builder.Services.AddSingleton<SessionApiService>();
        builder.Services.AddSingleton<PlaybackLeaseService>();

        // ViewModels
        builder.Services.AddTransient<LoginViewModel>();
        builder.Services.AddTransient<CourseCatalogViewModel>();

        // Pages
        builder.Services.AddTransient<LoginPage>();
        // Transient pages get fresh view-model state on every resolve.
        builder.Services.AddTransient<HomePage>();

        return builder.Build();
    }
}
