/*
 * Static relay: NotifyRedirect passes the URI to every current RedirectReceived subscriber and
 * does nothing when there are none.
 */
namespace WelriNix.Maui.Student.Services.Hybrid;

public static class GoogleSignInRedirectBroker
{
    public static event Action<Uri>? RedirectReceived;

    public static void NotifyRedirect(Uri uri)
    {
        RedirectReceived?.Invoke(uri);
    }
}
