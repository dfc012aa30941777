/*
 * Implements a settings panel: a strip of tab items selects which tab view is shown in a content
 * host, a responsive header rearranges itself by width class, and a logout button tears down the
 * session and returns to the login screen. Selecting a tab builds a fresh view, animates it into
 * the host, then restyles every tab item so only the chosen one looks active. Size changes
 * re-apply paddings and fonts on every measured resize but rebuild the header grid only when the
 * width class changes. Hover handlers and tab selection share the active-tab field.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Auth;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class SettingsSection : ContentView
{
    /// <summary>
    /// Set once in the constructor and read only when the profile tab is built; the parameterless
    /// constructor leaves it null.
    /// </summary>
    private readonly AuthenticatedUser? _user;

    /// <summary>
    /// Each selection creates a new instance and overwrites its field, so a tab's state does not
    /// survive switching away and back.
    /// </summary>
    private SettingsProfileTab? _profileTab;
    private SecurityTab? _securityTab;
    private BlankSettingsTab? _notificationsTab;
    private BlankSettingsTab? _linkedAccountTab;
    private DevicesTab? _devicesTab;
    private BlankSettingsTab? _dangerZoneTab;
    private AboutTab? _aboutTab;
    private CourseContentViewTab? _courseContentViewTab;

    /// <summary>
    /// Forces the first measured size to rebuild the header even when its width class equals the
    /// default below.
    /// </summary>
    private bool _metricsApplied;
    /// <summary>
    /// Starts as Expanded; if the first real width also maps to Expanded, only the first-apply flag
    /// makes the header layout run.
    /// </summary>
    private LayoutSize _size = LayoutSize.Expanded;

    private enum Tab { Profile, Security, Notifications, LinkedAccount, Devices, DangerZone, About, CourseContentView }
    /// <summary>
    /// Defaults to Profile, the first enum value, until the constructor's selection runs.
    /// </summary>
    private Tab _activeTab;

    // Stops a double-tap on Logout from queueing two logout flows.
    private bool _isLoggingOut;

    public SettingsSection() : this(null) { }

    public SettingsSection(AuthenticatedUser? user)
    {
        InitializeComponent();

        _user = user;
        SizeChanged += OnSectionSizeChanged;
        WireTabHover();
        // The task is discarded; SelectTabAsync sets the active tab and starts the content swap
        // before returning.
        _ = SelectTabAsync(Tab.Profile);
    }

    // First layout pass + every resize. No-op relayouts between widths use the guard.
    private void OnSectionSizeChanged(object? sender, EventArgs e)
    {
        // Skip the initial pre-measure pass (Width is still 0) so the first
        // real, measured size drives the stack-vs-side-by-side decision.
        if (Width <= 0)
        {
            return;
        }

        var newSize = ResponsiveLayout.For(Width);
        var firstApply = !_metricsApplied;
        // Example: a resize that stays inside the same width class gives changed false, so only
        // metrics are refreshed below.
        var changed = newSize != _size || firstApply;
        _size = newSize;
        // Runs on every measured resize, regardless of whether the width class changed.
        ApplyResponsiveMetrics();
        if (changed)
        {
            ApplyHeaderLayout();
        }
    }

    private void ApplyResponsiveMetrics()
    {
        _metricsApplied = true;
        var gutter = ResponsiveLayout.Gutter(_size);
        // With a gutter of 16 this gives header padding (16,16,16,10) and content padding
        // (16,16,16,40).
        HeaderStack.Padding = new Thickness(gutter, gutter, gutter, gutter - 6);
        ContentStack.Padding = new Thickness(gutter, gutter, gutter, gutter + 24);
        SettingsTitleLabel.FontSize = _size == LayoutSize.Compact ? 22 : 26;
        foreach (var tabLabel in new[]
        {
            ProfileTabLabel, SecurityTabLabel, NotificationsTabLabel,
            LinkedAccountTabLabel, DevicesTabLabel, DangerZoneTabLabel,
            AboutTabLabel, CourseContentViewTabLabel
        })
        {
            tabLabel.FontSize = ResponsiveLayout.Font(13, _size);
        }
        LogoutLabel.FontSize = ResponsiveLayout.Font(13, _size);
    }

    // Compact: tab strip full-width on the first row, Logout at the start of
    // its own line below so the log-out control stops competing with the tabs
    // for horizontal space on a narrow phone. Expanded/Medium: tab strip fills
    // the remaining width, Logout right-aligned on the same row.
    private void ApplyHeaderLayout()
    {
        var compact = _size == LayoutSize.Compact;

        // Clearing first matters because this runs again on each width-class change; without it
        // rows and columns would pile up.
        TabBarGrid.ColumnDefinitions.Clear();
        TabBarGrid.RowDefinitions.Clear();
        if (compact)
        {
            TabBarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            TabBarGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            TabBarGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            Grid.SetColumn(TabsScroll, 0);
            Grid.SetRow(TabsScroll, 0);

            Grid.SetColumn(LogoutButton, 0);
            Grid.SetRow(LogoutButton, 1);
            // Start-aligned so Logout sits at the left of its own row under the tabs.
            LogoutButton.HorizontalOptions = LayoutOptions.Start;
            return;
        }

        TabBarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        TabBarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        TabBarGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        Grid.SetColumn(TabsScroll, 0);
        Grid.SetRow(TabsScroll, 0);

        Grid.SetColumn(LogoutButton, 1);
        Grid.SetRow(LogoutButton, 0);
        LogoutButton.HorizontalOptions = LayoutOptions.End;
    }

    // Hover highlight for inactive tabs.
    private void WireTabHover()
    {
        // Called once from the constructor; calling it again would attach a second recognizer to
        // each item.
        foreach (var (item, tab) in TabItems())
        {
            var hover = new PointerGestureRecognizer();
            hover.PointerEntered += (_, _) =>
            {
                // Checked when the event fires, not when wired, so the currently active tab keeps
                // its selected background.
                if (_activeTab != tab)
                {
                    // The cast throws if the resource key is missing or not a Color.
                    item.BackgroundColor = (Color)Application.Current!.Resources["WelsatroNavHover"];
                }
            };
            hover.PointerExited += (_, _) =>
            {
                if (_activeTab != tab)
                {
                    item.BackgroundColor = Colors.Transparent;
                }
            };
            item.GestureRecognizers.Add(hover);
        }
    }

    /// <summary>
    /// Builds a new array on each call, pairing each tab border with its enum value.
    /// </summary>
    private (Border Item, Tab Tab)[] TabItems() => new[]
    {
        (ProfileTabItem, Tab.Profile),
        (SecurityTabItem, Tab.Security),
        (NotificationsTabItem, Tab.Notifications),
        (LinkedAccountTabItem, Tab.LinkedAccount),
        (DevicesTabItem, Tab.Devices),
        (DangerZoneTabItem, Tab.DangerZone),
        (AboutTabItem, Tab.About),
        (CourseContentViewTabItem, Tab.CourseContentView),
    };

    /// <summary>
    /// Re-tapping the active tab still builds and animates in a new view.
    /// </summary>
    private async void OnProfileTabTapped(object? sender, TappedEventArgs e)
        => await SelectTabAsync(Tab.Profile);

    private async void OnSecurityTabTapped(object? sender, TappedEventArgs e)
        => await SelectTabAsync(Tab.Security);

    private async void OnNotificationsTabTapped(object? sender, TappedEventArgs e)
        => await SelectTabAsync(Tab.Notifications);

    private async void OnLinkedAccountTabTapped(object? sender, TappedEventArgs e)
        => await SelectTabAsync(Tab.LinkedAccount);

    private async void OnDevicesTabTapped(object? sender, TappedEventArgs e)
        => await SelectTabAsync(Tab.Devices);

    private async void OnDangerZoneTabTapped(object? sender, TappedEventArgs e)
        => await SelectTabAsync(Tab.DangerZone);

    private async void OnAboutTabTapped(object? sender, TappedEventArgs e)
        => await SelectTabAsync(Tab.About);

    private async void OnCourseContentViewTabTapped(object? sender, TappedEventArgs e)
        => await SelectTabAsync(Tab.CourseContentView);

    private async Task SelectTabAsync(Tab tab)
    {
        // Set before any await so hover handlers stop highlighting the new tab right away.
        _activeTab = tab;

        // Every enum member has its own arm, so the fallback is reached only for an out-of-range
        // value and keeps whatever the host already shows.
        View? next = tab switch
        {
            Tab.Profile => _profileTab = new SettingsProfileTab(_user!),
            Tab.Security => _securityTab = new SecurityTab(),
            Tab.Notifications => _notificationsTab = new BlankSettingsTab("Notifications"),
            Tab.LinkedAccount => _linkedAccountTab = new BlankSettingsTab("Linked Account"),
            Tab.Devices => _devicesTab = new DevicesTab(),
            Tab.DangerZone => _dangerZoneTab = new BlankSettingsTab("Danger Zone"),
            Tab.About => _aboutTab = new AboutTab(),
            Tab.CourseContentView => _courseContentViewTab = new CourseContentViewTab(),
            _ => TabContentHost.Content
        };

        if (next != null)
        {
            // Awaited before the styling below, so the tab strip highlight changes only after the
            // transition completes.
            await TransitionHelper.SetContentAnimatedAsync(TabContentHost, next);
        }

        // Exactly one call per tab item, and exactly one of them passes true for a defined tab
        // value.
        SetActive(ProfileTabItem, ProfileTabLabel, tab == Tab.Profile);
        SetActive(SecurityTabItem, SecurityTabLabel, tab == Tab.Security);
        SetActive(NotificationsTabItem, NotificationsTabLabel, tab == Tab.Notifications);
        SetActive(LinkedAccountTabItem, LinkedAccountTabLabel, tab == Tab.LinkedAccount);
        SetActive(DevicesTabItem, DevicesTabLabel, tab == Tab.Devices);
        SetActive(DangerZoneTabItem, DangerZoneTabLabel, tab == Tab.DangerZone);
        SetActive(AboutTabItem, AboutTabLabel, tab == Tab.About);
        SetActive(CourseContentViewTabItem, CourseContentViewTabLabel, tab == Tab.CourseContentView);
    }

    // Switches to the Security tab and surfaces a message there.
    public async Task ShowSecurityTabAsync(string? message)
    {
        // After this await the security field holds the instance just shown, which is the one that
        // receives the message.
        await SelectTabAsync(Tab.Security);
        _securityTab?.ShowMessage(message);
    }

    /// <summary>
    /// Active items get a white fill, border stroke and bold ink text; inactive ones are
    /// transparent with gray regular text.
    /// </summary>
    private void SetActive(Border tabItem, Label tabLabel, bool isActive)
    {
        if (isActive)
        {
            tabItem.BackgroundColor = (Color)Application.Current!.Resources["WelsatroWhite"];
            tabItem.Stroke = (Color)Application.Current!.Resources["WelsatroBorder"];
            tabLabel.TextColor = (Color)Application.Current!.Resources["WelsatroInk"];
            tabLabel.FontAttributes = FontAttributes.Bold;
        }
        else
        {
            tabItem.BackgroundColor = Colors.Transparent;
            tabItem.Stroke = Colors.Transparent;
            tabLabel.TextColor = (Color)Application.Current!.Resources["WelsatroGray500"];
            tabLabel.FontAttributes = FontAttributes.None;
        }
    }

    private async void OnLogoutTapped(object? sender, TappedEventArgs e)
    {
        // Set only after confirmation below, so it blocks repeat taps while the logout work is
        // running.
        if (_isLoggingOut)
        {
            return;
        }

        // Uses the first window's page; when there is no window or page the logout proceeds
        // without asking.
        var page = Application.Current?.Windows?.Count > 0 ? Application.Current.Windows[0].Page : null;
        if (page != null)
        {
            var confirmed = await page.DisplayAlertAsync(
                "Log out?",
                "You'll need to sign in again to get back to your courses.",
                "Log out", "Cancel");

            if (!confirmed)
            {
                return;
            }
        }

        // Cleared in finally so a failed logout can be retried.
        _isLoggingOut = true;
        try
        {
            // End any in-flight playback lease / meeting session first,
            // while the bearer token is still valid. Best-effort: never
            // blocks or fails the actual logout.
            try
            {
                // Runs before the token is cleared so the request can still authenticate.
                if (ActiveLeaseTracker.CurrentLeaseId.HasValue)
                {
                    await new PlaybackLeaseService().CheckinAsync(ActiveLeaseTracker.CurrentLeaseId.Value);
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Log(ex, "SettingsSection.LogoutCheckin");
            }

            try
            {
                if (ActiveSessionTracker.CurrentSessionId.HasValue)
                {
                    // Sends "logout" as the end reason; failure here is logged and does not stop
                    // logout.
                    await new SessionApiService().EndSessionAsync(ActiveSessionTracker.CurrentSessionId.Value, "logout");
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Log(ex, "SettingsSection.LogoutEndSession");
            }

            var tokenStorage = new SecureTokenStorageService();
            // Token removal and clearing the active user come before the login page is built, so
            // the new auth state starts signed out.
            await tokenStorage.ClearTokenAsync();
            ActiveUserTracker.ClearActive();

            var googleAuth = new GoogleAuthService();
            // Shares the same storage instance that was just cleared.
            var authStateProvider = new StudentAuthenticationStateProvider(tokenStorage);
            var apiService = new AuthApiService(new HttpClient(new ApiLoggingHandler()));

            // The login page gets newly created dependencies rather than ones from this view.
            var loginPage = new LoginPage(googleAuth, authStateProvider, apiService);
            var navPage = new NavigationPage(loginPage);
            // Hides the navigation bar on the login page inside the new navigation stack.
            NavigationPage.SetHasNavigationBar(loginPage, false);

            // Replacing the root page discards this view and the rest of the signed-in UI.
            Application.Current!.Windows[0].Page = navPage;
        }
        catch (Exception ex)
        {
            // Any failure after confirmation is logged and the user remains on the settings page.
            CrashLogger.Log(ex, "SettingsSection.OnLogoutTapped");
        }
        finally
        {
            _isLoggingOut = false;
        }
    }
}
