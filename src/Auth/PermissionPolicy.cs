/*
 * Names the app's feature keys as string constants and answers whether a given feature is enabled.
 */
namespace WelriNix.Maui.Student.Auth;

public static class PermissionPolicy
{
    public const string Lms       = "feature.lms";
    public const string Ecommerce = "feature.ecommerce";
    public const string Cms       = "feature.cms";
    public const string Live      = "feature.live";
    public const string Account   = "feature.account";

    /// <summary>
    /// The argument is never read, so every key, null included, yields false.
    /// </summary>
    public static bool IsEnabled(string feature) => false;
}
