/*
 * Builds the learner shell: a sidebar of navigation items plus a content area (SectionHost) into
 * which a new section page is placed on each tap. The constructor first turns away any session
 * that is not a student by logging out and replacing the main page. For a student it loads the
 * profile header, selects the dashboard and wires a left-edge swipe that drags the drawer open.
 * _activeLabel and _activeIcon hold the highlighted nav item; SetActive moves the highlight
 * between items, while the notifications and profile handlers clear it. The hamburger tap or the
 * swipe opens the drawer, and each nav tap closes it on phones.
 */
using Microsoft.Maui.Controls.Shapes;
using WelriNix.Maui.Student.Pages;
using IxlaZa.Data;
using WelriNix.Maui.Student.Services;

namespace WelriNix.Maui.Student.Layout;

public partial class MainLayout : ContentPage
{
    /// <summary>
    /// Highlight state shared by SetActive and the clearing handlers. These fields are set and
    /// cleared together, so a non-null _activeIcon implies _activeLabel is also set.
    /// </summary>
    Label?      _activeLabel;
    Border?     _activePill;
    ContentView _activeIcon;

    public MainLayout()
    {
        InitializeComponent();

        // Role gating: staff accounts are locked out on mobile
        if (SessionService.Current?.IsStudent != true)
        {
            // The alert and the logout are started but not awaited. The early return skips profile
            // loading, nav setup and gesture wiring for the replaced page.
            _ = DisplayAlert("Access Denied", "This app is for learners only. Please use the admin portal.", "OK");
            _ = SessionService.LogoutAsync();
            Application.Current!.MainPage = new LoginPage();
            return;
        }

        LoadUserProfile();

        // Default selection
        SetActive(DashboardNavItem, DashboardNavPill, DashboardIconView, DashboardNavLabel);
        SectionHost.Content = new DashboardPage();

        // Swipe from left edge (≤32pt from screen edge) to just past the edge → open sidebar.
        var swipe     = new PanGestureRecognizer();
        // atEdge and pressX are captured by both gesture handlers. A pressX of MaxValue means no
        // press was recorded, so atEdge stays false.
        bool atEdge   = false;
        double pressX = double.MaxValue;

        var pointer = new PointerGestureRecognizer();
        // Records where the finger went down, relative to Content. A null position falls back to
        // MaxValue, which fails the edge test.
        pointer.PointerPressed += (_, pe) => pressX = pe.GetPosition(Content)?.X ?? double.MaxValue;
        Content.GestureRecognizers.Add(pointer);

        swipe.PanUpdated += (_, e) =>
        {
            if (e.StatusType == GestureStatus.Started)
            {
                // Decided once per gesture, when it starts. The drawer is staged fully off-screen
                // at -240 with a transparent backdrop, so it can then track the finger.
                atEdge = pressX <= 32;
                if (atEdge)
                {
                    DrawerBackdrop.Opacity      = 0;
                    DrawerBackdrop.IsVisible    = true;
                    SidebarPanel.TranslationX   = -240;
                    SidebarPanel.IsVisible      = true;
                }
                return;
            }

            // Pans that did not start at the edge never move the drawer.
            if (!atEdge) return;

            if (e.StatusType == GestureStatus.Running)
            {
                // Follows the finger within 0 to 240. For example, a TotalX of 60 gives a
                // translation of -180 and a backdrop opacity of 60/240*0.35 = 0.0875.
                double v = Math.Clamp(e.TotalX, 0, 240);
                SidebarPanel.TranslationX = -240 + v;
                DrawerBackdrop.Opacity    = v / 240.0 * 0.35;
            }
            else if (e.StatusType is GestureStatus.Completed or GestureStatus.Canceled)
            {
                // The drawer snaps open only on a completed pan past 120, half the drawer width. A
                // cancelled pan always snaps it shut and hides it.
                bool open = e.StatusType == GestureStatus.Completed && e.TotalX > 120;
                if (open)
                {
                    SidebarPanel.TranslationX = 0;
                    DrawerBackdrop.Opacity    = 0.35;
                }
                else
                {
                    SidebarPanel.TranslationX = -240;
                    DrawerBackdrop.Opacity    = 0;
                    DrawerBackdrop.IsVisible  = false;
                    SidebarPanel.IsVisible    = false;
                }
            }
        };
        Content.GestureRecognizers.Add(swipe);
    }

