namespace WelriNix.Maui.Student.Services.Offline;

using WelriNix.Maui.Student.Services.Api;

/// <summary>
/// The profile of the last signed-in user, kept so an offline launch can sign in from the stored
/// token and name the user without the server.
/// </summary>
public static class AuthUserCache
{
    private const string Key = "auth-user";

    public static Task<AuthenticatedUser?> LoadAsync() => LocalDatabase.LoadJsonAsync<AuthenticatedUser>(Key);

    public static Task SaveAsync(AuthenticatedUser user) => LocalDatabase.SaveJsonAsync(Key, user);

    public static Task ClearAsync() => LocalDatabase.RemoveJsonAsync(Key);
}
