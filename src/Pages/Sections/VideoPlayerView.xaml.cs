using System.Text.Json;
using System.Globalization;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;

using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using WelriNix.Maui.Student.Services.Vision;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// Video playback through a player page hosted in a WebView and served by the
/// local server, talking to it over a tiny JS↔C# bridge.
/// </summary>
public partial class VideoPlayerView : ContentView
{
    /// <summary>
    /// Called by OnCloseTapped after playback is stopped and the analytics sync has been started.
    /// </summary>
    private readonly Action _onClose;
    private readonly ContentPlaybackDto _content;

    /// <summary>
    /// Set by the host. The Loaded handler reads it to show or hide the fullscreen button, so it
    /// must be assigned before the view loads; while it is null, fullscreen taps do nothing.
    /// </summary>
    public Action<bool>? OnToggleFullscreen { get; set; }

    /// <summary>
    /// Label of the encoding now playing; a quality pick that matches it is ignored.
    /// </summary>
    private string? _currentQualityLabel;

    /// <summary>
    /// Latest position from a progress event. It is the baseline for the next delta, the reported
    /// resume point and the start point when the quality is switched.
    /// </summary>
    private double _lastKnownPositionSeconds;
    /// <summary>
    /// Duration reported by the page; GetKnownDurationSeconds prefers it over the dto and
    /// constructor values.
    /// </summary>
    private double _liveDurationSeconds;
    /// <summary>
    /// Lets OnPlayerPageReady run its one-time restriction check only once.
    /// </summary>
    private bool _playerInitialized;

    // Handles to the page's declared restriction timer and watermark-move timer
    // so we can stop them when playback is torn down.
    private IDispatcherTimer? _restrictionsCheckTimer;
    /// <summary>
    /// Created only when a watermark is shown, so it can stay null.
    /// </summary>
    private IDispatcherTimer? _watermarkMoveTimer;

    /// <summary>
    /// Starts true and is then set by the "playing", "paused" and "ended" bridge states.
    /// </summary>
    public bool IsPlaying { get; private set; } = true;

    /// <summary>
    /// Each label is shown in the speed action sheet and matched back to its rate;
    /// UpdateSpeedButtonLabel also uses it to find a label for the current rate.
    /// </summary>
    private static readonly (string Label, float Rate)[] AllSpeedOptions =
    {
        ("0.50x", 0.50f), ("0.75x", 0.75f), ("1x", 1.00f), ("1.25x", 1.25f),
        ("1.50x", 1.50f), ("1.75x", 1.75f), ("2x", 2.00f), ("2.25x", 2.25f),
        ("2.50x", 2.50f), ("3x", 3.00f), ("4x", 4.00f),
    };

    /// <summary>
    /// With a 3-second glide, the watermark rests for about 3 seconds in each 6-second cycle.
    /// </summary>
    private static readonly TimeSpan WatermarkMoveInterval = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Highest-first order sets the order of the variants in the quality menu, and the same list
    /// keeps these keys out of the catch-all loop.
    /// </summary>
    private static readonly string[] KnownQualityRank =
    {
        "1080p", "720p", "480p", "360p", "240p", "144p",
    };

    // ── Analytics ──────────────────────────────────────────
    private DateTimeOffset _sessionStartedAt;
    /// <summary>
    /// Null until the player load works out the resume second; it is sent as StartPosition.
    /// </summary>
    private int? _startPosition;
    /// <summary>
    /// Highest position reached, starting at the resume point, so seeking back does not lower it.
    /// </summary>
    private double _furthestPositionSeconds;
    /// <summary>
    /// Sum of small forward progress steps only (see HandleProgress); it drives both watch-time
    /// caps and the reported watched duration.
    /// </summary>
    private double _totalWatchedSeconds;
    private int _playCount;
    private int _pauseCount;
    private int _seekCount;
    private int _seekForwardCount;
    private int _seekBackwardCount;
    private int _bufferCount;
    private double _totalBufferSeconds;
    /// <summary>
    /// Start of the buffering span now open, or null when none is open; state and buffering events
    /// both close it.
    /// </summary>
    private DateTimeOffset? _bufferingStartedAt;
    private bool _isCompleted;
    private int _errorCount;
    private string? _lastError;
    private readonly VideoInteractionApiService _analyticsApi = new();
    /// <summary>
    /// Makes SyncAnalyticsAsync send its summary once per instance.
    /// </summary>
    private bool _hasSyncedAnalytics;
    /// <summary>
    /// Gets one sample per restriction-timer tick; the average is sent as AveragePlaybackSpeed.
    /// </summary>
    private readonly List<double> _speedSamples = new();
    private float _currentSpeed = 1.0f;
    /// <summary>
    /// One session id per player instance, sent with every summary.
    /// </summary>
    private readonly Guid _userSessionId = Guid.NewGuid();