    void OnHamburgerTapped(object? s, TappedEventArgs e)
    {
        DrawerBackdrop.Opacity    = 0;
        DrawerBackdrop.IsVisible  = true;
        SidebarPanel.TranslationX = -240;
        SidebarPanel.IsVisible    = true;

        // Animates v from -240 to 0 with the backdrop opacity linear in v. At v = -120 the opacity
        // is 0.175, reaching 0.35 when fully open.
        var a = new Animation(v =>
        {
            SidebarPanel.TranslationX = v;
            DrawerBackdrop.Opacity    = (v + 240) / 240.0 * 0.35;
        }, -240, 0, Easing.CubicOut);
        a.Commit(SidebarPanel, "slide", length: 300);
    }

    void OnCloseDrawerTapped(object? s, TappedEventArgs e) => CloseDrawer();

    void CloseDrawer()
    {
        // On idioms other than phone, the drawer is left untouched.
        if (DeviceInfo.Idiom != DeviceIdiom.Phone) return;

        var a = new Animation(v =>
        {
            SidebarPanel.TranslationX = -v;
            // The opacity fades by 0.04 per animation tick, independent of v, and is clamped at 0.
            // The finished callback then sets the exact hidden state.
            DrawerBackdrop.Opacity    = Math.Max(0, DrawerBackdrop.Opacity - 0.04);
        }, 0, 240, Easing.CubicIn);
        a.Commit(SidebarPanel, "close", length: 260,
            finished: (_, _) =>
            {
                DrawerBackdrop.Opacity    = 0;
                DrawerBackdrop.IsVisible  = false;
                SidebarPanel.TranslationX = -240;
                SidebarPanel.IsVisible    = false;
            });
    }

    /// <summary>
    /// Each nav handler follows the same pattern: move the highlight, place a fresh page instance
    /// in SectionHost, then close the drawer.
    /// </summary>
    void OnDashboardTapped(object? s, TappedEventArgs e)
    {
        SetActive(DashboardNavItem, DashboardNavPill, DashboardIconView, DashboardNavLabel);
        SectionHost.Content = new DashboardPage();
        CloseDrawer();
    }

    void OnCoursesTapped(object? s, TappedEventArgs e)
    {
        SetActive(CoursesNavItem, CoursesNavPill, CoursesIconView, CoursesNavLabel);
        SectionHost.Content = new CoursesPage();
        CloseDrawer();
    }

    void OnDownloadsTapped(object? s, TappedEventArgs e)
    {
        SetActive(DownloadsNavItem, DownloadsNavPill, DownloadsIconView, DownloadsNavLabel);
        SectionHost.Content = new DownloadsPage();
        CloseDrawer();
    }

    void OnExamReportsTapped(object? s, TappedEventArgs e)
    {
        SetActive(ExamReportsNavItem, ExamReportsNavPill, ExamReportsIconView, ExamReportsNavLabel);
        SectionHost.Content = new ExamReportsPage();
        CloseDrawer();
    }

    void OnStoreTapped(object? s, TappedEventArgs e)
    {
        SetActive(StoreNavItem, StoreNavPill, StoreIconView, StoreNavLabel);
        SectionHost.Content = new StorePage();
        CloseDrawer();
    }

    void OnScheduleTapped(object? s, TappedEventArgs e)
    {
        SetActive(ScheduleNavItem, ScheduleNavPill, ScheduleIconView, ScheduleNavLabel);
        SectionHost.Content = new SchedulePage();
        CloseDrawer();
    }

