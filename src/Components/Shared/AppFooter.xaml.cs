/*
 * Footer view that sends each tap either to an in-app section through AppNavigation.RequestSection
 * or to a web page opened by the MAUI Launcher. Section taps pass a fixed key, legal-page taps
 * build a portal URL from a path, and social taps use fixed URLs.
 */
namespace WelriNix.Maui.Student.Components.Shared;

public partial class AppFooter : ContentView
{
    public event Action<string>? NavigateRequested;

    public AppFooter()
    {
        InitializeComponent();
        // Runs after InitializeComponent, since the named element is assigned there; the store
        // link starts hidden.
        if (StoreFooterLink is not null)
            StoreFooterLink.IsVisible = false;
    }

    void OnDashboardTapped(object? sender, TappedEventArgs e) => AppNavigation.RequestSection("dashboard");
    void OnCoursesTapped(object? sender, TappedEventArgs e) => AppNavigation.RequestSection("courses");
    void OnStoreTapped(object? sender, TappedEventArgs e) => AppNavigation.RequestSection("store");
    void OnScheduleTapped(object? sender, TappedEventArgs e) => AppNavigation.RequestSection("schedule");
    void OnSupportTapped(object? sender, TappedEventArgs e) => AppNavigation.RequestSection("support");
    /// <summary>
    /// These handlers are async void to fit the event signature; errors cannot escape because
    /// OpenUrlAsync swallows them.
    /// </summary>
    async void OnTermsTapped(object? sender, TappedEventArgs e) => await OpenSiteAsync("terms-of-use");
    async void OnPrivacyTapped(object? sender, TappedEventArgs e) => await OpenSiteAsync("privacy-policy");
    async void OnRefundTapped(object? sender, TappedEventArgs e) => await OpenSiteAsync("refund-policy");
    async void OnInstagramTapped(object? sender, TappedEventArgs e) => await OpenUrlAsync("https://www.instagram.com/exampleacademy");
    async void OnFacebookTapped(object? sender, TappedEventArgs e) => await OpenUrlAsync("https://www.facebook.com/exampleacademy/");
    async void OnYouTubeTapped(object? sender, TappedEventArgs e) => await OpenUrlAsync("https://www.youtube.com/exampleacademy");
    async void OnLinkedInTapped(object? sender, TappedEventArgs e) => await OpenUrlAsync("https://www.linkedin.com/company/exampleacademy");
    async void OnTelegramTapped(object? sender, TappedEventArgs e) => await OpenUrlAsync("https://t.me/exampleacademy");

    static async Task OpenSiteAsync(string path)
    {
        await OpenUrlAsync($"https://portal.example{(string.IsNullOrEmpty(path) ? string.Empty : "/" + path)}");
    }

    static async Task OpenUrlAsync(string url)
    {
        // Building the Uri inside the try means a malformed URL is ignored just like a launch
        // failure.
        try { await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri(url)); }
        catch { }
    }
}
