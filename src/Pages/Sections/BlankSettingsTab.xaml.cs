/*
 * Fills a placeholder settings section with the given title, a one-letter badge and a canned
 * message picked by title.
 */
using Microsoft.Maui.Controls;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class BlankSettingsTab : ContentView
{
    public BlankSettingsTab(string title)
    {
        InitializeComponent();
        TitleLabel.Text = title;
        // A null, empty or whitespace title shows "?"; otherwise "  danger" trims to "danger" and
        // shows "D".
        InitialLabel.Text = string.IsNullOrWhiteSpace(title) ? "?" : title.Trim()[..1].ToUpperInvariant();
        BodyLabel.Text = DescriptionFor(title);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "notifications" gets the generic message.
    /// </summary>
    private static string DescriptionFor(string title) => title switch
    {
        "Notifications"  => "Notification preferences aren't available yet. You'll still receive important account and course updates by email.",
        "Linked Account" => "Linking a Google or other sign-in provider to this account isn't available yet.",
        "Danger Zone"    => "Account deletion and other irreversible actions aren't available in the app. Contact your admin or faculty if you need one of them.",
        _                => "This section isn't available yet.",
    };
}
