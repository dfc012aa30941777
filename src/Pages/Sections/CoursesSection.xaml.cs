/*
 * Shows the signed-in user's courses, with counts and a search filter, in a layout that adapts to
 * width. The constructor starts a full load that shows a skeleton, registers the device and
 * fetches courses. While the view is attached, a 60-second dispatcher timer runs quieter reloads
 * that leave the screen alone when they fail. Each successful fetch is cached per user, and a
 * failed full load can fall back to that cache. A fresh fetch must pass a check of the current
 * device's registration before the counts update and the list is filtered by title and rendered.
 * Width changes set the shared _size, which drives spacing, fonts, the header arrangement and the
 * column counts of the stat, course and skeleton grids.
 */
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class CoursesSection : ContentView
{
    private readonly CoursesApiService _api = new();
    /// <summary>
    /// Used only to fetch the account's registered devices in CheckDeviceRestrictionsAsync.
    /// </summary>
    private readonly PlaybackLeaseService _leaseService = new();
    /// <summary>
    /// The last course list accepted from the API or the cache; the stat counts and search
    /// filtering read it. Failed soft refreshes leave it unchanged.
    /// </summary>
    private List<UserCourseAccessDto> _allCourses = new();
    /// <summary>
    /// Null whenever no timer is running; StartAutoRefresh uses that to tell whether one already
    /// exists.
    /// </summary>
    private IDispatcherTimer? _autoRefreshTimer;
    private LayoutSize _size = LayoutSize.Expanded;
    /// <summary>
    /// Stays false until metrics are first applied, so the first usable size change relayouts even
    /// when the computed size equals the initial Expanded.
    /// </summary>
    private bool _metricsApplied;

    public CoursesSection()
    {
        InitializeComponent();
        SizeChanged += OnSectionSizeChanged;
        // This load runs before the view is attached; showLoading true means skeleton, device
        // registration and error views are all in play.
        _ = LoadCoursesAsync(showLoading: true);

        // Tying the timer to Loaded and Unloaded means it only ticks while the view is attached;
        // re-attaching creates a fresh timer.
        Loaded += (_, _) => StartAutoRefresh();
        Unloaded += (_, _) => StopAutoRefresh();
    }

    private void StartAutoRefresh()
    {
        // Loaded can fire more than once, so an existing timer is kept rather than doubled.
        if (_autoRefreshTimer != null) return;
        _autoRefreshTimer = Dispatcher.CreateTimer();
        _autoRefreshTimer.Interval = TimeSpan.FromSeconds(60);
        // A soft refresh: no skeleton and no device registration, and a failure returns without
        // changing what is on screen.
        _autoRefreshTimer.Tick += (_, _) => _ = LoadCoursesAsync(showLoading: false);
        _autoRefreshTimer.Start();
    }

    private void StopAutoRefresh()
    {
        _autoRefreshTimer?.Stop();
        // Clearing the field lets the next Loaded create a new timer.
        _autoRefreshTimer = null;
    }

    private void OnSectionSizeChanged(object? sender, EventArgs e)
    {
        // Sizes before the first real layout (zero width) are ignored.
        if (Width <= 0) return;
        var newSize = ResponsiveLayout.For(Width);
        // Metrics are reapplied on every resize, but the grids are rebuilt only when the size
        // class changes or on the first pass.
        bool relayout = newSize != _size || !_metricsApplied;
        _size = newSize;
        ApplyResponsiveMetrics();
        if (relayout)
        {
            ApplyStatCardLayout();
            RelayoutCourseGrid();
            // The skeleton is rebuilt only while visible, so its column count matches the new
            // size.
            if (SkeletonGrid.IsVisible) BuildSkeleton();
        }
    }

    private void ApplyResponsiveMetrics()
    {
        _metricsApplied = true;
        double gutter = ResponsiveLayout.Gutter(_size);
        double spacing = ResponsiveLayout.Spacing(_size);

        // The bottom gets 24 more than the gutter; a gutter of 16 gives padding 16, 16, 16, 40.
        RootStack.Padding = new Thickness(gutter, gutter, gutter, gutter + 24);
        RootStack.Spacing = ResponsiveLayout.SectionSpacing(_size) - 4;
        StatCardsGrid.ColumnSpacing = spacing;
        StatCardsGrid.RowSpacing = spacing;
        CourseGridContainer.ColumnSpacing = spacing;
        CourseGridContainer.RowSpacing = spacing;
        SkeletonGrid.ColumnSpacing = spacing;
        SkeletonGrid.RowSpacing = spacing;

        // Title sizes are fixed at 20 or 22 instead of going through ResponsiveLayout.Font.
        PageTitleLabel.FontSize = _size == LayoutSize.Compact ? 20 : 22;
        PageSubtitleLabel.FontSize = ResponsiveLayout.Font(13, _size);
        OfflineBannerLabel.FontSize = ResponsiveLayout.Font(12, _size);
        EmptyTitleLabel.FontSize = ResponsiveLayout.Font(17, _size);
        EmptyBodyLabel.FontSize = ResponsiveLayout.Font(13, _size);

        foreach (var l in new[] { TotalCountLabel, ActiveCountLabel, NotActivatedCountLabel, ExpiredCountLabel })
            l.FontSize = _size == LayoutSize.Compact ? 20 : 22;
        foreach (var l in new[] { TotalCaptionLabel, ActiveCaptionLabel, NotActivatedCaptionLabel, ExpiredCaptionLabel })
            l.FontSize = ResponsiveLayout.Font(12, _size);

        ApplyHeaderLayout();
        // The content area keeps a minimum height of 260 on Compact and 420 otherwise, even when
        // it holds a short state.
        ContentStateHost.MinimumHeightRequest = _size == LayoutSize.Compact ? 260 : 420;
    }

    /// <summary>
    /// Header = [title block][search]. Side-by-side on wide/medium; the search box drops
    /// under the title as full-width on compact so it's comfortable to tap on a phone.
    /// </summary>
    private void ApplyHeaderLayout()
    {
        bool stack = _size == LayoutSize.Compact;
        // Both definition lists are cleared first, so repeated calls replace the layout instead of
        // adding to it.
        HeaderGrid.ColumnDefinitions.Clear();
        HeaderGrid.RowDefinitions.Clear();

        if (stack)
        {
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            HeaderGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            HeaderGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(HeaderTextStack, 0); Grid.SetRow(HeaderTextStack, 0);
            Grid.SetColumn(SearchFieldBorder, 0); Grid.SetRow(SearchFieldBorder, 1);
            // -1 removes the fixed width set by the side-by-side branch so Fill can stretch the
            // box.
            SearchFieldBorder.WidthRequest = -1;
            SearchFieldBorder.HorizontalOptions = LayoutOptions.Fill;
        }
        else
        {
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            HeaderGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(HeaderTextStack, 0); Grid.SetRow(HeaderTextStack, 0);
            Grid.SetColumn(SearchFieldBorder, 1); Grid.SetRow(SearchFieldBorder, 0);
            SearchFieldBorder.WidthRequest = _size == LayoutSize.Medium ? 260 : 300;
            SearchFieldBorder.HorizontalOptions = LayoutOptions.End;
        }
    }

    private void ApplyStatCardLayout()
    {
        int cols = ResponsiveLayout.StatColumns(_size);
        var cards = new[] { TotalCard, ActiveCard, NotActivatedCard, ExpiredCard };
        // For example, 3 columns with 4 cards gives ceil(4/3) = 2 rows, and the fourth card (i =
        // 3) lands in column 0, row 1.
        int rows = (int)Math.Ceiling(cards.Length / (double)cols);

        StatCardsGrid.ColumnDefinitions.Clear();
        StatCardsGrid.RowDefinitions.Clear();
        for (int c = 0; c < cols; c++) StatCardsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (int r = 0; r < rows; r++) StatCardsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (int i = 0; i < cards.Length; i++)
        {
            Grid.SetColumn(cards[i], i % cols);
            Grid.SetRow(cards[i], i / cols);
        }
    }

    private void RelayoutCourseGrid()
    {
        // An empty grid has nothing to place, so its definitions are left as they are.
        if (CourseGridContainer.Children.Count == 0) return;
        int cols = ResponsiveLayout.CourseColumns(_size);
        int count = CourseGridContainer.Children.Count;
        int rows = (int)Math.Ceiling(count / (double)cols);

        CourseGridContainer.ColumnDefinitions.Clear();
        CourseGridContainer.RowDefinitions.Clear();
        for (int c = 0; c < cols; c++) CourseGridContainer.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (int r = 0; r < rows; r++) CourseGridContainer.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (int i = 0; i < count; i++)
        {
            // A child that is not a View is skipped but still uses up its slot index.
            if (CourseGridContainer.Children[i] is not View tile) continue;
            Grid.SetColumn(tile, i % cols);
            Grid.SetRow(tile, i / cols);
        }
    }

    private void BuildSkeleton()
    {
        SkeletonGrid.Children.Clear();
        SkeletonGrid.ColumnDefinitions.Clear();
        SkeletonGrid.RowDefinitions.Clear();
        int cols = ResponsiveLayout.CourseColumns(_size);
        // Two rows of placeholders, at least 3 cards: 1 column gives 3 cards in 3 rows, and 3
        // columns gives 6 cards in 2 rows.
        int count = Math.Max(cols * 2, 3);
        int rows = (int)Math.Ceiling(count / (double)cols);

        for (int c = 0; c < cols; c++) SkeletonGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (int r = 0; r < rows; r++) SkeletonGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (int i = 0; i < count; i++)
        {
            var card = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Stroke = (Color)Application.Current!.Resources["WelsatroBorder"],
                StrokeThickness = 1,
                BackgroundColor = (Color)Application.Current!.Resources["WelsatroGray100"],
                HeightRequest = 250,
                Padding = 0
            };
            Grid.SetColumn(card, i % cols);
            Grid.SetRow(card, i / cols);
            SkeletonGrid.Children.Add(card);
        }
    }

    private async Task LoadCoursesAsync(bool showLoading)
    {
        if (showLoading)
        {
            BuildSkeleton();
            await ShowOnlyAsync(SkeletonGrid);
        }

        // Device registration happens only on full loads, after the skeleton is showing and before
        // courses are fetched.
        if (showLoading)
        {
            var deviceSvc = new DeviceApiService();
            await deviceSvc.RegisterDeviceAsync();
        }

        // The same id keys both the cache read on failure and the cache write on success.
        var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;

        var (success, message, courses) = await _api.GetMyCoursesAsync();
        if (!success)
        {
            // Soft refresh must never hide good content behind an error.
            if (!showLoading) return;

            // Fall back to the last successful load if we have one — stale but useful.
            var cached = await MyCoursesCache.LoadAsync(userId);
            if (cached != null)
            {
                _allCourses = cached;
                UpdateStats();
                // Uses the same filter as the online path: a case-insensitive substring match on
                // the title, with a null title treated as empty.
                var offlineSearch = SearchEntry.Text?.Trim() ?? string.Empty;
                var offlineFiltered = string.IsNullOrEmpty(offlineSearch)
                    ? _allCourses
                    : _allCourses.Where(c => (c.CourseTitle ?? string.Empty).Contains(offlineSearch, StringComparison.OrdinalIgnoreCase)).ToList();
                // The banner marks cached data and is hidden again by the next successful fetch.
                OfflineBanner.IsVisible = true;
                await RenderListAsync(offlineFiltered);
                return;
            }

            // The service's message is shown when it has one; otherwise a generic text is used.
            ErrorLabel.Text = message ?? "Couldn't load your courses. Please try again.";
            await ShowOnlyAsync(ErrorView);
            return;
        }

        // The save is not awaited and runs before the device check, so the cache is refreshed even
        // when this device is then refused.
        _ = MyCoursesCache.SaveAsync(userId, courses);
        OfflineBanner.IsVisible = false;

        var (allowed, deviceMessage) = await CheckDeviceRestrictionsAsync();
        if (!allowed)
        {
            // On a soft refresh a refusal keeps the current view instead of switching to the
            // restricted screen.
            if (!showLoading) return;
            RestrictedLabel.Text = deviceMessage ?? "This device isn't allowed to access your courses right now.";
            await ShowOnlyAsync(RestrictedView);
            return;
        }

        // The in-memory list and counts change only after the device check passes.
        _allCourses = courses;
        UpdateStats();

        // The current search text is reapplied, so a refresh keeps the user's filter.
        var search = SearchEntry.Text?.Trim() ?? string.Empty;
        var filtered = string.IsNullOrEmpty(search)
            ? _allCourses
            : _allCourses.Where(c => (c.CourseTitle ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();

        await RenderListAsync(filtered);
    }

    /// <summary>
    /// Conditions are checked in order and the first failure wins: device lookup failed, current
    /// device missing, device inactive, then too many registrations.
    /// </summary>
    private async Task<(bool allowed, string? message)> CheckDeviceRestrictionsAsync()
    {
        var (devicesOk, devicesMessage, devices) = await _leaseService.GetMyDevicesAsync();
        if (!devicesOk || devices == null)
            return (false, devicesMessage ?? "Couldn't verify this device. Please try again.");

        var current = devices.Devices.FirstOrDefault(d => d.IsCurrentDevice);
        if (current == null)
            return (false, "This device isn't registered on your account. Please sign in again.");
        if (!current.IsActive)
            return (false, "This device has been deactivated. Please contact support or use a different device.");

        // The comparison is strict, so being exactly at the limit passes: with MaxDevices 3, a
        // total of 3 is allowed and 4 is refused.
        if (devices.TotalRegistered > devices.MaxDevices)
            return (false, $"You've reached the maximum of {devices.MaxDevices} registered devices. Please contact your admin or faculty to remove a device and continue.");

        return (true, null);
    }

    /// <summary>
    /// Pure per-course device-restriction check. Restricted → (true, explanatory message).
    /// Unrestricted (null list / "all" / this platform listed) → (false, null).
    /// </summary>
    internal static (bool restricted, string? message) GetDeviceRestriction(UserCourseAccessDto course)
    {
        if (string.IsNullOrWhiteSpace(course.AllowedDevices)) return (false, null);

        // Entries are trimmed and empties dropped, so " iOS, android ,," becomes ["iOS",
        // "android"].
        var allowed = course.AllowedDevices.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (allowed.Any(p => p.Equals("all", StringComparison.OrdinalIgnoreCase))) return (false, null);

        var platform = MauiDeviceCoordinator.ResolvePlatformToken();
        // The platform token is matched case-insensitively against the list.
        if (allowed.Contains(platform, StringComparer.OrdinalIgnoreCase)) return (false, null);

        var formatted = string.Join(", ", allowed);
        // The message lists the cleaned entries joined by ", ", not the raw setting.
        return (true, $"\"{course.CourseTitle}\" isn't available on this device. It's restricted to: {formatted}.");
    }

    private void UpdateStats()
    {
        TotalCountLabel.Text = _allCourses.Count.ToString();
        // Total counts every course, while each of the other three counts only the courses that
        // Bucket places in its own bucket.
        ActiveCountLabel.Text = _allCourses.Count(c => CoursesApiService.Bucket(c) == CourseBucket.Active).ToString();
        NotActivatedCountLabel.Text = _allCourses.Count(c => CoursesApiService.Bucket(c) == CourseBucket.NotActivated).ToString();
        ExpiredCountLabel.Text = _allCourses.Count(c => CoursesApiService.Bucket(c) == CourseBucket.Expired).ToString();
        // Zero uses generic wording, and one and many get singular and plural phrasing.
        PageSubtitleLabel.Text = _allCourses.Count switch
        {
            0 => "Everything you're enrolled in",
            1 => "1 course you're enrolled in",
            _ => $"{_allCourses.Count} courses you're enrolled in"
        };
    }
}
