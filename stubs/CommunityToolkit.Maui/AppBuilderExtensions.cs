// Stand-in for CommunityToolkit.Maui (not served by the package feed): the two builder calls
// MauiProgram makes. The app uses no toolkit view, alert or behaviour, so they register nothing.
namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;

    public static MauiAppBuilder UseMauiCommunityToolkitMediaElement(this MauiAppBuilder builder) => builder;
}