    // ── Restrictions ──
    private readonly string? _watchtimeType;
    /// <summary>
    /// Hours already used on the course; the current session's watched time is added to it when
    /// checking the course cap.
    /// </summary>
    private readonly double? _priorWatchTimeHours;
    private readonly double? _totalAllowedDurationHours;
    /// <summary>
    /// Multiplier on the content duration that gives the per-content watch cap when the watch-time
    /// type is "Limited".
    /// </summary>
    private readonly double? _watchTimeFactor;
    private readonly bool _allowCasting;
    /// <summary>
    /// Latched by StopForRestriction and never cleared in this class, so once it is set, later
    /// checks return at once and "playing" events stop playback again.
    /// </summary>
    private bool _isBlockedByRestriction;
    /// <summary>
    /// Set by PauseForProctoring and cleared by ResumeAfterProctoring; while it is set, each
    /// "playing" event is answered with a pause.
    /// </summary>
    private bool _isPausedForProctoring;
    private string? _lastRestrictionMessage;

    /// <summary>
    /// Invoked once when a restriction actually trips during playback — after
    /// analytics have been synced, so the caller can refresh without stale numbers.
    /// </summary>
    private readonly Action? _onRestrictionTripped;
    /// <summary>
    /// Makes the analytics flush and the restriction callback run only for the first trip.
    /// </summary>
    private bool _hasHandledRestrictionTrip;

    /// <summary>
    /// When supplied, it replaces the seconds derived from the dto's WatchPercentage in the
    /// per-content cap.
    /// </summary>
    private readonly double? _priorWatchedSecondsForContentOverride;
    private readonly int? _knownDurationSeconds;

    // Cache keys: CourseWatchedSecondsCache takes the course GUID as a string.
    private readonly string _courseId;
    /// <summary>
    /// Sent as UserCourseAccessId in the analytics summary.
    /// </summary>
    private readonly long? _accessId;
    /// <summary>
    /// Receives the resume point in whole seconds from SaveResumePosition.
    /// </summary>
    private readonly Action<int>? _onSaveResumePosition;
    /// <summary>
    /// Toggled by OnFullscreenTapped; OnCloseTapped uses it to leave fullscreen before closing.
    /// </summary>
    private bool _isFullscreen;

    /// <summary>
    /// The setup order matters: the quality list must exist before the asynchronous load picks the
    /// first encoding, and the bridge handlers are attached before the source is set so no bridge
    /// message or Navigated event is missed.
    /// </summary>
    public VideoPlayerView(
        ContentPlaybackDto content,
        Action onClose,
        string courseId,
        long? accessId = null,
        string? watchtimeType = null,
        double? priorWatchTimeHours = null,
        double? totalAllowedDurationHours = null,
        double? watchTimeFactor = null,
        bool allowCasting = true,
        int? knownDurationSeconds = null,
        double? priorWatchedSecondsForContent = null,
        Action? onRestrictionTripped = null,
        Action<int>? onSaveResumePosition = null)
    {
        // Creates the XAML-named elements that the code below and the Loaded handler use.
        InitializeComponent();

        _content = content;
        _onClose = onClose;

        // Show fullscreen button only when hosted in an overlay.
        Loaded += (_, _) =>
        {
            // The XAML element may be absent, hence the null check.
            if (FullscreenButton is not null)
                FullscreenButton.IsVisible = OnToggleFullscreen is not null;
        };

        _courseId = courseId;
        _accessId = accessId;
        _watchtimeType = watchtimeType;
        _priorWatchTimeHours = priorWatchTimeHours;
        _totalAllowedDurationHours = totalAllowedDurationHours;
        _watchTimeFactor = watchTimeFactor;
        _allowCasting = allowCasting;
        _priorWatchedSecondsForContentOverride = priorWatchedSecondsForContent;
        _knownDurationSeconds = knownDurationSeconds;
        _onRestrictionTripped = onRestrictionTripped;
        _onSaveResumePosition = onSaveResumePosition;

        // Screen-capture / casting protection.
        if (content.AllowScreenRecord == true && _allowCasting)
        {
            // Protection is skipped only when the dto allows screen recording and casting is
            // allowed; the skip is written to the crash log as a diagnostic.
            CrashLogger.Log(
                new Exception($"Screen-capture protection skipped — AllowScreenRecord={content.AllowScreenRecord}, AllowCasting={_allowCasting}."),
                "VideoPlayerView.ScreenCaptureGate");
        }
        else
        {
            // StopPlayback turns this off again.
            ScreenCaptureProtection.Enable(this);
        }

        // UTC start of the session, sent as SessionStartedAt.
        _sessionStartedAt = DateTimeOffset.UtcNow;

        // Tries to send summaries queued earlier; the returned task is not awaited.
        VideoInteractionSyncQueue.FlushAsync(_analyticsApi);

        if (content.WatermarkEnabled && !string.IsNullOrWhiteSpace(content.WatermarkText))
        {
            StartMovingWatermark(content.WatermarkText!);
        }
        else
        {
            CrashLogger.Log(
                new Exception($"Watermark skipped — WatermarkEnabled={content.WatermarkEnabled}, WatermarkText={(string.IsNullOrWhiteSpace(content.WatermarkText) ? "(empty)" : "(set)")}."),
                "VideoPlayerView.WatermarkGate");
        }

        // ResolveInitialQuality depends on this list, so it has to be filled before the load task
        // starts.
        BuildAvailableQualities();

        // ── Bridge: WebView → C# ──────────────────────────────────────────
        PlayerWebView.Navigating += OnBridgeMessage;
        // This handler unsubscribes itself after the first completed navigation.
        PlayerWebView.Navigated += OnPlayerPageReady;
        // The handler attached here does nothing.
        PlayerWebView.HandlerChanged += OnPlayerWebViewHandlerChanged;

        // NOTE: do NOT call PlayerWebView.LoadHtml() here; the player page is
        // served by the local server.
        _ = LoadPlayerFromLocalServerAsync();


        // One timer drives speed sampling, resume reporting and periodic restriction checks every
        // 45 seconds; StopPlayback and StopForRestriction stop it.
        _restrictionsCheckTimer = Dispatcher.CreateTimer();
        _restrictionsCheckTimer.Interval = TimeSpan.FromSeconds(45);
        _restrictionsCheckTimer.Tick += (_, _) =>
        {
            // Speed is sampled on this timer for the analytics average.
            _speedSamples.Add(_currentSpeed > 0 ? _currentSpeed : 1.0);
            // Reporting the resume point here means the host holds a recent position even if the
            // view is torn down without closing.
            SaveResumePosition();
            CheckPlaybackRestrictions();
        };
        // The timer starts before the page has loaded, so the first checks may run before
        // OnPlayerPageReady.
        _restrictionsCheckTimer.Start();
    }