    void OnSettingsTapped(object? s, TappedEventArgs e)
    {
        SetActive(SettingsNavItem, SettingsNavPill, SettingsIconView, SettingsNavLabel);
        SectionHost.Content = new SettingsPage();
        CloseDrawer();
    }

    void OnPurchaseHistoryTapped(object? s, TappedEventArgs e)
    {
        SetActive(PurchaseHistoryNavItem, PurchaseHistoryNavPill, PurchaseHistoryIconView, PurchaseHistoryNavLabel);
        SectionHost.Content = new PurchasePage();
        CloseDrawer();
    }

    void OnSupportTapped(object? s, TappedEventArgs e)
    {
        SetActive(SupportNavItem, SupportNavPill, SupportIconView, SupportNavLabel);
        SectionHost.Content = new SupportPage();
        CloseDrawer();
    }

    /// <summary>
    /// Shows a page that has no nav item, so it clears the highlight instead of calling SetActive.
    /// </summary>
    void OnNotificationsTapped(object? s, TappedEventArgs e)
    {
        SectionHost.Content = new NotificationsPage();
        if (_activeIcon is not null)
        {
            _activeLabel!.TextColor = Color.FromArgb("#6b7280");
            _activeIcon.Scale = 1;
        }
        _activeLabel = null!;
        _activeIcon  = null!;
        _activePill  = null;
    }

    /// <summary>
    /// The highlight is shown by label colour and a 1.15 icon scale. The previous item is restored
    /// to grey and a scale of 1.0 before the new item is recorded.
    /// </summary>
    void SetActive(Grid item, Border? pill, ContentView icon, Label label)
    {
        if (_activeIcon is not null)
        {
            _activeLabel!.TextColor = Color.FromArgb("#374151");
            _activeIcon.Scale = 1.0;
        }

        _activeLabel        = label;
        _activePill         = pill;
        _activeIcon         = icon;
        label.TextColor     = Color.FromArgb("#dc2626");
        icon.Scale          = 1.15;
    }

    /// <summary>
    /// This method is async void, so any failure is swallowed by the catch below. Session values
    /// appear at once; the AppLogin row, if one is found, then overwrites them.
    /// </summary>
    async void LoadUserProfile()
    {
        try
        {
            var s = SessionService.Current;

            // Use session data immediately
            SetUserInitials(s.UserName);
            UserNameLabel.Text  = s.UserName;
            UserEmailLabel.Text = s.Email;

            // Also fetch fresh data from DB to sync phone, etc.
            var user = await App.Db.Table<AppLogin>()
                .Where(l => l.Id == s.AppLoginId)
                .FirstOrDefaultAsync();

            if (user is null) return;

            SetUserInitials(user.FullName);
            // Null database fields fall back to the session values.
            UserNameLabel.Text  = user.FullName  ?? s.UserName;
            UserEmailLabel.Text = user.LoginEmail ?? s.Email;
        }
        catch { /* keep defaults */ }
    }

    void SetUserInitials(string? fullName)
    {
        // Examples: "ada lovelace" gives "AL", "ada" gives "AD", "x" gives "X", null gives "ST"
        // (from "Student"), and a whitespace-only name gives "U".
        var parts = (fullName ?? "Student").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var initials = parts.Length >= 2
            ? $"{parts[0][0]}{parts[^1][0]}".ToUpper()
            : parts.Length == 1 ? parts[0][..Math.Min(2, parts[0].Length)].ToUpper() : "U";
        UserInitialsLabel.Text = initials;
    }

    /// <summary>
    /// Like notifications, the profile page sits outside the nav list, so the highlight is cleared.
    /// </summary>
    void OnUserProfileTapped(object? s, TappedEventArgs e)
    {
        SectionHost.Content = new ProfilePage();
        if (_activeIcon is not null)
        {
            _activeLabel!.TextColor = Color.FromArgb("#6b7280");
            _activeIcon.Scale = 1.0;
        }
        _activeLabel = null!;
        _activePill  = null;
        _activeIcon  = null!;
    }
}
