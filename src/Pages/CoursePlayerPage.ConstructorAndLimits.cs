/*
 * Builds the folder tree for the course player's content list, either from flat sections linked by
 * parent id or from the merged level, subject and topic tree. It wraps folders in tappable
 * accordions with count summaries and adds an offline notice. It also holds the page constructor
 * and the checks that gate playback: total watch time, per-lesson opens for 'Limited' courses, and
 * a download lock held by another device. The constructor stores the course card values in fields,
 * and the limit checks read those fields together with on-device caches that are seeded from
 * server values when they are available.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Services.Api;
using NetworkAccess = Microsoft.Maui.Networking.NetworkAccess;
using Shapes = Microsoft.Maui.Controls.Shapes;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage : ContentPage
    {
/// <summary>
/// Sections whose parent id is missing, or not among the loaded sections, become roots, and each
/// root pulls in its descendants through childrenByParent. Colour indexes follow depth-first order,
/// so roots A (children A1, A2) then B get 0, 1, 2 and 3. Duplicate section ids make ToDictionary
/// throw.
/// </summary>
private List<FolderNode> BuildFolderTreeFromSections()
    {
        Dictionary<int, StudentCourseSectionDto> byId = _allSectionsForFilter.ToDictionary(s => s.Id);
        // Groups child sections once, so each recursive call finds its children by lookup instead
        // of rescanning the list; each group keeps the order of _allSectionsForFilter.
        Dictionary<int, List<StudentCourseSectionDto>> childrenByParent = _allSectionsForFilter.Where(s => s.ParentId.HasValue).GroupBy(s => s.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Captured and incremented by the local function, so colour indexes run across the whole
        // tree rather than restarting per level.
        int ci = 0;
        List<FolderNode> result = new();
        foreach (StudentCourseSectionDto s in _allSectionsForFilter)
        {
            // A section whose parent is a loaded section is skipped here and reached only through
            // recursion from that parent.
            if (!s.ParentId.HasValue || !byId.ContainsKey(s.ParentId.Value))
            {
                result.Add(BuildSectionFolder(s));
            }
        }

        return result;

        FolderNode BuildSectionFolder(StudentCourseSectionDto s)
        {
            // ToList gives the node its own contents list, separate from the section DTO.
            var node = new FolderNode { Title = s.Title, ColorIndex = ci++, Contents = s.Contents.ToList() };
            if (childrenByParent.TryGetValue(s.Id, out var childSections))
            {
                foreach (StudentCourseSectionDto c in childSections)
                {
                    node.Children.Add(BuildSectionFolder(c));
                }
            }

            return node;
        }
    }

/// <summary>
/// Places each content from BuildFlatByContentId where _mergedTree first mentions it; tree ids
/// absent from that lookup are skipped. The shared rendered set keeps any content from appearing in
/// two folders.
/// </summary>
private List<FolderNode> BuildFolderTreeFromTree()
    {
        Dictionary<Guid, StudentCourseContentDto> flat = BuildFlatByContentId();
        HashSet<Guid> rendered = new();
        List<FolderNode> roots = new();
        int ci = 0;
        foreach (CourseLevelTreeDto lvl in _mergedTree)
        {
            FolderNode? node = FolderFromLevel(lvl, flat, rendered, ref ci);
            if (node != null)
            {
                roots.Add(node);
            }
        }

        // Contents the tree never placed go into a trailing "General" folder; for example, lookup
        // ids {a, b, c} with a and b placed leave c in General.
        List<StudentCourseContentDto> loose =
            flat.Where(kv => !rendered.Contains(kv.Key)).Select(kv => kv.Value).ToList();
        if (loose.Count > 0)
        {
            // Added after all level roots, so it takes the next colour index.
            roots.Add(new FolderNode { Title = "General", ColorIndex = ci++, Contents = loose });
        }

        return roots;
    }

/// <summary>
/// Visit order is each subject's topics, then the subject's own contents, then the level's
/// contents, then child levels, and this order decides which folder keeps a content id listed in
/// several places. ci is passed by ref so nested levels continue the same counter.
/// </summary>
private FolderNode? FolderFromLevel(CourseLevelTreeDto lvl, Dictionary<Guid, StudentCourseContentDto> flat,
        HashSet<Guid> rendered, ref int ci)
    {
        // The colour index is used up even if this node is later dropped as empty, so kept folders
        // can skip indexes.
        FolderNode node = new() { Title = lvl.Name, ColorIndex = ci++, Color = lvl.Color, ImageUrl = lvl.ImageUrl };
        foreach (SubjectTreeDto sub in lvl.Subjects)
        {
            FolderNode sn = new() { Title = sub.Name, ColorIndex = ci++, Color = sub.Color, ImageUrl = sub.ImageUrl };
            foreach (TopicTreeDto t in sub.Topics)
            {
                FolderNode tn = new() { Title = t.Name, ColorIndex = ci++, Color = t.Color, ImageUrl = t.ImageUrl };
                foreach (ContentTreeDto c in t.Contents)
                {
                    // Thanks to short-circuiting, rendered.Add runs only after the lookup
                    // succeeds, so an unknown id is never marked as rendered.
                    if (flat.TryGetValue(c.Id, out StudentCourseContentDto? d) && rendered.Add(c.Id))
                    {
                        tn.Contents.Add(d);
                    }
                }

                // Empty topics are dropped, and a subject is kept only if it has a topic or direct
                // contents.
                if (tn.Contents.Count > 0)
                {
                    sn.Children.Add(tn);
                }
            }

            foreach (ContentTreeDto c in sub.Contents)
            {
                if (flat.TryGetValue(c.Id, out StudentCourseContentDto? d) && rendered.Add(c.Id))
                {
                    sn.Contents.Add(d);
                }
            }

            if (sn.Children.Count > 0 || sn.Contents.Count > 0)
            {
                node.Children.Add(sn);
            }
        }

        foreach (ContentTreeDto c in lvl.Contents)
        {
            if (flat.TryGetValue(c.Id, out StudentCourseContentDto? d) && rendered.Add(c.Id))
            {
                node.Contents.Add(d);
            }
        }

        foreach (CourseLevelTreeDto c in lvl.Children)
        {
            FolderNode? child = FolderFromLevel(c, flat, rendered, ref ci);
            if (child != null)
            {
                node.Children.Add(child);
            }
        }

        // Returning null for an empty level lets callers skip it; a level with no direct items is
        // still kept if any child level has content.
        return node.Children.Count > 0 || node.Contents.Count > 0 ? node : null;
    }

/// <summary>
/// Counts direct contents plus those of every descendant, so a folder with 2 contents and one child
/// holding 3 gives 5.
/// </summary>
private int CountFolderLessons(FolderNode f)
    {
        return f.Contents.Count + f.Children.Sum(CountFolderLessons);
    }

/// <summary>
/// The starting chevron comes from body.IsVisible at call time, so callers set visibility before
/// wrapping. With highlight set, the header uses the grey fill, no stroke, and a round badge around
/// the chevron.
/// </summary>
private View WrapAccordion(string title, string summary, VerticalStackLayout body, bool highlight)
    {
        Label chevron = new()
        {
            Text = body.IsVisible ? "⌃" : "⌄",
            FontSize = 16,
            TextColor = (Color)Application.Current!.Resources[highlight ? "WelsatroInk" : "WelsatroGray500"],
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
        };
        Label titleLabel = new()
        {
            Text = title,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current.Resources["WelsatroInk"],
            VerticalOptions = LayoutOptions.Center,
        };
        Label summaryLabel = new()
        {
            Text = summary,
            FontSize = 12,
            TextColor = (Color)Application.Current.Resources["WelsatroGray500"],
            VerticalOptions = LayoutOptions.Center,
        };
        Grid row = new()
        {
            Padding = new Thickness(14, 12),
            ColumnSpacing = 10,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        // The star column takes the title and summary, and the auto column sizes to the chevron.
        row.Add(new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { titleLabel, summaryLabel } }, 0, 0);
        if (highlight)
        {
            row.Add(new Border
            {
                BackgroundColor = (Color)Application.Current.Resources["WelsatroGray100"],
                Stroke = Colors.Transparent,
                StrokeShape = new Shapes.RoundRectangle { CornerRadius = 14 },
                WidthRequest = 28,
                HeightRequest = 28,
                Padding = 0,
                VerticalOptions = LayoutOptions.Center,
                Content = chevron,
            }, 1, 0);
        }
        else
        {
            row.Add(chevron, 1, 0);
        }

        Border header = new()
        {
            BackgroundColor = (Color)Application.Current.Resources[highlight ? "WelsatroGray100" : "WelsatroWhite"],
            Stroke = (Color)Application.Current.Resources["WelsatroBorder"],
            StrokeThickness = highlight ? 0 : 1,
            StrokeShape = new Shapes.RoundRectangle { CornerRadius = 10 },
            Content = row,
        };
        TapGestureRecognizer tap = new();
        // The open state lives only in body.IsVisible, and the handler keeps the chevron glyph in
        // step with it.
        tap.Tapped += (_, _) =>
        {
            body.IsVisible = !body.IsVisible;
            chevron.Text = body.IsVisible ? "⌃" : "⌄";
        };
        header.GestureRecognizers.Add(tap);

        // The returned stack holds the header above the caller's body instance, which gets no
        // copy.
        return new VerticalStackLayout { Spacing = 8, Margin = new Thickness(0, 0, 0, 10), Children = { header, body } };
    }

/// <summary>
/// Nonzero subject and topic counts are joined with " · ", and lessons are always included, even at
/// zero. Plurals just append "s", so (2, 0, 1, "subject") gives "2 subjects · 1 lesson".
/// </summary>
private string BuildSummary(int subjects, int topics, int lessons, string firstNoun)
    {
        var parts = new List<string>();
        if (subjects > 0)
        {
            parts.Add($"{subjects} {(subjects == 1 ? firstNoun : firstNoun + "s")}");
        }

        if (topics > 0)
        {
            parts.Add($"{topics} {(topics == 1 ? "topic" : "topics")}");
        }

        parts.Add($"{lessons} {(lessons == 1 ? "lesson" : "lessons")}");
        return string.Join(" · ", parts);
    }

/// <summary>
/// Appended to the end of ContentListContainer, so where it appears depends on when the caller adds
/// it relative to the rows.
/// </summary>
private void AddOfflineBanner()
    {
        ContentListContainer.Children.Add(new Border
        {
            BackgroundColor = (Color)Application.Current!.Resources["WelsatroGray100"],
            Stroke = Colors.Transparent, StrokeShape = new Shapes.RoundRectangle { CornerRadius = 8 },
            Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(12, 8),
            Content = new Label
            {
                Text = "Offline — showing your last saved copy",
                FontSize = 12,
                TextColor = (Color)Application.Current.Resources["WelsatroGray500"],
            },
        });
    }

private HashSet<Guid> _mappedContentIds = new();
    private readonly List<FolderNode> _folderPath = new();
    private readonly CoursesApiService _api = new();
    private readonly ProctoringApiService _proctoringApi = new();
    private readonly PlaybackLeaseService _leaseService = new();
    private List<StudentCourseSectionDto> _allSectionsForFilter = new();
    private string _activeTypeFilter = "all";
    private string _searchText = string.Empty;
    private readonly List<string> _availableFilterKeys = new();
    private readonly Services.Offline.OfflineDownloadManager _offlineManager = new();
    private readonly OfflineDrmApiService _drmApi = new();
    private readonly Dictionary<int, Label> _downloadGlyphs = new();
    // Per-lesson "X of Y opens left" labels for 'Limited' content, keyed by course-content id.
    private readonly Dictionary<int, Label> _opensLeftLabels = new();
    private readonly Dictionary<Border, StudentCourseContentDto> _rowContent = new();
    private readonly VideoInteractionApiService _analyticsApi = new();
    private double _fullscreenDrawerWidth = 360;
    private readonly DiscussionApiService _discussionApi = new();

    /// <summary>
    /// InitializeComponent comes first because it creates the named controls used below. LoadAsync
    /// runs last, after every field is set, and is not awaited, so the constructor returns before
    /// loading ends.
    /// </summary>
    public CoursePlayerPage(string courseId, string courseTitle, bool courseEnableProctoring, long accessId,
        string? watchtimeType, double? watchTime, double? totalAllowedDurationHours, bool downloadEnabled,
        double? watchTimeFactor = null, bool allowCasting = true, string? deviceLockingType = null, string? opensType = null, int? opens = null, int? accessCount = null, bool watermarkEnabled = false, string? watermarkText = null,
        string? totalAllowedDurationFormatted = null, string? downloadLockDeviceId = null, string? downloadLockDeviceName = null, string? downloadLockStatus = null, Guid? productId = null)
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);
        _downloadLockDeviceId = downloadLockDeviceId;
        _downloadLockDeviceName = downloadLockDeviceName;
        _downloadLockStatus = downloadLockStatus;
        _productId = productId;
        _courseId = courseId;
        _courseEnableProctoring = courseEnableProctoring;
        _watchtimeType = watchtimeType;
        _watchTime = watchTime;
        _totalAllowedDurationHours = totalAllowedDurationHours;
        _watchTimeFactor = watchTimeFactor;
        _allowCasting = allowCasting;
        _deviceLockingType = deviceLockingType;
        _downloadEnabled = downloadEnabled;
        _accessId = accessId;
        _opensType = opensType;
        _opens = opens;
        _accessCount = accessCount;
        _watermarkEnabled = watermarkEnabled;
        _watermarkToken = watermarkText;
        _totalAllowedDurationFormatted = totalAllowedDurationFormatted;
        // A blank title falls back to "Course", and the thumbnail title mirrors it.
        CourseTitleLabel.Text = string.IsNullOrWhiteSpace(courseTitle) ? "Course" : courseTitle;
        ThumbnailTitleLabel.Text = CourseTitleLabel.Text;
        SizeChanged += OnPageSizeChanged;
        ThumbnailCard.SizeChanged += OnThumbnailCardSizeChanged;
        LoadAsync();
    }

    /// <summary>
    /// A positive parsed TimeSpan wins, so "02:30:00" gives 2.5 hours; a blank, unparsable or zero
    /// value falls back to the raw hours, which may be null.
    /// </summary>
    private double? AllowedDurationHours()
    {
        // Prefer the formatted "total allowed duration" over the raw API hours.
        if (!string.IsNullOrWhiteSpace(_totalAllowedDurationFormatted) &&
            TimeSpan.TryParse(_totalAllowedDurationFormatted, out TimeSpan parsed) &&
            parsed.TotalHours > 0)
        {
            return parsed.TotalHours;
        }

        return _totalAllowedDurationHours;
    }

    /// <summary>
    /// _watchTime is divided by 60, so it counts as minutes, and the local ledger is in seconds.
    /// For example, 90 minutes is 1.5 h and 6000 s is about 1.67 h, so 1.67 is returned; null comes
    /// back only when there is no server value and no local time.
    /// </summary>
    private double? WatchedHours()
    {
        // Max of the server value and the on-device per-course ledger (see RefreshLocalCourseWatchedAsync).
        double? serverHours = _watchTime.HasValue ? _watchTime.Value / 60.0 : null;
        double localHours = _localCourseWatchedSeconds / 3600.0;
        if (serverHours.HasValue)
            return Math.Max(serverHours.Value, localHours);
        return localHours > 0 ? localHours : null;
    }

    /// <summary>
    /// The server minutes are converted to seconds and seeded before the load, so the loaded value
    /// reflects the server figure. Guid.Empty keys the cache when no user is tracked.
    /// </summary>
    private async Task RefreshLocalCourseWatchedAsync()
    {
        Guid userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
        if (_watchTime is > 0)
            await Services.Offline.CourseWatchedSecondsCache.SeedIfHigherAsync(userId, _courseId, _watchTime.Value * 60.0);
        _localCourseWatchedSeconds = await Services.Offline.CourseWatchedSecondsCache.LoadForCourseAsync(userId, _courseId) ?? 0;
    }

    /// <summary>
    /// Reaching the allowance counts as over, so allowed 2.0 and watched 2.0 gives true. A missing
    /// or zero allowance never blocks.
    /// </summary>
    private bool IsCourseWatchTimeOver()
    {
        double? allowed = AllowedDurationHours();
        double? watched = WatchedHours();
        return allowed.HasValue && allowed.Value > 0 && watched.HasValue && watched.Value >= allowed.Value;
    }

    private Task ShowCourseWatchTimeOverPopupAsync()
    {
        return DisplayAlert("Watch time over", CourseWatchTimeOverMessage, "OK");
    }

    // Per-content open count for 'Limited' courses. When online, the server's own record is seeded into the
    // local cache first, so the count follows the user across devices.
    private async Task<bool> IsContentOpensOverAsync(int courseContentId)
    {
        // Courses that are not 'Limited', or that have a null or non-positive opens value, never
        // hit the limit.
        if (!string.Equals(_opensType, "Limited", StringComparison.OrdinalIgnoreCase) || _opens is not > 0)
            return false;
        Guid userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
        // The server count is only fetched with some network access; a failed or zero result
        // leaves the cache as it is.
        if (Connectivity.Current.NetworkAccess != NetworkAccess.None)
        {
            var (ok, _, serverOpenCount) = await _analyticsApi.GetContentOpenCountAsync(_accessId, courseContentId);
            if (ok && serverOpenCount is > 0)
                await Services.Offline.ContentOpenCountCache.SeedIfHigherAsync(userId, courseContentId, serverOpenCount.Value);
        }
        // A missing cache entry counts as 0. Equality already blocks, so with 3 allowed opens and
        // 3 recorded the result is true.
        int current = await Services.Offline.ContentOpenCountCache.LoadForContentAsync(userId, courseContentId) ?? 0;
        return current >= _opens!.Value;
    }

    private Task ShowContentOpensOverPopupAsync()
    {
        return DisplayAlert("Views limit reached", "You've reached the allowed number of views for this content.", "OK");
    }

    // Records a PDF lesson being opened: bumps the per-content open count, refreshes the "X of Y opens left"
    // label, and syncs the open as completed to the server when online (best-effort).
    private async Task RecordPdfOpenAsync(int courseContentId)
    {
        // Always-local cache first – even when offline, the Opens limit check (IsContentOpensOverAsync) and
        // the "X of Y opens left" chip both read this cache, so counting must not depend on network success.
        int cachedOpenCount = 0;
        // Errors from the cache, label dispatch or sync are logged and swallowed, so recording an
        // open never stops the PDF from opening.
        try
        {
            Guid userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
            cachedOpenCount= await Services.Offline.ContentOpenCountCache.IncrementAndGetAsync(userId, courseContentId);
            if (string.Equals(_opensType, "Limited", StringComparison.OrdinalIgnoreCase) && _opens is > 0
                && _opensLeftLabels.TryGetValue(courseContentId, out Label? opensLeftLabel))
            {
                // Clamped at zero, so 5 allowed opens and 6 recorded show "0 of 5" rather than a
                // negative number.
                int left = Math.Max(0, _opens.Value - cachedOpenCount);
                int limit = _opens.Value;
                // The label update goes through the main thread because the code after the await
                // may not be on it.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    opensLeftLabel!.Text = $"{left} of {limit} opens left";
                    opensLeftLabel.IsVisible = true;
                });
            }

            // Offline opens are counted only in the local cache.
            if (Connectivity.Current.NetworkAccess == NetworkAccess.None)
                return;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // A PDF open is sent as a zero-length session marked completed, and OpenCount carries
            // the cumulative local count rather than 1.
            var request = new VideoInteractionSyncRequest
            {
                CourseContentId = courseContentId,
                CourseId = _courseId,
                UserCourseAccessId = _accessId,
                UserSessionId = ActiveSessionTracker.CurrentSessionId,
                SessionStartedAt = now,
                SessionEndedAt = now,
                PlayCount = 1,
                OpenCount = cachedOpenCount,
                IsCompleted = true,
            };
            await _analyticsApi.SyncAsync(request);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "CoursePlayerPage.RecordPdfOpen");
        }
    }

    // Checks whether the course's downloads are locked to another device, based on the lock status and device
    // id from the course card; a lock held by this device does not count.
    private async Task<(bool Locked, string? OtherDeviceName)> IsCourseLockedByOtherDeviceAsync()
    {
        // A lock counts only when the status is "Locked" (any case) and a device id is present.
        if (!string.Equals(_downloadLockStatus, "Locked", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(_downloadLockDeviceId))
        {
            return (false, null);
        }

        string localDeviceId = await new Services.Hybrid.DeviceIdService().GetDeviceIdAsync();
        // The ids are compared ordinally and case-sensitively, and a match means this device holds
        // the lock.
        if (string.Equals(_downloadLockDeviceId, localDeviceId, StringComparison.Ordinal))
            return (false, null);
        // The device name may be null; the popup substitutes a generic label.
        return (true, _downloadLockDeviceName);
    }

    private Task ShowCourseDownloadLockedPopupAsync(string? otherDeviceName)
    {
        string deviceLabel = string.IsNullOrWhiteSpace(otherDeviceName) ? "another device" : otherDeviceName!;
        return DisplayAlert("Course locked to another device",
            $"This course is locked to {deviceLabel} because its content was downloaded there. Delete the download on {deviceLabel} to play or download this course here.",
            "OK");
    }

    /// <summary>
    /// Counts this user's download index records whose course id matches exactly; any failure while
    /// loading the index yields 0.
    /// </summary>
    private static async Task<int> RemainingDownloadsForCourseAsync(Guid userId, string courseId)
    {
        try
        {
            return (await Services.Offline.OfflineDownloadIndex.LoadAllForUserAsync(userId))
                .Count(r => string.Equals(r.CourseId, courseId, StringComparison.Ordinal));
        }
        catch (Exception)
        {
            return 0;
        }
    }

    }
