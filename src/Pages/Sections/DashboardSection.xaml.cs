using System.Collections.Generic;
using System.Net.Http;
using WelriNix.Maui.Student.Services.Api;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class DashboardSection : ContentView
{
    private readonly DashboardApiService _api = new();
    private readonly PromoBannerApiService _promoApi = new();
    private bool _promoAttempted;
    private WebView? _promoWebView;
    private IDispatcherTimer? _autoRefreshTimer;
    private bool _metricsApplied;
    private LayoutSize _size = LayoutSize.Expanded;
    private StudentDashboardDto? _lastDashboard;

    private List<StudentLiveSessionDto> _lastSessions = new();
    private readonly ExamRingDrawable _examRing = new();
    private const bool ShowPromoBanner = true;

    public DashboardSection()
    {
        InitializeComponent();
        ExamRingView.Drawable = _examRing;
        SizeChanged += OnSectionSizeChanged;
        // LoadAsync and LoadPromoBannerAsync are started without awaiting; each handles its own
        // failures and shows them in the UI or the log, so the constructor never waits on the
        // network.
        LoadAsync(showLoading: true);
        LoadPromoBannerAsync();
        // The timer exists only between Loaded and Unloaded, so a section that leaves the screen
        // stops polling; a later Loaded creates a new timer.
        Loaded += (_, _) => StartAutoRefresh();
        Unloaded += (_, _) => StopAutoRefresh();
    }

    #region Responsive layout

    private void OnSectionSizeChanged(object? sender, EventArgs e)
    {
        // Size events can arrive before layout with zero width, and that width would map to the
        // wrong tier.
        if (Width <= 0) return;

        var newSize = ResponsiveLayout.For(Width);
        // A rebuild runs on a tier change, and also on the first sized pass, when metrics have
        // never been applied even if the tier equals the Expanded default.
        var needRebuild = newSize != _size || !_metricsApplied;
        _size = newSize;

        ApplyResponsiveMetrics();

        if (needRebuild)
            RebuildResponsiveContent();
    }

    /// <summary>Applies padding, spacing, font sizes and layout columns for the
    /// current size tier. Run on every size change (cheap) so resizes animate
    /// in-place without rebuilding children.</summary>
    private void ApplyResponsiveMetrics()
    {
        _metricsApplied = true;
        var gutter = ResponsiveLayout.Gutter(_size);
        var spacing = ResponsiveLayout.Spacing(_size);
        var sectionSpacing = ResponsiveLayout.SectionSpacing(_size);

        RootStack.Padding = new Thickness(gutter, gutter, gutter, gutter + 24);
        RootStack.Spacing = sectionSpacing;
        SkeletonStack.Padding = new Thickness(gutter, gutter, gutter, gutter);
        SkeletonStack.Spacing = sectionSpacing;

        StatCardsGrid.ColumnSpacing = spacing;
        StatCardsGrid.RowSpacing = spacing;
        ContinueLearningContainer.ColumnSpacing = spacing;
        ContinueLearningContainer.RowSpacing = spacing;
        LowerGrid.ColumnSpacing = spacing + 4;
        LowerGrid.RowSpacing = spacing + 4;
        LiveSessionsSection.Spacing = spacing;

        // Headings step up a touch on wider tiers; small text holds its size
        // to keep the dashboard from blowing up on a tablet.
        LiveSessionsHeading.FontSize = ResponsiveLayout.Font(16, _size);
        ContinueLearningHeading.FontSize = ResponsiveLayout.Font(16, _size);
        ExamHeading.FontSize = ResponsiveLayout.Font(14, _size);
        ScheduleSeeAllLabel.FontSize = ResponsiveLayout.Font(13, _size);
        CoursesSeeAllLabel.FontSize = ResponsiveLayout.Font(13, _size);
        NoLiveSessionsTitle.FontSize = ResponsiveLayout.Font(14, _size);
        NoLiveSessionsBody.FontSize = ResponsiveLayout.Font(12, _size);
        NoLiveSessionsLinkLabel.FontSize = ResponsiveLayout.Font(12, _size);
        OfflineBannerLabel.FontSize = ResponsiveLayout.Font(12, _size);
        ExamAveragePercentLabel.FontSize = ResponsiveLayout.Font(28, _size);
        ExamsTakenLabel.FontSize = ResponsiveLayout.Font(18, _size);
        ExamsPassedLabel.FontSize = ResponsiveLayout.Font(18, _size);

        // Donut diameter steps up on wider tiers; phones keep the donut small.
        var donutSize = _size == LayoutSize.Compact ? 140.0 : 168.0;
        ExamRingHost.HeightRequest = donutSize;
        ExamRingHost.WidthRequest = donutSize;

        ApplyLowerGridLayout();
        ApplyNoLiveSessionsLayout();

        // If the WebView is present and the banner is visible, re-measure the
        // banner height after a resize.
        if (_promoWebView is not null && PromoBannerContainer.IsVisible)
            _ = MeasureAndSizeBannerAsync();
    }

    private void ApplyLowerGridLayout()
    {
        // Expanded and Large put the panes side by side; other tiers stack Exam under Continue
        // Learning.
        var isWide = _size is LayoutSize.Expanded or LayoutSize.Large;
        // Definitions are cleared first because this runs on every size change and would otherwise
        // keep adding columns and rows.
        LowerGrid.ColumnDefinitions.Clear();
        LowerGrid.RowDefinitions.Clear();

        if (isWide)
        {
            // Continue Learning 2/3, Exam 1/3 — saturates a wide hero.
            LowerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)));
            LowerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            LowerGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(ContinueLearningPane, 0); Grid.SetRow(ContinueLearningPane, 0);
            Grid.SetColumn(ExamPane, 1); Grid.SetRow(ExamPane, 0);
        }
        else
        {
            LowerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            LowerGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            LowerGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(ContinueLearningPane, 0); Grid.SetRow(ContinueLearningPane, 0);
            Grid.SetColumn(ExamPane, 0); Grid.SetRow(ExamPane, 1);
        }
    }

    private void ApplyNoLiveSessionsLayout()
    {
        // Compact: icon top-left + text fills middle row, link button becomes
        // its own full-width row beneath so the phone keeps every character.
        var compact = _size == LayoutSize.Compact;
        NoLiveSessionsGrid.ColumnDefinitions.Clear();
        NoLiveSessionsGrid.RowDefinitions.Clear();

        if (compact)
        {
            NoLiveSessionsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            NoLiveSessionsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            NoLiveSessionsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            NoLiveSessionsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            Grid.SetColumn(NoLiveSessionsIcon, 0); Grid.SetRow(NoLiveSessionsIcon, 0);
            Grid.SetColumn(NoLiveSessionsText, 1); Grid.SetRow(NoLiveSessionsText, 0);
            // The span is set in both branches, because a span left over from compact would
            // stretch the link across columns in the wide layout.
            Grid.SetColumn(NoLiveSessionsLink, 0); Grid.SetColumnSpan(NoLiveSessionsLink, 2); Grid.SetRow(NoLiveSessionsLink, 1);
            NoLiveSessionsLink.HorizontalOptions = LayoutOptions.Start;
        }
        else
        {
            NoLiveSessionsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            NoLiveSessionsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            NoLiveSessionsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            NoLiveSessionsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            Grid.SetColumn(NoLiveSessionsIcon, 0); Grid.SetRow(NoLiveSessionsIcon, 0);
            Grid.SetColumn(NoLiveSessionsText, 1); Grid.SetRow(NoLiveSessionsText, 0);
            Grid.SetColumn(NoLiveSessionsLink, 2); Grid.SetColumnSpan(NoLiveSessionsLink, 1); Grid.SetRow(NoLiveSessionsLink, 0);
            NoLiveSessionsLink.HorizontalOptions = LayoutOptions.End;
        }
    }

    /// <summary>Re-renders cards whose layout depends on the current size tier
    /// (cross-axis count on the schedule cards, per-row column count in the
    /// stat tile grid) so we don't ship stale visual density when a user
    /// resizes their window after the data has already loaded.</summary>
    private void RebuildResponsiveContent()
    {
        // Data not loaded yet: only the skeleton depends on the tier here.
        if (_lastDashboard is null)
        {
            // Still on skeleton/error — rebuild the skeleton. Otherwise the
            // skeleton keeps the pane widths frozen at the previous tier.
            if (SkeletonView.IsVisible) BuildSkeleton();
            return;
        }

        // Rebuild every section that's tier-aware so pane widths, stat tiles
        // and the lower grid all re-flow without needing a full API round-trip.
        BuildStatCards(_lastDashboard);
        BuildContinueLearning(_lastDashboard.ContinueLearning ?? new());
        // Rebuilds from the sessions kept by the last render, which is an empty list after a
        // cached render.
        BuildLiveSessions(_lastSessions);
    }

    #endregion

    #region Event handlers

    private void OnOpenScheduleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is VisualElement ve) AnimatePress(ve);
        AppNavigation.RequestSection("schedule");
    }

    private void OnOpenCoursesTapped(object? sender, TappedEventArgs e)
    {
        if (sender is VisualElement ve) AnimatePress(ve);
        AppNavigation.RequestSection("courses");
    }

    private void OnRetryTapped(object? sender, TappedEventArgs e)
    {
        if (sender is VisualElement ve) AnimatePress(ve);
        LoadAsync(showLoading: true);
    }

    private static async void AnimatePress(VisualElement element)
    {
        try
        {
            await element.ScaleToAsync(0.97, 70, Easing.CubicOut);
            await element.ScaleToAsync(1.0, 90, Easing.CubicOut);
        }
        catch
        {
            // If the animation is cut off, the scale is reset so the element never stays shrunk.
            element.Scale = 1;
        }
    }


    /// <summary>Re-fetches the dashboard every minute (silently, no loading
    /// skeleton) while this section is on screen, so changes an admin makes to
    /// this student's data show up without a restart.</summary>
    private void StartAutoRefresh()
    {
        // Loaded can fire more than once; this guard keeps it to one timer and one Tick handler.
        if (_autoRefreshTimer is not null) return; // already running
        _autoRefreshTimer = Dispatcher.CreateTimer();
        _autoRefreshTimer.Interval = TimeSpan.FromSeconds(60);
        // Ticks use showLoading false, so they never show the skeleton and never fall back to
        // cache or an error view.
        _autoRefreshTimer.Tick += (_, _) => LoadAsync(showLoading: false);
        _autoRefreshTimer.Start();
    }

    private void StopAutoRefresh()
    {
        _autoRefreshTimer?.Stop();
        _autoRefreshTimer = null;
    }

    #endregion

    #region Data loading

    private async Task LoadAsync(bool showLoading)
    {
        if (showLoading)
        {
            BuildSkeleton();
            ShowOnly(SkeletonView);
        }

        // Guid.Empty stands in when no user is tracked, so the cache save and the cache load below
        // use the same key either way and stay paired.
        var cachedUserId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
        var dashboardTask = _api.GetStudentDashboardAsync();
        var liveSessionsTask = _api.GetUpcomingLiveSessionsAsync();
        // Both requests run at once; the page waits for both before rendering, so a slow sessions
        // call also delays the dashboard.
        await Task.WhenAll(dashboardTask, liveSessionsTask);

        var (ok, dashboardMessage, dashboard) = dashboardTask.Result;
        // Only the list is taken from the sessions result; its success flag and message are
        // ignored, so a failed sessions call still lets a fresh dashboard render.
        var liveSessions = liveSessionsTask.Result.Item3;

        bool renderedFresh = false;
        if (ok && dashboard is not null)
        {
            // Persist the fresh response so a later offline open has something to show.
            _ = DashboardCache.SaveAsync(cachedUserId, dashboard);
            renderedFresh = TryRenderDashboard(dashboard, liveSessions, showOfflineBanner: false);
            // A silent refresh that fails to render leaves the current screen alone; only a
            // visible load swaps to the error view.
            if (!renderedFresh && showLoading)
            {
                ErrorLabel.Text = "Couldn't display your dashboard. Please try again.";
                ShowOnly(ErrorView);
            }
            return;
        }

        // Network/API failure — fall back to the last cached payload so the user
        // still sees their data after coming back from the background.
        if (!showLoading) return;

        var cached = await DashboardCache.LoadAsync(cachedUserId);
        if (cached is not null)
        {
            // Cached data carries no live sessions, so the sessions pane renders empty under the
            // offline banner.
            var cachedRendered = TryRenderDashboard(cached, new List<StudentLiveSessionDto>(), showOfflineBanner: true);
            if (!cachedRendered)
            {
                ErrorLabel.Text = "Couldn't display your dashboard. Please try again.";
                ShowOnly(ErrorView);
            }
            return;
        }

        // Reached only when the network failed and nothing is cached for this user; the API
        // message wins over the generic text.
        ErrorLabel.Text = dashboardMessage ?? "Something went wrong while fetching your dashboard.";
        ShowOnly(ErrorView);
    }

    /// <summary>
    /// Fetches the top promo banner HTML and shows it as a WebView above the
    /// stat cards. Silent if there's no active banner or the request fails —
    /// the feature is purely additive, the rest of the dashboard loads
    /// independently.
    /// </summary>
    private async Task LoadPromoBannerAsync()
    {
        // Runs at most once per section instance, even across retries and auto-refreshes; the
        // banner is never re-fetched.
        if (_promoAttempted) return;
        _promoAttempted = true;
        try
        {
            var html = await _promoApi.GetTopBannerHtmlAsync(null);
            if (string.IsNullOrWhiteSpace(html)) return;

            var wrapped = WrapBannerHtml(html);

            // The WebView is created and changed on the UI thread because the await above may
            // resume off it.
            Dispatcher.Dispatch(() =>
            {
                try
                {
                    // The WebView is reused if it already exists, so the Navigated handler is
                    // attached only once.
                    if (_promoWebView is null)
                    {
                        _promoWebView = new WebView
                        {
                            HorizontalOptions = LayoutOptions.Fill,
                            HeightRequest = 80,
                            BackgroundColor = Colors.Transparent,
                        };
                        _promoWebView.Navigated += OnPromoBannerNavigated;
                        PromoBannerContainer.Content = _promoWebView;
                    }

                    // Each navigation raises Navigated, which measures the height again.
                    _promoWebView.Source = new HtmlWebViewSource { Html = wrapped };
                    PromoBannerContainer.IsVisible = true;
                }
                catch (Exception ex) { CrashLogger.Log(ex, "DashboardSection.PromoBanner.Render"); }
            });
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "DashboardSection.LoadPromoBanner");
        }
    }

    /// <summary>Very lenient wrapper — protects against a partial snippet with
    /// no surrounding HTML. Forces a transparent background and no horizontal
    /// scroll so the banner content never shifts sideways.
    /// </summary>
    private static string WrapBannerHtml(string bannerHtml) => """
        <!DOCTYPE html><html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1"><style>html,body{margin:0;padding:0;background:transparent;overflow-x:hidden}img,video,iframe{max-width:100%;height:auto}</style></head><body>
        """ + bannerHtml + "</body></html>";


    private async void OnPromoBannerNavigated(object? sender, WebNavigatedEventArgs e)
    {
        // Measure once the page has loaded, then again after a short delay so
        // late-loading content (fonts, images) is taken into account.
        try
        {
            await MeasureAndSizeBannerAsync();
            // Second pass 400 ms later picks up height changes from content that loaded after
            // Navigated.
            await Task.Delay(400);
            await MeasureAndSizeBannerAsync();
        }
        catch { }
    }

    /// <summary>Reads the rendered webview's natural height (capped at 600)
    /// and applies it to the webview. No-op on error; the default height set
    /// when the webview was created still applies.
    /// </summary>
    private async Task MeasureAndSizeBannerAsync()
    {
        try
        {
            if (_promoWebView is null) return;
            // The script returns the larger of the body and document heights, rounded up, and 0
            // when neither element exists yet.
            var raw = await _promoWebView.EvaluateJavaScriptAsync(
                "Math.ceil(Math.max(" +
                    "document.body?document.body.scrollHeight:0," +
                    "document.documentElement?document.documentElement.scrollHeight:0" +
                "))");
            // A non-numeric or zero result leaves the current height in place, for example the
            // initial 80.
            if (double.TryParse(raw, System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out var h) && h > 0)
            {
                // Example: content measuring 950 px is shown at 600 px; taller content is cut off
                // inside the view.
                h = Math.Min(h, 600);
                // Changes of 1 px or less are skipped to avoid re-layout churn from rounding.
                if (Math.Abs(_promoWebView.HeightRequest - h) > 1)
                {
                    _promoWebView.HeightRequest = h;
                }
            }
        }
        catch { }
    }

    private bool TryRenderDashboard(StudentDashboardDto dashboard, List<StudentLiveSessionDto> liveSessions, bool showOfflineBanner)
    {
        try
        {
            // Stored before building, so a later resize can re-flow even if one of the build steps
            // below throws.
            _lastDashboard = dashboard;
            _lastSessions = liveSessions;
            OfflineBanner.IsVisible = showOfflineBanner;
            BuildStatCards(dashboard);
            BuildLiveSessions(liveSessions);
            BuildContinueLearning(dashboard.ContinueLearning ?? new());
            ApplyExamPerformance(dashboard);
            // Passing null hides every state view and leaves the content visible.
            ShowOnly(null);
            return true;
        }
        catch (Exception ex)
        {
            // Any build failure is logged and reported as false; the caller chooses between an
            // error view and staying silent.
            CrashLogger.Log(ex, "DashboardSection.LoadAsync");
            return false;
        }
    }

    #endregion
}