    /// <summary>
    /// Attached to HandlerChanged in the constructor but has no body.
    /// </summary>
    private void OnPlayerWebViewHandlerChanged(object? sender, EventArgs e) { }

    // ────────────────────────────────────────────────────────
    // JS ↔ C# bridge
    // ────────────────────────────────────────────────────────

    /// <summary>
    /// The player page talks back over a custom riobridge://&lt;event&gt;/&lt;payload&gt; URL
    /// change, which is cancelled and dispatched here.
    /// </summary>
    private void OnBridgeMessage(object? sender, WebNavigatingEventArgs e)
    {
        // A null URL becomes empty, fails the prefix test and is left as a normal navigation.
        var url = e.Url ?? string.Empty;
        if (!url.StartsWith("riobridge://", StringComparison.OrdinalIgnoreCase))
            return;

        // Cancelling keeps the WebView on the player page instead of following the bridge URL.
        e.Cancel = true;

        var message = url["riobridge://".Length..];
        var slash = message.IndexOf('/');
        var eventName = slash >= 0 ? message[..slash] : message;
        var payload = slash >= 0 ? message[(slash + 1)..] : string.Empty;

        // Event names are matched case-insensitively; unknown events are dropped.
        switch (eventName.ToLowerInvariant())
        {
            case "progress":
                HandleProgress(payload);
                break;
            case "state":
                HandleStateChange(payload);
                break;
            case "buffering":
                // Only the exact payload "true" counts as buffering; any other payload ends a
                // span.
                HandleBuffering(payload == "true");
                break;
            case "error":
                // Only error payloads are URL-unescaped before use.
                HandleError(Uri.UnescapeDataString(payload));
                break;
            case "fullscreen":
                // Nothing to do on this side.
                break;
        }
    }

    // ────────────────────────────────────────────────────────
    // WebView lifecycle / source resolution
    // ────────────────────────────────────────────────────────

