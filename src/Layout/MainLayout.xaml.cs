/*
 * Hosts the student shell page: a sidebar (shown as a drawer on phones), a header with the user's
 * name, email and initials, and a single SectionHost that displays one section view at a time.
 * Taps, footer links raised through AppNavigation and security prompts all funnel into
 * SelectSectionAsync, which builds a fresh section view, shows it, toggles the footer and restyles
 * all nine nav pills. On first appearance the page waits briefly, then runs an app update check
 * with the stored token, if one can be read.
 */
using WelriNix.Maui.Student.Pages.Sections;
using System;
using System.Threading.Tasks;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Components.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;

namespace WelriNix.Maui.Student.Layout;

public partial class MainLayout : ContentPage
{
    /// <summary>
    /// Each field holds the most recently built instance of its section and is overwritten on every
    /// selection; only _settingsSection is read back, by OnSecuritySettingsRequested.
    /// </summary>
    private DashboardSection? _dashboardSection;
    private CoursesSection? _coursesSection;
    private DownloadsSection? _downloadsSection;
    private ExamReportSection? _examReportsSection;
    private StoreSection? _storeSection;
    private ScheduleSection? _scheduleSection;
    private SettingsSection? _settingsSection;
    private PurchaseHistorySection? _purchaseHistorySection;
    private SupportSection?     _supportSection;
    /// <summary>
    /// Passed to the Settings and Support section constructors each time those sections are built.
    /// </summary>
    private readonly AuthenticatedUser? _user;

    /// <summary>
    /// The sections the sidebar, the drawer and the footer can show in <c>SectionHost</c>.
    /// </summary>
    private enum Section { Dashboard, Courses, Downloads, ExamReports, Store, Schedule, Settings, PurchaseHistory, Support }

    public MainLayout(AuthenticatedUser? user = null)
    {
        InitializeComponent();

        // AppNavigation exposes static events, so navigation requests raised anywhere in the app
        // (such as footer links) reach this page.
        AppNavigation.SectionRequested += OnFooterNavigate;

        // Hide the Store and Purchase History tabs — no longer in the main navigation.
        if (StoreNavItem is not null) StoreNavItem.IsVisible = false;
        if (PurchaseHistoryNavItem is not null) PurchaseHistoryNavItem.IsVisible = false;

        // Stored before the first SelectSectionAsync call so Settings and Support can be built
        // with the user.
        _user = user;
        ApplyUser(user);
        AppNavigation.SecuritySettingsRequested += OnSecuritySettingsRequested;
        // Default to the Courses section
        SelectSectionAsync(Section.Courses);
    }

