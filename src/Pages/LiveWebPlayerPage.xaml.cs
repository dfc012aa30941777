using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Vision;

namespace WelriNix.Maui.Student.Pages;

// Plays a YouTube Live (or any YouTube) stream inside an in-app WebView using the
// IFrame player served by a local page.
//
// Some channels have YOUTUBE embedding disabled ("Video unavailable ... 153"), so we detect
// that and fall back honestly rather than showing a blank player.
//
// Display monitoring: this is a LIVE session, so a stray second screen would expose it.
// Active screen/display/window capture and mirroring are blocked during the live player.

public partial class LiveWebPlayerPage : ContentPage
{
    private readonly WelsatroChatApiService _chatApi = new();

    // Most recently fetched chat session. Null until the chat probe succeeds.
    private WelsatroChatSessionDto _chatSession;
    private readonly string _joinUrl;
    private readonly bool _allowSecondScreen;
    private readonly string _watermarkText;
    private readonly Guid _liveSessionId;
    private readonly LiveSessionApiService _attendanceApi = new();
    private bool _attendanceJoined;
    private IDispatcherTimer _displayCheckTimer;
    private IDispatcherTimer _watermarkMoveTimer;
    private static readonly TimeSpan WatermarkMoveInterval = TimeSpan.FromSeconds(3);
    private bool _blocked;
    private bool _tornDown;

    private const string DisplaySubtitle = "Disconnect the extra display / stop screen sharing, then reopen the session to continue.";

    // Set true once the probe returns a chat session with an embed URL; enables the toggle.
    private bool _chatAvailable;

    // True while the right-hand chat panel is open. Flips the body grid's columns so the
    // player column shrinks to make room.
    private bool _chatOpen;

    // Probe has been done for this live session; it runs at most once.
    private bool _chatProbed;

    // Scheduled token-refresh timer. Fires shortly before the chat session expires and pushes
    // the new token into the live WebView (cheap, no full page reload).
    private IDispatcherTimer _chatRefreshTimer;

    private const int ChatPanelWidth = 340;

    // Live-session server-side status watch. When the session is marked Ended/Cancelled
    // the player is stopped so the user doesn't keep watching dead air.
    private IDispatcherTimer _liveStatusTimer;

    // Which polling timers were running when the page disappeared, so they resume on return.
    private bool _resumeLiveStatus;
    private bool _resumeChatRefresh;