    private async Task LoadPlayerFromLocalServerAsync()
    {
        // Any exception in this method is caught below and shown as a status message; there is no
        // retry.
        try
        {
            // Decide which encoding to open first. A finished recording is never
            // resumed — it starts from the beginning; otherwise playback resumes
            // from the stored position, or from zero if none is supplied.
            var (initialQualityLabel, initialUri) = ResolveInitialQuality();
            // Stored before the page loads so the quality button shows the starting label.
            _currentQualityLabel = initialQualityLabel;
            UpdateQualityButtonLabel();

            // AbsoluteUri gives the normalised, escaped form that the localhost test and the proxy
            // use.
            var streamUrl = initialUri.AbsoluteUri;

            // With StartPosition 90 and IsCompleted false, playback resumes at 90; with
            // IsCompleted true, a null position or 0, it starts at 0.
            var resumeSec = (_content.IsCompleted != true && _content.StartPosition is > 0)
                ? _content.StartPosition.Value
                : 0;
            // Record the starting positions before any step below that may throw.
            _startPosition           = resumeSec;
            // The delta baseline matches the resume point, so the first progress event from there
            // is not counted as a seek.
            _lastKnownPositionSeconds = resumeSec;
            _furthestPositionSeconds  = resumeSec;

            // The local server has to be running before any localhost URL is built, because its
            // port goes into both the proxy URL and the player URL.
            var port = await OfflineDecryptServer.EnsureStartedAsync();
            string proxiedStreamUrl;
            if (streamUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) ||
                streamUrl.StartsWith("https://localhost", StringComparison.OrdinalIgnoreCase))
            {
                proxiedStreamUrl = streamUrl;
            }
            else
            {
                proxiedStreamUrl = $"http://localhost:{port}/proxy?url={Uri.EscapeDataString(streamUrl)}";
            }

            // Navigate the WebView directly to the player page on the local
            // server — no LoadHtml, no HTML-string.
            var autoHide = "1";

            // The source is escaped once more as a query value; the speed is written with the
            // invariant culture and two decimals, e.g. "1.00", so a comma decimal separator can't
            // break the query.
            var playerUrl = $"http://localhost:{port}/player" +
                            $"?src={Uri.EscapeDataString(proxiedStreamUrl)}" +
                            $"&resume={resumeSec}" +
                            $"&speed={_currentSpeed.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}" +
                            $"&autohide={autoHide}";

            // Diagnostic entry holding the raw stream URL before proxying.
            CrashLogger.Log(new Exception("STREAM=" + streamUrl),
            "VideoPlayerView.StreamUrlDiag");

            // Setting Source starts the navigation, whose completion raises OnPlayerPageReady.
            PlayerWebView.Source = new UrlWebViewSource { Url = playerUrl };

        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "VideoPlayerView.LoadPlayerFromLocalServer");
            // The user sees a generic message; the details go only to the crash log.
            ShowStatus("Couldn't start the video player. Please try again.");
        }
    }

    private void OnPlayerPageReady(object? sender, WebNavigatedEventArgs e)
    {
        // Unsubscribes so that later completed navigations don't run this again.
        PlayerWebView.Navigated -= OnPlayerPageReady;

        if (_playerInitialized)
            return;

        _playerInitialized = true;
        // The first check once the page is up, so a display or screen-share restriction stops
        // playback without waiting for the timer or progress.
        CheckPlaybackRestrictions();
    }

    // ────────────────────────────────────────────────────────
    // Bridge event handlers
    // ────────────────────────────────────────────────────────

    private void HandleProgress(string args)
    {
        // args = "<current>/<duration>/<buffered>"
        var parts = args.Split('/');
        // Expects "current/duration/buffered" with invariant-culture numbers; a short or malformed
        // payload is ignored, and the buffered value is parsed only to validate it.
        if (parts.Length < 3 ||
            !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var current) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var duration) ||
            !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            return;
        }

        // A zero or negative duration keeps the last good value.
        if (duration > 0)
            _liveDurationSeconds = duration;

        var delta = current - _lastKnownPositionSeconds;
        _lastKnownPositionSeconds = current;

        if (current > _furthestPositionSeconds)
            _furthestPositionSeconds = current;

        // Steps above 0 and below 2.5 seconds count as watched time; e.g. 100 to 101.2 adds 1.2. A
        // jump from 100 to 160 is a forward seek and from 100 to 40 a backward one, and neither
        // adds watched time. A delta of 0, as when paused, changes nothing.
        if (delta is > 0 and < 2.5)
        {
            _totalWatchedSeconds += delta;
            // Caps are rechecked only when watched time has grown.
            CheckPlaybackRestrictions();
        }
        else if (delta != 0)
        {
            _seekCount++;
            if (delta > 0) _seekForwardCount++; else _seekBackwardCount++;
        }

    }

    private void HandleStateChange(string state)
    {
        // States are matched case-insensitively.
        switch (state.ToLowerInvariant())
        {
            case "playing":
                // A blocked session runs the stop again instead of counting a play, so the page is
                // paused again.
                if (_isBlockedByRestriction)
                {
                    StopForRestriction(_lastRestrictionMessage ?? "Playback stopped due to a restriction.");
                    return;
                }
                if (_isPausedForProctoring)
                {
                    // Keep the underlying player paused until the camera restriction clears.
                    _ = CallJs("welsatroPause()");
                    return;
                }
                // Every move to playing counts, including resuming after a pause.
                _playCount++;
                IsPlaying = true;
                break;

            case "paused":
                _pauseCount++;
                IsPlaying = false;
                break;

            case "ended":
                _isCompleted = true;
                IsPlaying = false;
                // Reaching the end starts the one-time summary; later calls from close or teardown
                // only report the resume point.
                _ = SyncAnalyticsAsync();
                break;

            case "buffering":
                _bufferCount++;
                // Opens a span here; the block below closes it on the next state other than
                // buffering.
                _bufferingStartedAt = DateTimeOffset.Now;
                break;
        }

        // Another state closes an open span; e.g. buffering at t and then playing at t+2.3s adds
        // 2.3 seconds.
        if (state != "buffering" && _bufferingStartedAt is { } started)
        {
            _totalBufferSeconds += (DateTimeOffset.Now - started).TotalSeconds;
            _bufferingStartedAt = null;
        }
    }

    /// <summary>
    /// Handles the separate "buffering" bridge event: each true adds to the count, but ??= keeps
    /// the earliest start if true arrives twice before false.
    /// </summary>
    private void HandleBuffering(bool isBuffering)
    {
        if (isBuffering)
        {
            _bufferCount++;
            _bufferingStartedAt ??= DateTimeOffset.Now;
        }
        else if (_bufferingStartedAt is { } started)
        {
            _totalBufferSeconds += (DateTimeOffset.Now - started).TotalSeconds;
            _bufferingStartedAt = null;
        }
    }

    private void HandleError(string message)
    {
        // Error count and last message go into the analytics summary.
        _errorCount++;
        _lastError = message;
        CrashLogger.Log(new Exception(message), "VideoPlayerView.HlsError");
        // Playback is not stopped; only the status message is shown.
        ShowStatus("This video couldn't be played. It may be DRM-protected in a way this device's player doesn't support.");
    }

    // ────────────────────────────────────────────────────────
    // C# → JS helpers
    // ────────────────────────────────────────────────────────

    private Task<string?> CallJs(string js)
    {
        try
        {
            // Only an exception thrown while starting the call is caught, and it becomes a null
            // result; callers discard the task.
            return PlayerWebView.EvaluateJavaScriptAsync(js);
        }
        catch
        {
            // Page may not be ready yet; safe to ignore.
            return Task.FromResult<string?>(null);
        }
    }

    /// <summary>
    /// Prepares text for a single-quoted JavaScript string: backslashes are doubled first so
    /// escapes added later are not doubled again, quotes are escaped and line breaks dropped, e.g.
    /// a'b becomes a\'b.
    /// </summary>
    private static string EscapeJs(string s) =>
        s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "").Replace("\r", "");

    // ────────────────────────────────────────────────────────
    // Quality
    // ────────────────────────────────────────────────────────

    private readonly List<(string Label, Uri Uri)> _availableQualities = new();

    // If the dto has no QualityUrls at all, the list stays empty and playback
    // falls back to the single combined StreamUrl.
    private void BuildAvailableQualities()
    {
        // Cleared so a repeat call rebuilds the list instead of adding to it.
        _availableQualities.Clear();

        var qualityUrls = _content.QualityUrls;
        // With no variant map, ResolveInitialQuality falls back to StreamUrl and the quality
        // button stays hidden.
        if (qualityUrls is null || qualityUrls.Count == 0)
            return;

        // The master playlist itself ("index") is always offered as the
        // adaptive "Auto" quality, independent of any individual variants.
        var indexUrl = qualityUrls.TryGetValue("index", out var idx) && !string.IsNullOrWhiteSpace(idx)
            ? idx
            : _content.StreamUrl;

        // When present, Auto is added first and so sits at index 0.
        if (!string.IsNullOrWhiteSpace(indexUrl))
            _availableQualities.Add(("Auto", new Uri(indexUrl)));

        // Known variants, ordered highest-first; tiers the backend omits are skipped.
        foreach (var key in KnownQualityRank)
        {
            // Missing or blank tiers are skipped, keeping the highest-first order.
            if (!qualityUrls.TryGetValue(key, out var url) || string.IsNullOrWhiteSpace(url))
                continue;

            // new Uri needs an absolute URL here; a malformed value throws UriFormatException out
            // of the constructor.
            _availableQualities.Add((key, new Uri(url)));
        }

        // Defensive: catch any other variant keys the dto chooses to expose
        // beyond the six defined tiers (e.g. "2160p") without assuming a
        // closed set.
        foreach (var kvp in qualityUrls)
        {
            // The index and known tiers are already in the list; other keys follow in dictionary
            // order.
            if (kvp.Key == "index" || Array.IndexOf(KnownQualityRank, kvp.Key) >= 0)
                continue;

            if (string.IsNullOrWhiteSpace(kvp.Value)) continue;
            _availableQualities.Add((kvp.Key, new Uri(kvp.Value)));
        }
    }

    /// <summary>
    /// With Auto, 1080p and 720p available it picks 720p; with only Auto and 480p it picks Auto;
    /// with an empty list it builds Auto from StreamUrl.
    /// </summary>
    private (string Label, Uri Uri) ResolveInitialQuality()
    {
        // Default to 720p if it's actually in the dto; otherwise the first
        // available entry.
        var preferred = _availableQualities.FirstOrDefault(q => q.Label == "720p");
        // FirstOrDefault on a tuple returns default values, so a null Uri means no 720p entry.
        if (preferred.Uri is not null) return preferred;

        if (_availableQualities.Count > 0)
            return _availableQualities[0];

        return ("Auto", new Uri(_content.StreamUrl));
    }

    private void UpdateQualityButtonLabel()
    {
        // The button is shown only when there is a choice; a list holding only Auto hides it.
        QualityButton.IsVisible = _availableQualities.Count > 1;
        QualityButtonLabel.Text = _currentQualityLabel ?? "Auto";
    }

    /// <summary>
    /// Async void event handler; its await points yield back to the UI.
    /// </summary>
    private async void OnQualityTapped(object? sender, TappedEventArgs e)
    {
        if (_availableQualities.Count < 2)
            return;

        // The action sheet is shown on the first window's page; without one, the tap is ignored.
        var page = Microsoft.Maui.Controls.Application.Current?.Windows[0].Page;
        if (page is null) return;

        var labels = _availableQualities.Select(q => q.Label).ToArray();
        var choice = await page.DisplayActionSheet("Video quality", "Cancel", null, labels);
        // Cancel, dismissal or picking the current label does nothing.
        if (string.IsNullOrWhiteSpace(choice) || choice == "Cancel" || choice == _currentQualityLabel)
            return;

        var selected = _availableQualities.FirstOrDefault(q => q.Label == choice);
        if (selected.Uri is null) return;

        // The label changes before the page is told to switch.
        _currentQualityLabel = selected.Label;
        UpdateQualityButtonLabel();

        var url = selected.Uri.AbsoluteUri;
        string proxiedUrl;
        // Same localhost-or-proxy rule as the initial load, but the server port is looked up only
        // when it is needed.
        if (url.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://localhost", StringComparison.OrdinalIgnoreCase))
        {
            proxiedUrl = url;
        }
        else
        {
            var port = await OfflineDecryptServer.EnsureStartedAsync();
            proxiedUrl = $"http://localhost:{port}/proxy?url={Uri.EscapeDataString(url)}";
        }

        _ = CallJs($"welsatroSwitchSource('{EscapeJs(proxiedUrl)}', {_lastKnownPositionSeconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)})");
    }

    // ────────────────────────────────────────────────────────
    // Playback speed
    // ────────────────────────────────────────────────────────

    private void UpdateSpeedButtonLabel()
    {
        // Matches within 0.01 to absorb float error; 1.5f finds "1.50x".
        var match = AllSpeedOptions.FirstOrDefault(s => Math.Abs(s.Rate - _currentSpeed) < 0.01f);
        // When nothing matches, the default tuple has a null label and the raw rate is shown
        // instead.
        SpeedButtonLabel.Text = string.IsNullOrWhiteSpace(match.Label)
            ? $"{_currentSpeed}x"
            : match.Label;
    }

    private async void OnSpeedTapped(object? sender, TappedEventArgs e)
    {
        var page = Microsoft.Maui.Controls.Application.Current?.Windows[0].Page;
        if (page is null) return;

        var labels = AllSpeedOptions.Select(s => s.Label).ToArray();
        var choice = await page.DisplayActionSheet("Playback speed", "Cancel", null, labels);
        if (string.IsNullOrWhiteSpace(choice) || choice == "Cancel")
            return;

        // Matched by label, so the rate comes from the table, not from parsing the text.
        var selected = AllSpeedOptions.FirstOrDefault(s => s.Label == choice);
        if (selected.Label is null)
            return;

        // The new rate enters the average from the next timer sample on.
        _currentSpeed = selected.Rate;
        _ = CallJs($"welsatroSetSpeed({_currentSpeed.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)})");
        UpdateSpeedButtonLabel();
    }

    // ────────────────────────────────────────────────────────
    // Restrictions / gating
    // ────────────────────────────────────────────────────────

    private void CheckPlaybackRestrictions()
    {
        // Once blocked, no further checks run.
        if (_isBlockedByRestriction) return;

        // Checked in order: display configuration, screen sharing, course cap, per-content cap;
        // the first hit stops playback.
        var displayReason = DisplayConfigurationCheck.GetDisplayRestrictionReason(_allowCasting);
        if (displayReason is not null)
        {
            StopForRestriction(displayReason);
            return;
        }

        if (ScreenShareDetection.IsScreenSharingActive())
        {
            StopForRestriction("Playback stopped — this content can't be shown while screen sharing is active.");
            return;
        }

        // Course cap: prior 9.5 hours plus 1800 watched seconds (0.5 hours) reaches a 10-hour
        // limit and stops. A null or zero limit skips this check.
        if (_totalAllowedDurationHours is > 0 &&
            (_priorWatchTimeHours ?? 0) + (_totalWatchedSeconds / 3600.0) >= _totalAllowedDurationHours)
        {
            StopForRestriction("Playback stopped — you've reached your total allowed watch time for this course.");
            return;
        }

        // The per-content cap applies only to the "Limited" type, matched case-insensitively, with
        // a positive factor.
        if (string.Equals(_watchtimeType, "Limited", StringComparison.OrdinalIgnoreCase) &&
            _watchTimeFactor is > 0)
        {
            var durationSeconds = GetKnownDurationSeconds();
            if (durationSeconds > 0)
            {
                // Duration 600, WatchPercentage 50 and factor 2 give 300 prior seconds and a 1200
                // cap, so playback stops once this session has watched 900 seconds.
                var priorWatchedSeconds = _priorWatchedSecondsForContentOverride
                    ?? ((_content.WatchPercentage ?? 0) / 100.0 * durationSeconds);

                var totalWatchedForContent = priorWatchedSeconds + _totalWatchedSeconds;
                var maxAllowed = durationSeconds * _watchTimeFactor.Value;

                if (totalWatchedForContent >= maxAllowed)
                    StopForRestriction("Playback stopped — you've reached the allowed watch time for this content.");
            }
        }
    }

    /// <summary>
    /// Prefers the page's live duration, then the dto, then the constructor value; 0 means unknown,
    /// which skips the per-content cap and leaves the percentage unset.
    /// </summary>
    private double GetKnownDurationSeconds()
    {
        if (_liveDurationSeconds > 0) return _liveDurationSeconds;
        if (_content.DurationSeconds > 0) return _content.DurationSeconds.Value;
        return _knownDurationSeconds ?? 0;
    }

    private void StopForRestriction(string message)
    {
        // Set before the dispatched work so "playing" events arriving in between already see the
        // block.
        _isBlockedByRestriction = true;
        _lastRestrictionMessage = message;
        // Stopping both timers ends periodic checks, speed sampling, resume reporting and
        // watermark moves for this session.
        _restrictionsCheckTimer?.Stop();
        _watermarkMoveTimer?.Stop();

        // Pausing the page and showing the message go through the dispatcher.
        Dispatcher.Dispatch(() =>
        {
            _ = CallJs("welsatroPause()");
            ShowStatus(message);
        });

        if (!_hasHandledRestrictionTrip)
        {
            _hasHandledRestrictionTrip = true;
            // Fire-and-forget; it awaits the flush before invoking the callback.
            _ = SyncRestrictionTripAsync();
        }
    }

    private async Task SyncRestrictionTripAsync()
    {
        // SyncAnalyticsAsync is one-shot, so a later close sends no second summary.
        await FlushAnalyticsAsync();
        _onRestrictionTripped?.Invoke();
    }

    // ────────────────────────────────────────────────────────
    // Moving watermark
    // ────────────────────────────────────────────────────────

    private const uint WatermarkGlideDurationMs = 3000;

    private void StartMovingWatermark(string text)
    {
        WatermarkLabel.Text = text;
        WatermarkLabel.IsVisible = true;
        // First placement; when the view has no size yet, this does nothing and the first tick
        // places it.
        MoveWatermarkToRandomPosition();

        _watermarkMoveTimer = Dispatcher.CreateTimer();
        _watermarkMoveTimer.Interval = WatermarkMoveInterval;
        // Every tick picks a new random target.
        _watermarkMoveTimer.Tick += (_, _) => MoveWatermarkToRandomPosition();
        _watermarkMoveTimer.Start();
    }

    private void MoveWatermarkToRandomPosition()
    {
        // Before layout, Width and Height are not positive, so nothing moves.
        if (Width <= 0 || Height <= 0) return;

        var rnd = Random.Shared;
        // Keeps the label's origin 180 units from the right edge and 40 from the bottom; Math.Max
        // keeps the range non-negative on small views.
        var maxX = Math.Max(0, Width - 180);
        var maxY = Math.Max(0, Height - 40);
        var targetX = rnd.NextDouble() * maxX;
        var targetY = rnd.NextDouble() * maxY;

        // Animates over 3 seconds; the returned task is not awaited.
        WatermarkLabel.TranslateTo(
            targetX,
            targetY,
            WatermarkGlideDurationMs,
            Easing.SinInOut);
    }

    private void ShowStatus(string message)
    {
        StatusLabel.Text = message;
        StatusBorder.IsVisible = true;
    }

    /// <summary>
    /// Hides the status only; the message text stays.
    /// </summary>
    private void HideStatus() => StatusBorder.IsVisible = false;

    public void ShowProctoringWarning(string reason)
    {
        // While already paused for proctoring, the pause message is not replaced by the warning.
        if (_isPausedForProctoring) return;

        Dispatcher.Dispatch(() =>
            ShowStatus($"{reason}. Please stay in front of the camera or playback will pause."));
    }

    public void PauseForProctoring(string reason)
    {
        // Set at once, not inside the dispatch, so a "playing" event that comes first is already
        // answered with a pause.
        _isPausedForProctoring = true;
        Dispatcher.Dispatch(() =>
        {
            _ = CallJs("welsatroPause()");
            ShowStatus($"Playback paused — {reason}. Return to the camera view to continue.");
        });
    }

    public void ResumeAfterProctoring()
    {
        // Read before clearing, so the page is resumed only if this view had paused it.
        var wasPaused = _isPausedForProctoring;
        _isPausedForProctoring = false;

        Dispatcher.Dispatch(() =>
        {
            // Any status message is hidden, whatever set it.
            HideStatus();
            if (wasPaused)
                _ = CallJs("welsatroPlay()");
        });
    }
    // ────────────────────────────────────────────────────────
    // Teardown / analytics
    // ────────────────────────────────────────────────────────

    public void FlushAnalyticsOnTeardown()
    {
        try
        {
            // Running on the thread pool keeps the sync off the caller's context; the wait gives
            // up after 3 seconds and the sync may keep running afterwards.
            Task.Run(async () => await SyncAnalyticsAsync().ConfigureAwait(false))
                .Wait(TimeSpan.FromSeconds(3));
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Awaited, on-demand analytics flush for callers that need freshly-recorded
    /// watch data.
    /// </summary>
    public Task FlushAnalyticsAsync() => SyncAnalyticsAsync();

    public void StopPlayback()
    {
        // Undoes the constructor's Enable; this method does not sync analytics.
        ScreenCaptureProtection.Disable(this);
        _restrictionsCheckTimer?.Stop();
        _watermarkMoveTimer?.Stop();
        // Asks the page to stop; any failure is dropped by CallJs.
        _ = CallJs("welsatroStop()");
    }
    private void OnCloseTapped(object? sender, TappedEventArgs e)
    {
        // Exit fullscreen first if active.
        if (_isFullscreen)
        {
            // Leaves fullscreen through the host before the view closes.
            _isFullscreen = false;
            OnToggleFullscreen?.Invoke(false);
        }
        StopPlayback();
        // Fire-and-forget: the host's close callback runs without waiting for the summary to be
        // sent.
        _ = SyncAnalyticsAsync();
        _onClose();
    }

    private void OnFullscreenTapped(object? sender, TappedEventArgs e)
    {
        if (OnToggleFullscreen is null) return;
        // The state is flipped first, then passed to both the host and the page.
        _isFullscreen = !_isFullscreen;
        FullscreenButtonLabel.Text = _isFullscreen ? "🡼" : "⛶";
        OnToggleFullscreen(_isFullscreen);
        // Passes the page a numeric flag.
        _ = CallJs(_isFullscreen
            ? "welsatroSetFullscreen(1)"
            : "welsatroSetFullscreen(0)");
    }

    /// <summary>
    /// Reports the resume point to the caller. Completed content reports 0, so a
    /// finished recording replays from the start.
    /// </summary>
    private void SaveResumePosition()
    {
        // With no callback, there is nothing to report.
        if (_onSaveResumePosition is null) return;

        // The position is truncated to whole seconds, e.g. 125.9 gives 125.
        _onSaveResumePosition(_isCompleted ? 0 : (int)_lastKnownPositionSeconds);
    }

    private async Task SyncAnalyticsAsync()
    {
        // Runs before the one-shot guard, so each call reports the current resume point.
        SaveResumePosition();
        if (_hasSyncedAnalytics) return;
        // Set before the first await, so overlapping calls (e.g. "ended" and then close) send only
        // one summary.
        _hasSyncedAnalytics = true;

        // Persist locally watched seconds per content and per course.
        var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
        _ = ContentWatchedSecondsCache.AddWatchedSecondsAsync(
            userId, _content.CourseContentId, _totalWatchedSeconds);

        // Course totals are keyed by the course id as a string.
        CourseWatchedSecondsCache.AddWatchedSecondsAsync(userId, _courseId, _totalWatchedSeconds);

        try
        {
            var durationSeconds = GetKnownDurationSeconds();
            // A session shorter than one 45-second tick has no samples and reports 1.0.
            var averageSpeed = _speedSamples.Count > 0 ? _speedSamples.Average() : 1.0;

            // 450 watched of 600 seconds gives 75; re-watching caps it at 100; an unknown duration
            // sends null.
            decimal? watchPercentage = durationSeconds > 0
                ? (decimal)Math.Min(100, _totalWatchedSeconds / durationSeconds * 100)
                : null;

            var connectionProfiles = Connectivity.Current.ConnectionProfiles.ToList();
            // Uses the first connection profile's name, or "Unknown" when there is none.
            string networkType =
                connectionProfiles.Count > 0 ? connectionProfiles[0].ToString() : "Unknown";

            // The device JSON is built by string interpolation, without a serializer.
            var deviceInfoJson = $"{{\"os\":\"{MauiDeviceCoordinator.ResolvePlatformToken()} {DeviceInfo.Current.VersionString}\"," +
                                 $"\"model\":\"{DeviceInfo.Current.Model}\"," +
                                 $"\"appVersion\":\"7.0\"}}";

            // A ContentId that isn't a GUID sends null.
            Guid? videoContentId = Guid.TryParse(_content.ContentId, out var parsedContentId)
                ? parsedContentId
                : null;

            // The open count is incremented only when the session actually played; otherwise the
            // stored value is read as is.
            var openCount = _playCount >= 1
                ? await ContentOpenCountCache.IncrementAndGetAsync(
                    userId, _content.CourseContentId)
                : await ContentOpenCountCache.LoadForContentAsync(
                    userId, _content.CourseContentId);

            var request = new VideoInteractionSyncRequest
            {
                CourseContentId         = _content.CourseContentId,
                CourseId                = _courseId,
                UserCourseAccessId      = _accessId,
                VideoContentId          = videoContentId,
                UserSessionId           = _userSessionId,
                DeviceInfo              = deviceInfoJson,
                SessionStartedAt        = _sessionStartedAt,
                SessionEndedAt          = DateTimeOffset.UtcNow,
                VideoDuration           = durationSeconds > 0 ? (int)durationSeconds : null,
                WatchedDuration         = (int)_totalWatchedSeconds,
                TotalWatchedDuration    = (int)_totalWatchedSeconds,
                WatchPercentage         = watchPercentage,
                StartPosition           = _startPosition,
                EndPosition             = (int)_lastKnownPositionSeconds,
                FurthestPosition        = (int)_furthestPositionSeconds,
                AveragePlaybackSpeed    = (decimal)averageSpeed,
                PlayCount               = _playCount,
                OpenCount               = openCount > 0 ? openCount : null,
                PauseCount              = _pauseCount,
                SeekCount               = _seekCount,
                SeekForwardCount        = _seekForwardCount,
                SeekBackwardCount       = _seekBackwardCount,
                BufferCount             = _bufferCount,
                TotalBufferTime         = (int)_totalBufferSeconds,
                IsCompleted             = _isCompleted,
                NetworkType             = networkType,
                PlayerVersion           = "7.0",
                ErrorCount              = _errorCount > 0 ? _errorCount : null,
                LastError               = _lastError,
            };

            // A false result means the request was queued; VideoInteractionSyncQueue.FlushAsync,
            // called in the constructor, is where this class flushes that queue.
            var success = await VideoInteractionSyncQueue.SendOrEnqueueAsync(_analyticsApi, request);
            if (!success)
                CrashLogger.Log(new Exception("Video analytics sync failed — queued locally for retry."), "VideoAnalytics");
        }
        catch (Exception ex)
        {
            // Failures while building or sending are only logged; the one-shot flag stays set, so
            // this instance won't try again.
            CrashLogger.Log(ex, "VideoAnalytics");
        }
    }
}
