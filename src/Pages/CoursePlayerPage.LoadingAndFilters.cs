using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using WelriNix.Maui.Student.Pages.Sections;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage : ContentPage
{
    private async Task ReleaseCourseLockIfNoDownloadsAsync(Guid userId)
    {
        // The course lock is released only when no downloads remain for this user. The local lock
        // fields are cleared after the unlock call returns, so a throwing call leaves them as they
        // were.
        var remaining = await RemainingDownloadsForCourseAsync(userId, _courseId);
        if (remaining == 0)
        {
            await _drmApi.SetDownloadLockAsync(_courseId, "unlock");
            _downloadLockStatus = "Unlocked";
            _downloadLockDeviceId = null;
            _downloadLockDeviceName = null;
        }
    }

    private async Task<bool> IsDeviceBlockedForCourseAsync()
    {
        // With no network this check says "not blocked", so offline playback is never stopped
        // here. A failed status call or a null status also counts as not blocked.
        if (Connectivity.Current.NetworkAccess == NetworkAccess.None) return false;
        var (ok, _, status) = await _leaseService!.GetLeaseStatusAsync(_accessId);
        if (!ok || status == null) return false;
        bool limitReached = status.MaxDevices > 0;
        // Blocked only when this device is not already bound and either the bound-device count has
        // reached a positive MaxDevices or some other lease is active. A MaxDevices of zero or
        // less means there is no device cap, so only an active lease can block.
        var blocked = !status.IsCurrentDeviceBound && ((limitReached && status.BoundDeviceCount >= status.MaxDevices) || status.ActiveLease != null);
        if (blocked) await ShowDeviceBlockedPopupAsync(status);
        return blocked;
    }

    private Task ShowDeviceBlockedPopupAsync(DeviceLockStatusDto status)
    {
        // "Single" is matched case-insensitively. For the other message, the count shown is
        // MaxDevices when it is positive and the bound-device count otherwise.
        var message = string.Equals(_deviceLockingType, "Single", StringComparison.OrdinalIgnoreCase)
            ? $"This course can only be used on one device at a time and is already linked to another device. Please contact your admin or faculty to free a device before downloading or playing it here."
            : $"This course is linked to {(status.MaxDevices > 0 ? status.MaxDevices : status.BoundDeviceCount)} device(s). Please contact your admin or faculty to remove a device before downloading or playing it here.";
        return DisplayAlert("Device limit reached", message, "OK");
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ShowThumbnail();
        StartLimitsRefreshTimer();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _limitsRefreshTimer?.Stop();
        _limitsRefreshTimer = null;
        // When the page being shown is an exam or live player page, capture protection stays on,
        // so it is not reset while that page is open.
        if (Navigation?.NavigationStack?.LastOrDefault() is ExamPage or LiveWebPlayerPage) return;
        WelriNix.Maui.Student.Services.Vision.ScreenCaptureProtection.ForceReset();
    }

    private void StartLimitsRefreshTimer()
    {
        // Guard against a second timer: OnAppearing can run again before OnDisappearing has
        // stopped and cleared the first one.
        if (_limitsRefreshTimer != null) return;
        _limitsRefreshTimer = Dispatcher.CreateTimer();
        _limitsRefreshTimer.Interval = TimeSpan.FromSeconds(90);
        // Both refreshes are fire-and-forget. A tick can start while the previous 90-second
        // refresh is still running, so the two can overlap.
        _limitsRefreshTimer.Tick += (_, _) => { _ = RefreshWatchTimeLimitsAsync(); _ = RefreshCourseProgressAsync(); };
        _limitsRefreshTimer.Start();
    }

    private async Task RefreshWatchTimeLimitsAsync()
    {
        try
        {
            var (ok, _, access) = await _api.GetMyCoursesAsync();
            if (!ok) return;
            // The course id is matched ordinally, so case must match exactly. If the course is no
            // longer in the list, every cached limit keeps its old value.
            var fresh = access.FirstOrDefault(a => string.Equals(a.CourseId, _courseId, StringComparison.Ordinal));
            if (fresh == null) return;
            _courseEnableProctoring = fresh.EnableProctoring;
            _watchtimeType = fresh.WatchtimeType;
            _watchTime = fresh.WatchTime;
            _totalAllowedDurationHours = fresh.TotalAllowedDurationHours;
            _totalAllowedDurationFormatted = fresh.TotalAllowedDurationFormatted;
            _downloadLockDeviceId = fresh.DownloadLockDeviceId;
            _downloadLockDeviceName = fresh.DownloadLockDeviceName;
            _downloadLockStatus = fresh.DownloadLockStatus;
            _watchTimeFactor = fresh.WatchTimeFactor;
            _allowCasting = fresh.AllowCasting;
            _deviceLockingType = fresh.DeviceLockingType;
            _opensType = fresh.OpensType;
            _opens = fresh.Opens;
            _accessCount = fresh.AccessCount;
            _watermarkEnabled = fresh.WatermarkEnabled;
            _watermarkToken = fresh.WatermarkText;
            // Interactions and local watched totals are reloaded after the limits are copied, so
            // progress is recomputed against the new values. Every failure is swallowed because
            // this runs from a timer.
            await LoadPastInteractionsAsync();
            await RefreshLocalCourseWatchedAsync();
        }
        catch (Exception)
        {
        }
    }

    private double? GetPriorWatchedSecondsForContent(int courseContentId)
    {
        // Null means interactions were never loaded. Zero means they were loaded but this content
        // has no record. Callers can tell "unknown" apart from "never watched".
        if (_pastInteractions == null) return null;
        var interaction = _pastInteractions.FirstOrDefault(i => i.CourseContentId == courseContentId);
        return interaction == null ? 0 : (double)(interaction.TotalWatchedDuration ?? interaction.WatchedDuration);
    }

    private async Task FlushAnalyticsThenRefreshLimitsAsync(VideoPlayerView player)
    {
        // Analytics are flushed first so the server's watch-time totals include this session
        // before the limits are read back.
        await player.FlushAnalyticsAsync();
        await RefreshWatchTimeLimitsAsync();
        await RefreshCourseProgressAsync();
    }

    private async Task LoadPastInteractionsAsync()
    {
        try
        {
            var (ok, _, data) = await _analyticsApi.GetMyInteractionsSummaryAsync(_accessId);
            if (ok)
            {
                _pastInteractions = data;
                if (_pastInteractions != null)
                {
                    var currentUserId = ActiveUserTracker.CurrentUserId ?? System.Guid.Empty;
                    var seedTasks = new System.Collections.Generic.List<System.Threading.Tasks.Task>();
                    foreach (var interaction in _pastInteractions)
                    {
                        // TotalWatchedDuration is used when present, with WatchedDuration as the
                        // fallback. The SeedIfHigher calls only raise local caches, so a smaller
                        // server value never lowers local progress recorded offline.
                        double seconds = interaction.TotalWatchedDuration ?? interaction.WatchedDuration;
                        seedTasks.Add(WelriNix.Maui.Student.Services.Offline.ContentWatchedSecondsCache.SeedIfHigherAsync(currentUserId, interaction.CourseContentId, seconds));
                        seedTasks.Add(WelriNix.Maui.Student.Services.Offline.ContentOpenCountCache.SeedIfHigherAsync(currentUserId, interaction.CourseContentId, interaction.OpenCount));
                    }
                    // All seeds must finish before progress is recomputed from the caches.
                    await System.Threading.Tasks.Task.WhenAll(seedTasks);
                    await RefreshCourseProgressAsync();
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task LoadAsync()
    {
        // Show loading state from the start so the snapshot-paint window doesn't flash
        // the hardcoded design-preview content from the XAML.
        ListLoadingView.IsVisible = true;
        ListErrorView.IsVisible = false;
        // Past interactions are informational (sidebar watched-seconds); firing them in
        // parallel with the course detail so the icon-state pass at the end of LoadAsync
        // doesn't have to wait on a third sequential round-trip.
        _ = LoadPastInteractionsAsync();

        // With no active user, Guid.Empty is used as the cache key.
        var userId = ActiveUserTracker.CurrentUserId ?? System.Guid.Empty;
        var (ok, message, course) = await _api.GetCourseDetailAsync(_courseId);
        if (!ok || course == null)
        {
            // Network failure or stale session — fall back to the snapshot we cached
            // last time so the player still works for already-synced courses.
            var cached = await WelriNix.Maui.Student.Services.Offline.CourseDetailCache.LoadAsync(userId, _courseId);
            if (cached != null)
            {
                // Network is broken — still try tree so content-level statuses (e.g. Downloaded)
                // are applied even when the outer course structure came from cache.
                await TryLoadTreeAsync(userId, false);
                // isFromCache=true: HTTP failed, so the offline banner is shown.
                RenderCourse(cached, isFromCache: true);
                // Here the cached course is rendered and the error view never shows, even though
                // the request failed.
                return;
            }
            ListLoadingView.IsVisible = false;
            // The server message is preferred. The generic text is used only when the message is
            // null.
            ListErrorLabel.Text = message ?? "Couldn't load this course. Please try again.";
            ListErrorView.IsVisible = true;
            return;
        }

        // Fresh copy from the server — refresh the snapshot so the next offline visit
        // sees any newly-added sections or lectures.
        _ = WelriNix.Maui.Student.Services.Offline.CourseDetailCache.SaveAsync(userId, _courseId, course);

        // Tree is needed to flip lecture rows to "Downloaded" state — without it the
        // Download column would still show the idle button after a successful sync.
        await TryLoadTreeAsync(userId, true);

        RenderCourse(course, false);
    }

    private void RenderCourse(StudentCourseDto course, bool isFromCache)
    {
        try
        {
            // Hide the course-level Discussion button.
            if (DiscussionButton is not null) DiscussionButton.IsVisible = false;
            if (!string.IsNullOrWhiteSpace(course.Title))
            {
                CourseTitleLabel.Text = course.Title;
                // Cover title tracks the course title too.
                ThumbnailTitleLabel.Text = course.Title;
            }
            if (!string.IsNullOrWhiteSpace(course.ThumbnailUrl))
            {
                ThumbnailImage.Source = ImageSource.FromUri(new Uri(course.ThumbnailUrl));
                ThumbnailPlaceholder.IsVisible = false;
            }
            else
            {
                // No server cover → show the placeholder.
                ThumbnailPlaceholder.IsVisible = true;
            }

            // A null Sections list is treated as empty. That lands in the "no content yet" branch
            // below.
            var sections = course.Sections?.ToList() ?? new List<StudentCourseSectionDto>();
            // Server can return a non-empty Sections list where every section has zero
            // contents. Treat that as "no content yet" instead of rendering an empty list.
            if (!sections.Any(s => (s.Contents?.Count ?? 0) > 0))
            {
                ListErrorLabel.Text = "This course doesn't have any content yet.";
                ListErrorView.IsVisible = true;
                // The early return still runs the finally block, so the spinner is hidden.
                return;
            }

            // Stash sections for the content-type filter. This makes the filter bar
            // visible only after we have real content rows to filter.
            _allSectionsForFilter = sections;
            _showOfflineBannerForFilter = isFromCache;
            BuildFilterChips(sections);
            FilterBar.IsVisible = true;

            // Fill the course header bits that came back from the API.
            PopulateCourseInfo(course);

            var totalLessons = sections.Sum(s => s.Contents?.Count ?? 0);
            SidebarLessonCountLabel.Text = totalLessons == 1 ? "1 lesson" : $"{totalLessons} lessons";
            SidebarHeader.IsVisible = true;
            // This call is not awaited, so rendering carries on while progress updates.
            UpdateCourseProgressAsync(sections);

            // An already-active content view wins over the list. The filtered list is rendered
            // only when there is no active view.
            if (!TryRenderActiveView())
            {
                RenderFilteredContentList();
            }
            RefreshLayoutToggleIcon();
        }
        catch (Exception ex)
        {
            // Catches anything thrown while laying out the content — a missing tile, a bad
            // thumbnail URL, etc. — so the user sees an explanation instead of a hung spinner.
            CrashLogger.Log(ex, "CoursePlayerPage.RenderCourse");
            ListErrorLabel.Text = "Couldn't display this course. Please try again.";
            ListErrorView.IsVisible = true;
        }
        finally
        {
            ListLoadingView.IsVisible = false;
        }
    }

    private static string NormalizeTypeKey(string? contentType)
    {
        // Keys are trimmed and lower-cased. "live" and "livesession" both map to "livesession".
        // Unknown kinds pass through as their lower-case text, so they still form their own filter
        // group.
        var t = (contentType ?? string.Empty).Trim().ToLowerInvariant();
        return t switch
        {
            "video" => "video",
            "audio" => "audio",
            "pdf" => "pdf",
            "exam" => "exam",
            "live" or "livesession" => "livesession",
            "opencontent" => "opencontent",
            "scorm" => "scorm",
            _ => t
        };
    }

    // Human-readable filter label for a canonical (NormalizeTypeKey) content type, so the
    // filter bar reads "All/Video/PDF/Exam/Live/Open/SCORM" instead of the raw lowercase keys.
    private static string TypeFilterLabel(string key)
    {
        return key switch
        {
            "all" => "All",
            "pdf" => "PDF",
            "video" => "Video",
            "audio" => "Audio",
            "scorm" => "SCORM",
            "livesession" => "Live",
            "opencontent" => "Open",
            "exam" => "Exam",
            _ => char.ToUpperInvariant(key[0]) + key.Substring(1)
        };
    }

    private static string ContentTypeSingular(string key)
    {
        return key switch
        {
            "video" => "Video",
            "audio" => "Audio",
            "pdf" => "PDF",
            "scorm" => "SCORM",
            "exam" => "Exam",
            "livesession" => "Live Session",
            "opencontent" => "Open Content",
            _ => string.IsNullOrEmpty(key) ? "Lesson" : char.ToUpperInvariant(key[0]) + key.Substring(1)
        };
    }

    private static string ContentTypeDisplay(string? contentType)
    {
        return ContentTypeSingular(NormalizeTypeKey(contentType));
    }

    private static string ContentTypePlural(string key, int count)
    {
        // The plural is made by adding "s", so 3 of "video" gives "Videos" and 2 of "livesession"
        // gives "Live Sessions".
        return count == 1 ? ContentTypeSingular(key) : ContentTypeSingular(key) + "s";
    }

    private static string BuildSectionCountSummary(StudentCourseSectionDto section)
    {
        var contents = section.Contents ?? new List<StudentCourseContentDto>();
        if (contents.Count == 0) return string.Empty;

        // For example, 2 videos and 1 pdf produce "2 Videos · 1 PDF". Unknown kinds follow the
        // fixed order, in dictionary enumeration order.
        var grouped = contents
            .GroupBy(c => NormalizeTypeKey(c.ContentType))
            .ToDictionary(g => g.Key, g => g.Count());

        var parts = new List<string>();
        var order = new[] { "video", "audio", "pdf", "exam", "livesession", "opencontent", "scorm" };
        foreach (var key in order)
        {
            if (grouped.TryGetValue(key, out var count) && count > 0)
            {
                parts.Add($"{count} {ContentTypePlural(key, count)}");
            }
        }
        foreach (var pair in grouped)
        {
            if (!order.Contains(pair.Key) && pair.Value > 0 && !string.IsNullOrWhiteSpace(pair.Key))
            {
                parts.Add($"{pair.Value} {ContentTypePlural(pair.Key, pair.Value)}");
            }
        }
        return string.Join(" · ", parts);
    }

    private void BuildFilterChips(List<StudentCourseSectionDto> sections)
    {
        _availableFilterKeys.Clear();

        // Collect every distinct (normalised) content type the course actually has, in a
        // stable order so the filter menu reads "All / Video / Audio / PDF / …" rather than
        // whatever the server happened to return first.
        var distinct = sections
            .SelectMany(s => s.Contents ?? new List<StudentCourseContentDto>())
            .Select(c => NormalizeTypeKey(c.ContentType))
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct()
            .ToList();

        // Known content kinds first, in display order. Any other key from the API is
        // appended after these, in the order it was found, so no type is dropped even
        // when the server sends a kind we don't have a hardcoded slot for.
        var order = new[] { "video", "audio", "pdf", "exam", "livesession", "opencontent", "scorm" };
        var ordered = order.Where(distinct.Contains)
            .Concat(distinct.Where(t => !order.Contains(t)))
            .ToList();

        _availableFilterKeys.Add("all");
        _availableFilterKeys.AddRange(ordered);
        // Rebuilding the chips always resets the filter to "all". A filter chosen before a reload
        // does not carry over.
        _activeTypeFilter = "all";
        UpdateFilterButtonLabel();
    }

    // Keeps the filter button's label in sync with _activeTypeFilter. Called whenever the
    // filter is changed (action sheet) or the chips are rebuilt.
    private void UpdateFilterButtonLabel()
    {
        if (FilterButtonLabel != null)
        {
            FilterButtonLabel.Text = TypeFilterLabel(_activeTypeFilter);
        }
    }

    // Shows the content-type filter as a DisplayActionSheet. The current selection is
    // marked with a leading bullet; RenderFilteredContentList reads _activeTypeFilter + _searchText.
    private async void OnFilterButtonTapped(object sender, TappedEventArgs e)
    {
        if (_availableFilterKeys.Count == 0) return;

        var options = _availableFilterKeys
            .Select(k => (k == _activeTypeFilter ? "•  " : "") + TypeFilterLabel(k))
            .ToArray();

        var chosen = await DisplayActionSheet("Filter by type", "Cancel", null, options);
        if (string.IsNullOrWhiteSpace(chosen) || chosen == "Cancel") return;

        // Strip the "• " prefix from the selected label so matching is exact.
        var cleaned = chosen.StartsWith("•  ") ? chosen.Substring("•  ".Length) : chosen;
        // Keys are matched back by their label, so two keys with the same label resolve to the
        // first one.
        var key = _availableFilterKeys.FirstOrDefault(k => TypeFilterLabel(k) == cleaned);
        if (key == null) return;

        _activeTypeFilter = key;
        UpdateFilterButtonLabel();
        // The list is rendered after the action sheet's await returns, on a later main-thread
        // pass.
        MainThread.BeginInvokeOnMainThread(RenderActiveOrFiltered);
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        _searchText = (e.NewTextValue ?? string.Empty).Trim();
        SearchClearButton.IsVisible = _searchText.Length > 0;
        RenderActiveOrFiltered();
    }

    private void OnSearchClearTapped(object sender, TappedEventArgs e)
    {
        SearchEntry.Text = string.Empty;
        _searchText = string.Empty;
        SearchClearButton.IsVisible = false;
        RenderActiveOrFiltered();
    }

    private void OnPageSizeChanged(object sender, EventArgs e)
    {
        // Size events with zero width, which arrive before layout, are ignored. This keeps the
        // last real width.
        if (Width > 0)
        {
            _lastWidth = Width;
            ApplyResponsiveLayout(Width);
        }
    }

    private void OnThumbnailCardSizeChanged(object sender, EventArgs e)
    {
        // 16:9 cover tile — height locks to the card's own width (XAML column math
        // can't reference another element's runtime width).
        var w = ThumbnailCard.Width;
        if (w <= 0) return;
        // For example, a width of 320 gives a height of 180. The 0.5 tolerance stops height
        // changes from firing size events that would keep re-setting the height.
        var height = w * 9.0 / 16.0;
        if (Math.Abs(ThumbnailCard.HeightRequest - height) > 0.5) ThumbnailCard.HeightRequest = height;
    }

    /// <summary>
    /// The cover card reopens the current (last selected) lesson through the normal open path and
    /// shows a video fullscreen. With no current lesson the tap does nothing.
    /// </summary>
    private async void OnThumbnailCardTapped(object sender, TappedEventArgs e)
    {
        if (_currentContent is not { } current) return;
        // Every render adds rows, so the newest row built for the lesson is the one on screen.
        var row = _rowContent.LastOrDefault(kv => kv.Value == current).Key;
        if (row is null) return;
        await OnContentTappedAsync(current, row);
        if (PlayerHost.IsVisible && PlayerHost.Content is VideoPlayerView) SetVideoFullscreen(true);
    }

    /// <summary>
    /// The unlock row's button sits under "Scroll down for instructions": it scrolls the sidebar to
    /// the instructions banner.
    /// </summary>
    private async void OnCourseUnlockButtonTapped(object sender, TappedEventArgs e)
    {
        await SidebarScroll.ScrollToAsync(InstructionsBanner, ScrollToPosition.Start, true);
    }
}