    /// <summary>
    /// OnAppearing can fire each time the page returns to view; this flag limits the update check
    /// to one run per page instance.
    /// </summary>
    bool _updateGateStarted;
    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (_updateGateStarted) return;
        _updateGateStarted = true;
        // Fire-and-forget so OnAppearing is not blocked by the delay and check.
        _ = RunUpdateGateAsync();
    }

    private static async Task RunUpdateGateAsync()
    {
        // Let the shell finish rendering before checking for updates.
        await Task.Delay(400);
        string? token = null;
        // A failure reading the token is swallowed, and the check then runs with a null token.
        try { token = await new Services.Hybrid.SecureTokenStorageService().GetTokenAsync(); }
        catch { /* non-fatal */ }
        await AppUpdateGate.CheckAsync(token);
    }

    /// <summary>
    /// Awaiting the selection first ensures _settingsSection refers to the newly built, displayed
    /// instance before its Security tab is opened.
    /// </summary>
    private async void OnSecuritySettingsRequested(string? message)
    {
        // Route the student straight to the Security tab of Settings.
        await SelectSectionAsync(Section.Settings);
        if (_settingsSection is not null)
            await _settingsSection.ShowSecurityTabAsync(message);
    }

    private void ApplyUser(AuthenticatedUser? user)
    {
        // Blank or whitespace-only values fall back to placeholder text, so name and email are
        // never empty from here on.
        string name  = string.IsNullOrWhiteSpace(user?.FullName) ? "Demo Student" : user!.FullName!.Trim();
        string email = string.IsNullOrWhiteSpace(user?.Email)    ? "student@school.example" : user!.Email!.Trim();

        UserNameLabel.Text    = name;
        UserEmailLabel.Text   = email;
        UserInitialsLabel.Text = ComputeInitials(name, email);
        WelcomeHeading.Text  = $"Welcome back, {FirstName(name)}!";
    }

    /// <summary>
    /// Safe to index [0] because ApplyUser guarantees a non-blank name; for example, "Ada Lovelace"
    /// gives "Ada".
    /// </summary>
    private static string FirstName(string fullName)
        => fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];

    /// <summary>
    /// Uses the first letters of the first and last words, else the first two letters of a single
    /// word, else the first two characters of the email, else "?". For example, "ada m lovelace"
    /// gives "AL", and a name of "A" with email "jo@x" gives "JO".
    /// </summary>
    private static string ComputeInitials(string name, string email)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 2) return $"{parts[0][0]}{parts[parts.Length - 1][0]}".ToUpperInvariant();
        if (parts.Length == 1 && parts[0].Length >= 2) return parts[0][..2].ToUpperInvariant();
        if (!string.IsNullOrEmpty(email) && email.Length >= 2) return email[..2].ToUpperInvariant();
        return "?";
    }

    private async void OnDashboardTapped(object? sender, TappedEventArgs e)
        => await SelectSectionAsync(Section.Dashboard);

    private async void OnCoursesTapped(object? sender, TappedEventArgs e)
        => await SelectSectionAsync(Section.Courses);

    private async void OnDownloadsTapped(object? sender, TappedEventArgs e)
        => await SelectSectionAsync(Section.Downloads);

    private async void OnExamReportsTapped(object? sender, TappedEventArgs e)
        => await SelectSectionAsync(Section.ExamReports);

    private async void OnStoreTapped(object? sender, TappedEventArgs e)
        => await SelectSectionAsync(Section.Store);

    private async void OnScheduleTapped(object? sender, TappedEventArgs e)
        => await SelectSectionAsync(Section.Schedule);

    private async void OnSettingsTapped(object? sender, TappedEventArgs e)
        => await SelectSectionAsync(Section.Settings);

    private async void OnPurchaseHistoryTapped(object? sender, TappedEventArgs e)
        => await SelectSectionAsync(Section.PurchaseHistory);

    private async void OnSupportTapped(object? sender, TappedEventArgs e)
        => await SelectSectionAsync(Section.Support);

    private async void OnFooterNavigate(string key)
    {
        // Only five keys are mapped; any other key, including null-like or unknown values, lands
        // on Courses.
        var section = key switch
        {
            "dashboard" => Section.Dashboard,
            "courses"   => Section.Courses,
            "store"     => Section.Store,
            "schedule"  => Section.Schedule,
            "support"   => Section.Support,
            _           => Section.Courses,
        };
        await SelectSectionAsync(section);
    }

    private void OnNotificationsTapped(object? sender, TappedEventArgs e) { }

    private async void OnUserProfileTapped(object? sender, TappedEventArgs e)
        => await SelectSectionAsync(Section.Settings);

    // ── Drawer (hamburger) control ────────────────────────────────────────────

    private static bool IsPhone => DeviceInfo.Idiom == DeviceIdiom.Phone;

    private void OnHamburgerTapped(object? sender, TappedEventArgs e) => OpenDrawer();
    private void OnCloseDrawerTapped(object? sender, TappedEventArgs e) => CloseDrawer();

    private void OpenDrawer()
    {
        // On non-phone devices the drawer methods do nothing, so the permanent sidebar is never
        // hidden.
        if (!IsPhone) return;
        SidebarPanel.IsVisible   = true;
        DrawerBackdrop.IsVisible = true;
    }

    private void CloseDrawer()
    {
        if (!IsPhone) return;
        SidebarPanel.IsVisible   = false;
        DrawerBackdrop.IsVisible = false;
    }

    // ── Core navigation ───────────────────────────────────────────────────────

    private async Task SelectSectionAsync(Section section)
    {
        // Every call constructs a new view, so a section's state is not kept between visits. The
        // default arm keeps the current content for an out-of-range enum value.
        var next = section switch
        {
            Section.Dashboard       => (View)(_dashboardSection       = new DashboardSection()),
            Section.Courses         => (View)(_coursesSection         = new CoursesSection()),
            Section.Downloads       => (View)(_downloadsSection       = new DownloadsSection()),
            Section.ExamReports     => (View)(_examReportsSection     = new ExamReportSection()),
            Section.Store           => (View)(_storeSection           = new StoreSection()),
            Section.Schedule        => (View)(_scheduleSection        = new ScheduleSection()),
            Section.Settings        => (View)(_settingsSection        = new SettingsSection(_user)),
            Section.PurchaseHistory => (View)(_purchaseHistorySection = new PurchaseHistorySection()),
            Section.Support         => (View)(_supportSection         = new SupportSection(_user)),
            _                       => SectionHost.Content,
        };

        if (next is not null)
        {
            // Support is shown at once; every other section uses the animated transition.
            if (section == Section.Support)
            {
                // Sets full opacity directly since no fade-in runs on this path.
                SectionHost.Content = next;
                next.Opacity = 1;
            }
            else
            {
                // All other sections pass through TransitionHelper, which swaps SectionHost's
                // content with an animation.
                await TransitionHelper.SetContentAnimatedAsync(SectionHost, next);
            }
        }

        // Footer hidden on phone (drawer has its own links) and on the big
        // content sections so the footer never overlaps content.
        AppFooterView.IsVisible = !IsPhone && section != Section.Courses
                                           && section != Section.Dashboard
                                           && section != Section.Schedule
                                           && section != Section.Settings
                                           && section != Section.Support;

        // Each call compares against the one selected section, so exactly one pill is styled
        // active and the other eight are reset, including the hidden Store and Purchase History
        // items.
        SetActive(DashboardNavPill,       DashboardIconView,       DashboardNavLabel,       section == Section.Dashboard);
        SetActive(CoursesNavPill,         CoursesIconView,         CoursesNavLabel,         section == Section.Courses);
        SetActive(DownloadsNavPill,       DownloadsIconView,       DownloadsNavLabel,       section == Section.Downloads);
        SetActive(ExamReportsNavPill,     ExamReportsIconView,     ExamReportsNavLabel,     section == Section.ExamReports);
        SetActive(StoreNavPill,           StoreIconView,           StoreNavLabel,           section == Section.Store);
        SetActive(ScheduleNavPill,        ScheduleIconView,        ScheduleNavLabel,        section == Section.Schedule);
        SetActive(SettingsNavPill,        SettingsIconView,        SettingsNavLabel,        section == Section.Settings);
        SetActive(PurchaseHistoryNavPill, PurchaseHistoryIconView, PurchaseHistoryNavLabel, section == Section.PurchaseHistory);
        SetActive(SupportNavPill,         SupportIconView,         SupportNavLabel,         section == Section.Support);

        // Runs last so a section picked from the phone drawer also dismisses it.
        CloseDrawer();
    }

    /// <summary>
    /// Colors come from application resources by key; each key must exist and hold a Color, or the
    /// lookup or cast fails.
    /// </summary>
    private void SetActive(Border pill, ITintableIcon icon, Label navLabel, bool isActive)
    {
        if (isActive)
        {
            pill.BackgroundColor  = (Color)Application.Current!.Resources["WelsatroActiveBg"];
            icon.TintColor        = (Color)Application.Current!.Resources["WelsatroGold"];
            navLabel.TextColor    = (Color)Application.Current!.Resources["WelsatroGold"];
            navLabel.FontAttributes = FontAttributes.Bold;
        }
        else
        {
            // Inactive pills get no background and take the nav ink color for both icon and label.
            pill.BackgroundColor  = Colors.Transparent;
            icon.TintColor        = (Color)Application.Current!.Resources["WelsatroNavInk"];
            navLabel.TextColor    = (Color)Application.Current!.Resources["WelsatroNavInk"];
            navLabel.FontAttributes = FontAttributes.None;
        }
    }
}