    public LiveWebPlayerPage(Guid liveSessionId, string videoId, string title, string joinUrl, bool allowSecondScreen, string watermarkText)
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);

        _liveSessionId = liveSessionId;
        _joinUrl = joinUrl;
        _allowSecondScreen = allowSecondScreen;
        _watermarkText = watermarkText;
        TitleLabel.Text = string.IsNullOrWhiteSpace(title) ? "Live session" : title;

        // Live sessions block active screen/window/display capture and mirroring.
        ScreenCaptureProtection.Enable(this);
        ScreenCaptureProtection.CaptureStateChanged += OnCaptureStateChanged;

        LiveWebView.Navigating += OnWebViewNavigating;
        LiveWebView.HandlerChanged += OnWebViewHandlerChanged;
        ChatWebView.Navigated += OnChatNavigated;

        // Attendance: report the student joining. Best-effort; the result isn't awaited.
        if (_liveSessionId != Guid.Empty)
        {
            _attendanceJoined = true;
            _ = _attendanceApi.YouTubeJoinAsync(_liveSessionId, LiveSessionApiService.BuildDeviceInfo());
        }

        if (!string.IsNullOrWhiteSpace(_watermarkText))
            StartMovingWatermark(_watermarkText);

        _ = LoadAsync(videoId);
        StartDisplayWatch();

        // Probe once to decide whether the chat toggle button should be visible.
        _ = ProbeChatAvailabilityAsync();
    }

    // ---------- Chat embed -------------------------------------------------------------

    // Asks the server whether this student has chat for the current session.
    // Reveals the toggle button and caches the session on success. Runs at most once.
    private async Task ProbeChatAvailabilityAsync()
    {
        if (_chatProbed || _liveSessionId == Guid.Empty)
            return;

        _chatProbed = true;

        try
        {
            // Pass the lesson title, or null while only the placeholder is shown.
            string lessonLabel = TitleLabel?.Text;
            if (string.IsNullOrWhiteSpace(lessonLabel) || lessonLabel == "Live session")
                lessonLabel = null;
            var (ok, _, data) = await _chatApi.GetChatSessionAsync(_liveSessionId, lessonLabel);
            if (!ok || data == null || string.IsNullOrWhiteSpace(data.EmbedUrl))
                return;

            _chatSession = data;
            _chatAvailable = true;

            // Must touch UI on main thread.
            await Dispatcher.DispatchAsync(() => ChatToggleButton.IsVisible = true);

            ScheduleChatRefresh(data.ExpiresAt);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "LiveWebPlayerPage.ProbeChatAvailability");
        }
    }

    private async void OnChatToggleTapped(object sender, TappedEventArgs e)
    {
        if (!_chatAvailable)
            return;

        _chatOpen = !_chatOpen;

        if (_chatOpen)
        {
            ChatToggleLabel.Text = "💬  Hide";

            // Refresh the cached session before opening the panel if it is missing or
            // expires within two minutes, so the WebView loads with a valid token.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long expiryMs = _chatSession?.ExpiresAt ?? 0;
            long expiresMs = expiryMs > 100_000_000_000L ? expiryMs : expiryMs * 1000L;
            if (_chatSession == null || expiresMs - nowMs < 120_000)
            {
                string lessonLabel = TitleLabel?.Text;
                if (string.IsNullOrWhiteSpace(lessonLabel) || lessonLabel == "Live session")
                    lessonLabel = null;
                var (ok, _, data) = await _chatApi.GetChatSessionAsync(_liveSessionId, lessonLabel);
                if (ok && data != null)
                {
                    _chatSession = data;
                    ScheduleChatRefresh(data.ExpiresAt);
                }
            }

            OpenChatPanel();
        }
        else
        {
            ChatToggleLabel.Text = "💬  Chat";
            CollapseChatPanel();
        }
    }

    private void OpenChatPanel()
    {
        if (BodyGrid.ColumnDefinitions.Count > 1)
            BodyGrid.ColumnDefinitions[1].Width = new GridLength(ChatPanelWidth);

        ChatPanel.IsVisible = true;
        ChatWebView.IsVisible = true;

        // Load the embed for the cached session; OnChatNavigated hides the loading spinner.
        if (_chatSession != null)
        {
            LoadChatEmbed(_chatSession);
        }

        BodyGrid.InvalidateMeasure();
        if (BodyGrid.Parent is VisualElement parent)
            parent.InvalidateMeasure();
    }

    private void CollapseChatPanel()
    {
        if (BodyGrid.ColumnDefinitions.Count > 1)
            BodyGrid.ColumnDefinitions[1].Width = new GridLength(0);

        ChatPanel.IsVisible = false;

        // Leave ChatWebView's source as-is so reopening doesn't need a fresh token.
        // The refresh timer will keep it valid in the background.
        BodyGrid.InvalidateMeasure();
    }

    private bool _chatWebViewConfigured;

    private void ConfigureChatWebView()
    {
        if (_chatWebViewConfigured)
            return;
        _chatWebViewConfigured = true;

#if MACCATALYST
        try
        {
            if (ChatWebView.Handler?.PlatformView is WebKit.WKWebView wk)
            {
                wk.Configuration.AllowsInlineMediaPlayback = true;
                wk.Configuration.DefaultWebpagePreferences.AllowsContentJavaScript = true;
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "LiveWebPlayerPage.ConfigureChatWebView");
        }
#endif
    }

    private void OnChatNavigated(object sender, WebNavigatedEventArgs e)
    {
        ChatLoadingView.IsVisible = false;
    }

    private void ShowChatError(string message)
    {
        ChatLoadingView.IsVisible = false;
        ChatWebView.IsVisible = false;
        ChatErrorLabel.Text = message;
        ChatErrorLabel.IsVisible = true;
    }

    // Loads the session's chat embed into the panel. The spinner shows until OnChatNavigated;
    // a session without an embed URL shows the error text instead.
    private void LoadChatEmbed(WelsatroChatSessionDto session)
    {
        if (string.IsNullOrWhiteSpace(session.EmbedUrl))
        {
            ShowChatError("Chat isn't available for this session.");
            return;
        }

        ConfigureChatWebView();
        ChatErrorLabel.IsVisible = false;
        ChatWebView.IsVisible = true;
        ChatLoadingView.IsVisible = true;
        ChatWebView.Source = new UrlWebViewSource { Url = session.EmbedUrl };
    }

    // Schedule a token refresh two minutes before expiry. Pushes the new token into the
    // running WebView via welsatroChatSetToken — no full page reload, so messages already on
    // screen stay there and the user doesn't see a flicker.
    private void ScheduleChatRefresh(long expiresAtRaw)
    {
        long expiryMs = expiresAtRaw > 100_000_000_000L ? expiresAtRaw : expiresAtRaw * 1000L;
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        long waitMs = (expiryMs - nowMs) - 120_000; // 2 minutes ahead of expiry.
        if (waitMs < 1_000)
            waitMs = 1_000;

        _chatRefreshTimer?.Stop();
        _chatRefreshTimer = Dispatcher.CreateTimer();
        _chatRefreshTimer.Interval = TimeSpan.FromMilliseconds(waitMs);
        _chatRefreshTimer.IsRepeating = false;
        _chatRefreshTimer.Tick += async (_, _) => await RefreshChatTokenAsync();
        _chatRefreshTimer.Start();
    }

    private async Task RefreshChatTokenAsync()
    {
        if (_tornDown || _liveSessionId == Guid.Empty)
            return;

        try
        {
            string lessonLabel = TitleLabel?.Text;
            if (string.IsNullOrWhiteSpace(lessonLabel) || lessonLabel == "Live session")
                lessonLabel = null;
            var (ok, _, data) = await _chatApi.GetChatSessionAsync(_liveSessionId, lessonLabel);
            if (!ok || data == null)
            {
                // Retry in about a minute so we don't hot-loop on a transient outage.
                ScheduleChatRefresh(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 180_000);
                return;
            }

            _chatSession = data;
            ScheduleChatRefresh(data.ExpiresAt);

            // If the panel is open, push the new token in place. Otherwise the
            // next open will pick it up via LoadChatEmbed.
            if (_chatOpen)
            {
                await Dispatcher.DispatchAsync(async () =>
                {
                    try
                    {
                        string token = (data.ChatToken ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                        await ChatWebView.EvaluateJavaScriptAsync($"welsatroChatSetToken('{token}')");
                    }
                    catch (Exception ex)
                    {
                        // If the push fails, reload the embed instead.
                        CrashLogger.Log(ex, "LiveWebPlayerPage.ChatTokenPush");
                        LoadChatEmbed(data);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "LiveWebPlayerPage.RefreshChatToken");
        }
    }

    // Stop the refresh timer and clear the chat WebView when leaving the page, so the
    // timer never fires after teardown.
    private void TeardownChat()
    {
        try
        {
            _chatRefreshTimer?.Stop();
        }
        catch { }
        _chatRefreshTimer = null;

        try
        {
            ChatWebView.Source = new HtmlWebViewSource { Html = "<html><body style='background:#0B1B26'></body></html>" };
        }
        catch { }
    }


    private async Task LoadAsync(string videoId)
    {
        try
        {
            // Don't load at all if a block condition already holds.
            var reason = GetBlockReason();
            if (reason.HasValue)
            {
                ShowBlock(reason.Value.title, reason.Value.subtitle);
                return;
            }

            // If the linked LiveSession was already marked Ended/Cancelled, abort before
            // loading the embed and surface the "Session ended" overlay directly.
            if (_liveSessionId != Guid.Empty)
            {
                string status = await _attendanceApi.GetLiveSessionStatusAsync(_liveSessionId);
                if (IsEndedStatus(status))
                {
                    ShowLiveEnded();
                    return;
                }
            }

            // The local server hosts the live player page for this video.
            var url = await Components.RecaptchaLocalServer.EnsureLivePlayerUrlAsync(videoId);

            LiveWebView.Source = new UrlWebViewSource { Url = url };
            LoadingView.IsVisible = false;
            StartLiveStatusWatch();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "LiveWebPlayerPage.LoadAsync");
            ShowFallback();
        }
    }

    // True when the server reports the session Ended or Cancelled (case-insensitive).
    private static bool IsEndedStatus(string status)
        => status is not null
            && (status.Equals("Ended", StringComparison.OrdinalIgnoreCase)
                || status.Equals("Cancelled", StringComparison.OrdinalIgnoreCase));

    // Poll the linked LiveSession's status every 30 s. Stops the timer on the
    // first Ended/Cancelled, or once the page has been torn down.
    private void StartLiveStatusWatch()
    {
        if (_liveSessionId == Guid.Empty || _tornDown)
            return;

        _liveStatusTimer?.Stop();
        _liveStatusTimer = Dispatcher.CreateTimer();
        _liveStatusTimer.Interval = TimeSpan.FromSeconds(30);
        _liveStatusTimer.Tick += async (_, _) =>
        {
            if (_tornDown)
            {
                _liveStatusTimer?.Stop();
                return;
            }
            string status = await _attendanceApi.GetLiveSessionStatusAsync(_liveSessionId);
            if (!IsEndedStatus(status))
                return;
            _liveStatusTimer?.Stop();
            ShowLiveEnded();
        };
        _liveStatusTimer.Start();
    }

    // Stops the video and shows the "ended" overlay. The page isn't popped here; the
    // user closes it from the overlay.
    private void ShowLiveEnded()
    {
        LoadingView.IsVisible = false;
        _liveStatusTimer?.Stop();

        // 1) Best-effort: tell the iframe player to stop. Failure is fine — the next
        //    step blanks the WebView Source so audio dies regardless.
        try { _ = LiveWebView.EvaluateJavaScriptAsync("welsatroStopPlayer()"); }
        catch { }

        // 2) Blank the WebView so playback stops even if the script call did nothing.
        try
        {
            LiveWebView.Source = new HtmlWebViewSource { Html = "<html><body style='background:#000'></body></html>" };
        }
        catch { }

        LiveEndedOverlay.IsVisible = true;
    }

    private void OnWebViewNavigating(object sender, WebNavigatingEventArgs e)
    {
        var url = e.Url ?? string.Empty;

        if (url.StartsWith("ytbridge:", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            var code = url[(url.LastIndexOf('/') + 1)..];
            // Ensure UI change happens on the main thread.
            Dispatcher.Dispatch(() => ShowFallback(code));
            return;
        }

        // Allow our own local player and YouTube's embed/player frames; block the rest.
        if (url.Length == 0
            || url.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://localhost", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || url.IndexOf("youtube.com/embed", StringComparison.OrdinalIgnoreCase) >= 0
            || url.IndexOf("youtube-nocookie.com/embed", StringComparison.OrdinalIgnoreCase) >= 0)
            return;

        e.Cancel = true;
    }

    private void OnWebViewHandlerChanged(object sender, EventArgs e)
    {
    }

    private void StartDisplayWatch()
    {
        _displayCheckTimer = Dispatcher.CreateTimer();
        _displayCheckTimer.Interval = TimeSpan.FromSeconds(2);
        _displayCheckTimer.Tick += (_, _) =>
        {
            if (_blocked) return;
            var reason = GetBlockReason();
            if (reason.HasValue)
                ShowBlock(reason.Value.title, reason.Value.subtitle);
        };
        _displayCheckTimer.Start();
    }

    private (string title, string subtitle)? GetBlockReason()
    {
        var displayResult = DisplayConfigurationCheck.GetDisplayRestrictionReason(_allowSecondScreen);
        if (displayResult != null)
            return (displayResult, DisplaySubtitle);

        if (ScreenShareDetection.IsScreenSharingActive())
            return ("This live session can't be shown while screen sharing is active.", DisplaySubtitle);

        if (ScreenCaptureProtection.IsCaptureActive())
            return ("This live session can't be shown while screen recording or mirroring is active.",
                    "Stop the screen recording or mirroring, then reopen the session to continue.");

        return null;
    }

    private void OnCaptureStateChanged()
    {
        Dispatcher.Dispatch(() =>
        {
            if (_blocked || _tornDown) return;
            var reason = GetBlockReason();
            if (reason.HasValue)
                ShowBlock(reason.Value.title, reason.Value.subtitle);
        });
    }

    private void ShowBlock(string title, string subtitle)
    {
        if (_blocked) return;
        _blocked = true;
        _displayCheckTimer?.Stop();
        _displayCheckTimer = null;
        StopPlayer();

        LoadingView.IsVisible = false;
        DisplayBlockLabel.Text = title;
        DisplayBlockSubLabel.Text = subtitle;
        DisplayBlockOverlay.IsVisible = true;
    }

    private void StartMovingWatermark(string text)
    {
        WatermarkLabel.Text = text;
        WatermarkLabel.IsVisible = true;
        MoveWatermarkToRandomPosition();
        _watermarkMoveTimer = Dispatcher.CreateTimer();
        _watermarkMoveTimer.Interval = WatermarkMoveInterval;
        _watermarkMoveTimer.Tick += (_, _) => MoveWatermarkToRandomPosition();
        _watermarkMoveTimer.Start();
    }

    private const uint WatermarkGlideDurationMs = 1200;

    private void MoveWatermarkToRandomPosition()
    {
        if (Width <= 0 || Height <= 0) return;

        double maxX = Math.Max(0, Width - 180);
        double maxY = Math.Max(0, Height - 40);
        double x = Random.Shared.NextDouble() * maxX;
        double y = Random.Shared.NextDouble() * maxY;

        WatermarkLabel.TranslateTo(x, y, WatermarkGlideDurationMs, Easing.SinInOut);
    }

    private void ShowFallback(string errorCode = null)
    {
        StopPlayer();
        LoadingView.IsVisible = false;
        LiveWebView.IsVisible = false;
        FallbackDetailLabel.Text = errorCode switch
        {
            "101" or "150" or "153" =>
                $"This stream can't be embedded (YouTube error {errorCode}). " +
                "Confirm \"Allow embedding\" is on AND that the app is loading the correct " +
                "video id; otherwise open externally.",
            "100" =>
                "This video wasn't found or is set to Private (YouTube error 100).",
            "2" =>
                "The live link looks invalid (YouTube error 2).",
            "5" =>
                "YouTube's player couldn't start this stream (error 5). Try again in a moment, or open it externally.",
            _ =>
                "This stream can't be embedded right now. You can open it externally instead."
        };
        FallbackOverlay.IsVisible = true;
    }

    private async void OnOpenExternallyTapped(object sender, TappedEventArgs e)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_joinUrl))
                await Launcher.OpenAsync(_joinUrl);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "LiveWebPlayerPage.OnOpenExternally");
        }
        finally
        {
            await LeaveAsync();
        }
    }

    private void OnBlockCloseTapped(object sender, TappedEventArgs e) => _ = LeaveAsync();

    private void OnCloseTapped(object sender, TappedEventArgs e) => _ = LeaveAsync();

    private void StopPlayer()
    {
        try
        {
            LiveWebView.EvaluateJavaScriptAsync("welsatroStopPlayer()");
        }
        catch (Exception)
        {
            // Best effort.
        }
    }

    private async Task LeaveAsync()
    {
        if (_tornDown)
            return;
        _tornDown = true;

        TeardownChat();
        _displayCheckTimer?.Stop();
        _displayCheckTimer = null;
        _watermarkMoveTimer?.Stop();
        _watermarkMoveTimer = null;

        _liveStatusTimer?.Stop();
        _liveStatusTimer = null;

        StopPlayer();
        FireAttendanceLeave();
        LiveWebView.Source = new HtmlWebViewSource { Html = "<html><body style='background:#000'></body></html>" };

        ScreenCaptureProtection.CaptureStateChanged -= OnCaptureStateChanged;
        ScreenCaptureProtection.Disable(this);

        if (Navigation.NavigationStack.Contains(this))
            await Navigation.PopAsync();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        ScreenCaptureProtection.Reassert();
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(1200), () => ScreenCaptureProtection.Reassert());

        if (!_tornDown)
        {
            if (_resumeLiveStatus)
                _liveStatusTimer?.Start();
            if (_resumeChatRefresh && _chatSession != null)
                ScheduleChatRefresh(_chatSession.ExpiresAt);
        }
        _resumeLiveStatus = false;
        _resumeChatRefresh = false;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _displayCheckTimer?.Stop();
        _displayCheckTimer = null;
        _watermarkMoveTimer?.Stop();
        _watermarkMoveTimer = null;
        _resumeLiveStatus = _liveStatusTimer?.IsRunning == true;
        _liveStatusTimer?.Stop();
        _resumeChatRefresh = _chatRefreshTimer?.IsRunning == true;
        _chatRefreshTimer?.Stop();
        StopPlayer();
        // Treat navigate-away (back-swipe, modal dismissal) the same as an explicit leave —
        // tell the server, stop the iframe, and tear down the capture observer.
        // FireAttendanceLeave is guarded with _attendanceJoined so the call is idempotent.
        FireAttendanceLeave();

        ScreenCaptureProtection.CaptureStateChanged -= OnCaptureStateChanged;
        ScreenCaptureProtection.Disable(this);
    }

    private void FireAttendanceLeave()
    {
        if (!_attendanceJoined) return;
        _attendanceJoined = false;
        if (_liveSessionId != Guid.Empty)
            _ = _attendanceApi.YouTubeLeaveAsync(_liveSessionId);
    }
}
