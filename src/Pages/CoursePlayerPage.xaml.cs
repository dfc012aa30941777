using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using WelriNix.Maui.Student.Services.Settings;
using WelriNix.Maui.Student.Components;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage : ContentPage
{
    /// <summary>
    /// Merged course-level tree (union of contents across all the course's levels),
    /// fetched from <c>GET /api/course-levels/{id}/tree</c> for each of
    /// <see cref="UserCourseAccessDto.CourseLevelIds"/>. Null until that completes,
    /// or if it failed/was unavailable.</summary>
    private List<CourseLevelTreeDto>? _mergedTree;
    /// <summary>True when the last tree load for the currently-open course failed
    /// (no access entry, no levels, an API error or a missing offline cache).</summary>
    private bool _treeApiFailed;
    /// <summary>True once a tree load has been attempted for the currently-open course.</summary>
    private bool _treeAttempted;
    private List<FolderNode>? _folderRoots;
    private readonly string _courseId;
    private Guid? _productId;
    private bool _showOfflineBannerForFilter;
    private bool _courseEnableProctoring;
    private readonly long _accessId;
    private string? _watchtimeType;
    private double? _watchTime;
    private double _localCourseWatchedSeconds;
    private double? _totalAllowedDurationHours;
    private string? _totalAllowedDurationFormatted;
    private string? _opensType;
    private int? _opens;
    private int? _accessCount;
    private double? _watchTimeFactor;
    private bool _allowCasting;
    private bool _watermarkEnabled;
    private string? _watermarkToken;
    private string? _deviceLockingType;
    private readonly bool _downloadEnabled;
    private string? _downloadLockDeviceId;
    private string? _downloadLockDeviceName;
    private string? _downloadLockStatus;
    private bool _isOpeningContent;
    private Border? _selectedRow;
    private StudentCourseContentDto? _currentContent;
    private ProctoringMonitor? _proctoringMonitor;
    private IDispatcherTimer? _limitsRefreshTimer;
    private List<VideoInteractionSummaryDto>? _pastInteractions;
    private StudentCourseContentDto? _pendingBlockedContent;
    private Border? _pendingBlockedRow;
    private long? _activeLeaseId;
    private IDispatcherTimer? _leaseHeartbeatTimer;
    private const string CourseWatchTimeOverMessage = "You've reached the total allowed watch time for this course. You can no longer open, play, or download content in this course.";
    private bool _isNarrowLayout;
    private bool _sidebarCollapsed;
    private double _lastWidth;
    private bool _isVideoFullscreen;
    private bool _fullscreenDrawerOpen;
    private const double CompletionThreshold = 0.9;
    private bool _scormFullscreen;
    private bool _discussionPosting;

    /// <summary>True when the content-view preference is <see cref="ContentViewMode.CourseLevelTree"/>
    /// and a tree load for this course succeeded (a successful fetch with an empty result
    /// still counts as "tree path taken, nothing to show").</summary>
    private bool TreeActive => CourseViewPreferences.ContentView == ContentViewMode.CourseLevelTree && _treeAttempted && !_treeApiFailed && _mergedTree != null;
    /// <summary>Folder-browser view currently in effect from the single layout preference setting.</summary>
    private static bool FoldersActive => CourseViewPreferences.Layout == ContentLayoutMode.Folders;

    // ── VIEW DISPATCHER (called once /structure resolves) ───────────────────────────
    /// <summary>Route to whichever render path is in effect when a filter is inactive: the
    /// folder browser (current layout setting = Folders) or the course-level tree when the
    /// content-view setting is CourseLevelTree and the tree API returned usable levels.
    /// Returns true if one of those handled it; false → caller should fall back to the flat sectioned list.</summary>
    private bool TryRenderActiveView()
    {
        try
        {
            // The default content view with Normal layout is the plain sectioned list, so no other
            // path is tried.
            if (CourseViewPreferences.ContentView == default && !FoldersActive)
            {
                return false; // flat sectioned list
            }
            // Folders take precedence over the tree when both preferences are set.
            if (FoldersActive)
            {
                // Clearing the path always starts the folder browser at its root on a new render.
                _folderPath.Clear();
                RenderFoldersRoot();
                return true;
            }
            if (TreeActive)
            {
                RenderTreeList();
                return true;
            }
            // The tree view was chosen but the load failed or has not run yet, so the caller shows
            // the flat list.
            return false;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "CoursePlayerPage.TryRenderActiveView");
            return false;
        }
    }

    // ── COURSE-LEVEL TREE (GET /api/course-levels/{id}/tree) ────────────────────────
    // Resolves CourseLevelIds for the course (from the API when online, from the
    // cache when offline), then fetches all needed trees (in parallel when online),
    // merging them into one list.
    private async Task TryLoadTreeAsync(Guid userId, bool online)
    {
        // Nothing is reset when the tree view is off, so the flags keep their last values;
        // TreeActive still reads false because it checks the preference.
        if (CourseViewPreferences.ContentView != ContentViewMode.CourseLevelTree) return;
        // State is reset before any await so a tree from a previously loaded course cannot appear
        // while this load is running.
        _treeAttempted = true;
        _treeApiFailed = false;
        _mergedTree = null;
        _mappedContentIds = [];
        try
        {
            List<Guid> levelIds;
            if (online)
            {
                var (ok, _, courses) = await _api.GetMyCoursesAsync();
                var courseAccess = ok ? courses?.FirstOrDefault(c => string.Equals(c.CourseId, _courseId, StringComparison.OrdinalIgnoreCase)) : null;
                if (!ok || courseAccess == null) { _treeApiFailed = true; return; }
                levelIds = courseAccess.CourseLevelIds ?? [];
            }
            else
            {
                var cached = await MyCoursesCache.LoadAsync(userId);
                var courseAccess = cached?.FirstOrDefault(c => string.Equals(c.CourseId, _courseId, StringComparison.OrdinalIgnoreCase));
                if (courseAccess == null) { _treeApiFailed = true; return; }
                levelIds = courseAccess.CourseLevelIds ?? [];
            }
            // A course with no levels counts as a failure, not as an empty tree, so the flat list
            // is shown instead.
            if (levelIds.Count == 0) { _treeApiFailed = true; return; }

            // One /api/course-levels/{id}/tree call per CourseLevelId, made in
            // parallel so there isn't an N×RTT wait per course-level; then merged here, which also
            // de-dups across them (a Subject/Topic shared between levels is kept once).
            List<List<CourseLevelTreeDto>> trees = [];
            if (online)
            {
                // All requests run at once; if any one of them fails, the whole tree load is
                // treated as failed and nothing partial is shown.
                var results = await Task.WhenAll(levelIds.Select(id => _api.GetCourseLevelsTreeAsync(id)).ToList());
                for (int i = 0; i < results.Length; i++)
                {
                    var (ok, _, tree) = results[i];
                    // Returning here leaves _mergedTree null, which keeps TreeActive false and
                    // sends rendering to the other views.
                    if (!ok || tree == null) { _treeApiFailed = true; return; }
                    trees.Add(tree);
                    // Each tree is cached without waiting, so offline mode can rebuild the same
                    // merge later; a failed save does not affect this load.
                    _ = CourseLevelsTreeCache.SaveAsync(userId, levelIds[i], tree);
                }
            }
            else
            {
                foreach (var lid in levelIds)
                {
                    var cached = await CourseLevelsTreeCache.LoadAsync(userId, lid);
                    // Offline needs every level in the cache; one missing level fails the load
                    // rather than showing a partial tree.
                    if (cached == null) { _treeApiFailed = true; return; }
                    trees.Add(cached);
                }
            }
            var merged = new List<CourseLevelTreeDto>();
            var seenLevel = new HashSet<Guid>();
            var seenSubject = new HashSet<Guid>();
            var seenTopic = new HashSet<Guid>();
            foreach (var tree in trees)
                foreach (var lvl in tree)
                    MergeLevelInto(lvl, merged, seenLevel, seenSubject, seenTopic);
            _mergedTree = merged;
        }
        catch (Exception ex) { CrashLogger.Log(ex, "CoursePlayerPage.TryLoadTree"); _treeApiFailed = true; }
    }

    private void MergeLevelInto(CourseLevelTreeDto lvl, List<CourseLevelTreeDto> into, HashSet<Guid> seenLevel, HashSet<Guid> seenSubject, HashSet<Guid> seenTopic)
    {
        // A level reached again, either from another course level's tree or through Children, is
        // skipped whole, so its subjects, contents and children are taken only from the first copy
        // met. Order of trees follows CourseLevelIds.
        if (!seenLevel.Add(lvl.Id)) return;
        // The copy starts with empty Subjects, Contents and Children, so the cached trees passed
        // in are never changed by the merge.
        var copy = new CourseLevelTreeDto
        {
            Id = lvl.Id,
            ParentId = lvl.ParentId,
            Name = lvl.Name,
            SortOrder = lvl.SortOrder,
            IsActive = lvl.IsActive,
            TenantId = lvl.TenantId,
            Color = lvl.Color,
            ImageUrl = lvl.ImageUrl,
        };
        foreach (var s in lvl.Subjects)
            MergeSubjectInto(s, copy.Subjects, seenSubject, seenTopic);
        foreach (var c in lvl.Contents)
        {
            // Every content is recorded as mapped, even null entries and empty ids are still added
            // to the copy but never to the mapped set.
            if (c != null && c.Id != Guid.Empty)
                _mappedContentIds.Add(c.Id);
            copy.Contents.Add(c);
        }
        foreach (var ch in lvl.Children)
            MergeLevelInto(ch, copy.Children, seenLevel, seenSubject, seenTopic);
        into.Add(copy);
    }

    private void MergeSubjectInto(SubjectTreeDto s, List<SubjectTreeDto> into, HashSet<Guid> seenSubject, HashSet<Guid> seenTopic)
    {
        // Subject ids are tracked across every level, so a subject shared by two levels shows only
        // under the first one visited.
        if (!seenSubject.Add(s.Id)) return;
        var copy = new SubjectTreeDto
        {
            Id = s.Id,
            Name = s.Name,
            SortOrder = s.SortOrder,
            TopicCount = s.TopicCount,
            Color = s.Color,
            ImageUrl = s.ImageUrl,
        };
        foreach (var t in s.Topics)
            MergeTopicInto(t, copy.Topics, seenTopic);
        foreach (var c in s.Contents)
        {
            if (c != null && c.Id != Guid.Empty)
                _mappedContentIds.Add(c.Id);
            copy.Contents.Add(c);
        }
        into.Add(copy);
    }

    private void MergeTopicInto(TopicTreeDto t, List<TopicTreeDto> into, HashSet<Guid> seenTopic)
    {
        // Topic ids are tracked across all subjects, so a topic that appears under two subjects is
        // kept only under the first.
        if (!seenTopic.Add(t.Id)) return;
        var copy = new TopicTreeDto
        {
            Id = t.Id,
            Name = t.Name,
            SortOrder = t.SortOrder,
            Color = t.Color,
            ImageUrl = t.ImageUrl,
        };
        foreach (var c in t.Contents)
        {
            if (c != null && c.Id != Guid.Empty)
                _mappedContentIds.Add(c.Id);
            copy.Contents.Add(c);
        }
        into.Add(copy);
    }

    /// <summary>Content lookup keyed by ContentId across the course's sections.</summary>
    private Dictionary<Guid, StudentCourseContentDto> BuildFlatByContentId()
    {
        var map = new Dictionary<Guid, StudentCourseContentDto>();
        foreach (var s in _allSectionsForFilter)
            foreach (var c in s.Contents ?? [])
                if (Guid.TryParse(c.ContentId, out var id) && !map.ContainsKey(id))
                    map[id] = c;
        return map;
    }

    /// <summary>Re-renders the folder level or the tree when one of them is in effect,
    /// otherwise the filtered flat list.</summary>
    private void RenderActiveOrFiltered()
    {
        try
        {
            if (FoldersActive)
            {
                RenderFolderLevel();
                return;
            }
            if (TreeActive)
            {
                RenderTreeList();
                return;
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "CoursePlayerPage.RenderActiveOrFiltered");
        }
        // Reached when neither view is active, and also after either of them throws, so the screen
        // is never left empty.
        RenderFilteredContentList();
    }

    private void RefreshLayoutToggleIcon()
    {
        if (LayoutToggleIconLabel == null) return;
        LayoutToggleIconLabel.Text = FoldersActive ? "📁" : "☰";
    }

    private void OnLayoutToggleTapped(object sender, TappedEventArgs e)
    {
        // The toggle flips between Normal and Folders only; the content-view preference is left as
        // it is.
        CourseViewPreferences.Layout = FoldersActive ? ContentLayoutMode.List : ContentLayoutMode.Folders;
        RefreshLayoutToggleIcon();
        // With Normal layout the tree may still render here, if the tree view is selected and
        // loaded.
        if (!TryRenderActiveView())
        {
            RenderFilteredContentList();
        }
    }

    /// <summary>
    /// A filter is in effect with non-blank search text or any type other than "all".
    /// </summary>
    private bool IsFilterActive => !string.IsNullOrWhiteSpace(_searchText) || _activeTypeFilter != "all";
}
