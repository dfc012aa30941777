using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using WelriNix.Maui.Student.Services.Vision;

namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// SCORM package viewer. Serves the decrypted package from a local server
/// into a WebView, with a moving watermark and display restriction checks.
/// </summary>
public partial class ScormPlayerView : ContentView, IAsyncDisposable
{
    private readonly ScormPlaybackDto _dto;
    private readonly byte[] _riopackBytes;
    private readonly Action _onClose;
    private readonly bool _allowSecondScreen;
    private readonly Action? _onToggleFullscreen;
    private bool _isFullscreen;

    private ScormLocalServer? _server;
    private IDispatcherTimer? _displayTimer;
    private IDispatcherTimer? _watermarkTimer;
    private bool _blocked;
    private bool _disposed;
    private string? _startError;

    private static readonly TimeSpan WatermarkInterval = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Local file path of this package when opened from the offline app.
    /// Enables the delete control when the file exists. Cleared on a
    /// successful delete so a second tap can't run again.
    /// </summary>
    private string? _localPath;

    /// <summary>Invoked after deleting this offline copy so the owner can
    /// refresh its list.</summary>
    private readonly Func<Task>? _onOfflineDeleted;
    private const uint WatermarkGlideMs = 3000;

    public ScormPlayerView(
        ScormPlaybackDto dto,
        byte[] riopackBytes,
        Action onClose,
        bool allowSecondScreen = false,
        Action? onToggleFullscreen = null,
        string? localPath = null,
        Func<Task>? onOfflineDeleted = null)
    {
        InitializeComponent();

        _dto = dto;
        _riopackBytes = riopackBytes;
        _onClose = onClose;
        _allowSecondScreen = allowSecondScreen;
        _onToggleFullscreen = onToggleFullscreen;
        _localPath = localPath;
        _onOfflineDeleted = onOfflineDeleted;

        TitleLabel.Text = dto.Title ?? "SCORM Content";

        // Delete is only offered when the local file exists.
        DeleteBtn.IsVisible = !string.IsNullOrWhiteSpace(_localPath) && File.Exists(_localPath);

        // The view is assumed to open in full screen, so the first tap switches the label to "Full
        // Screen".
        _isFullscreen = true;
        FullscreenBtn.Text = "⛶  Exit Full Screen";
        FullscreenBtn.IsVisible = _onToggleFullscreen != null;

        ScreenCaptureProtection.Enable(this);

        // Start once the view is loaded.
        Loaded += OnScormLoaded;
        // If the view is already loaded, Loaded will not fire again, so start directly; _started
        // keeps a later Loaded event from starting twice.
        if (IsLoaded)
        {
            OnScormLoaded(this, EventArgs.Empty);
        }
    }

    private bool _started;
    private void OnScormLoaded(object? sender, EventArgs e)
    {
        // Guards against a second start when both the direct call and the Loaded event run.
        if (_started) return;
        _started = true;

        try
        {
            // Start watermark immediately
            if (!string.IsNullOrWhiteSpace(_dto.WatermarkText))
                StartWatermark(_dto.WatermarkText);

            StartDisplayWatch();

            // Not awaited: StartServerAsync runs on after this returns, so only exceptions thrown
            // before its first await reach the catch below; later failures are handled inside
            // StartServerAsync itself.
            StartServerAsync();
        }
        catch (Exception)
        {
            Block("Could not start the SCORM player. Please try again.");
        }
    }

    private async Task StartServerAsync()
    {
        try
        {
            // Refuse to start while a display restriction applies.
            var blockReason = GetBlockReason();
            if (blockReason != null)
            {
                Block(blockReason);
                return;
            }

            if (string.IsNullOrWhiteSpace(_dto.KeyHex))
            {
                _startError = "Encryption key not available. Please try again.";
                Block(_startError);
                return;
            }

            _server = new ScormLocalServer();
            _server.ScormValueSet += OnCmiSet;
            _server.ScormCommit += OnCmiCommit;
            _server.ScormFinish += OnCmiFinish;

            var url = await _server.StartAsync(_riopackBytes, _dto.KeyHex, _dto.EntryPoint);

            // The view may have been blocked or closed while the server was starting; a disposed
            // view returns here, and a blocked view gets the source but stays hidden until unblocked.
            if (_disposed) return;

            // Back to main thread: switch to WebView
            await Dispatcher.DispatchAsync(() =>
            {
                ScormWebView.Source = new UrlWebViewSource { Url = url };
                if (_blocked) return;
                PrepareView.IsVisible = false;
                ScormWebView.IsVisible = true;
            });
        }
        catch (Exception ex)
        {
            _ = ex;
            _startError = "Could not start the SCORM player. Please try again.";
            await Dispatcher.DispatchAsync(() =>
            {
                Block("Could not start the SCORM player. Please try again.");
            });
        }
    }

    // In-memory CMI values reported by the package.
    private readonly Dictionary<string, string> _cmiData = new();

    private void OnFullscreenTapped(object? sender, EventArgs e)
    {
        // Local state only mirrors the owner's mode; the owner callback does the actual switch.
        _isFullscreen = !_isFullscreen;
        FullscreenBtn.Text = _isFullscreen ? "⛶  Exit Full Screen" : "⛶  Full Screen";
        _onToggleFullscreen?.Invoke();
    }

    private async void OnDeleteTapped(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_localPath)) return;

        bool confirmed = await Application.Current!.Windows[0].Page!
            .DisplayAlert(
                "Remove download?",
                $"Remove the offline copy of \"{_dto.Title}\"?\nYou can download it again later.",
                "Remove",
                "Cancel");

        if (!confirmed) return;

        try
        {
            // Removes the whole folder that holds the package file, not just the file.
            var extractDir = Path.GetDirectoryName(_localPath);
            if (extractDir != null && Directory.Exists(extractDir))
                Directory.Delete(extractDir, recursive: true);

            // Untrack this package in the offline index and notify the owner.
            var currentUserId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
            // Index and owner-callback failures are swallowed so the file removal still counts as
            // done and the control is hidden.
            try
            {
                await OfflineDownloadIndex.RemoveAsync(currentUserId, _dto.CourseContentId);
            }
            catch
            {
            }

            if (_onOfflineDeleted != null)
            {
                try { await _onOfflineDeleted(); } catch { }
            }

            // Clear the path so a second tap can't double-fire the delete,
            // and remove the control.
            _localPath = null;
            DeleteBtn.IsVisible = false;
        }
        catch (Exception)
        {
        }
    }

    private void OnCloseTapped(object? sender, EventArgs e)
    {
        // Leaves full screen first so the owner is not left in full screen after the view closes.
        if (_isFullscreen)
        {
            _isFullscreen = false;
            _onToggleFullscreen?.Invoke();
        }

        _ = CloseAsync();
    }

    private void OnCmiSet(string key, string value)
    {
        // A later value for the same key replaces the earlier one.
        _cmiData[key] = value;
    }

    private void OnCmiCommit()
    {
    }

    private void OnCmiFinish()
    {
    }

    private void StartDisplayWatch()
    {
        // Re-check display restrictions every 10 s.
        _displayTimer = Dispatcher.CreateTimer();
        _displayTimer.Interval = TimeSpan.FromSeconds(10);
        _displayTimer.Tick += (_, _) =>
        {
            var reason = GetBlockReason() ?? _startError;
            if (reason != null) Block(reason);
            else Unblock();
        };
        _displayTimer.Start();
    }

    private string? GetBlockReason()
    {
        // Display restriction reasons take priority over screen sharing when both apply.
        var displayReason = DisplayConfigurationCheck.GetDisplayRestrictionReason(_allowSecondScreen);
        if (displayReason != null) return displayReason;
        if (ScreenShareDetection.IsScreenSharingActive())
            return "This content cannot be viewed while screen sharing is active.";
        return null;
    }

    private void Block(string reason)
    {
        // Set before dispatching so StartServerAsync sees the block at once, even before the UI
        // updates.
        _blocked = true;
        Dispatcher.Dispatch(() =>
        {
            PrepareView.IsVisible = false;
            ScormWebView.IsVisible = false;
            BlockedView.IsVisible = true;
            BlockedLabel.Text = reason;
        });
    }

    private void Unblock()
    {
        // Only acts after a Block, so the 10 s tick does not reshow views on every unblocked pass.
        if (!_blocked) return;
        _blocked = false;
        Dispatcher.Dispatch(() =>
        {
            BlockedView.IsVisible = false;
            // Check if server is running — if so, show WebView
            if (_server != null)
            {
                ScormWebView.IsVisible = true;
            }
            else
            {
                PrepareView.IsVisible = true;
                _ = StartServerAsync();
            }
        });
    }

    private void StartWatermark(string text)
    {
        WatermarkLabel.Text = text;
        WatermarkLabel.IsVisible = true;
        MoveWatermark();

        // Move to a new position every interval.
        _watermarkTimer = Dispatcher.CreateTimer();
        _watermarkTimer.Interval = WatermarkInterval;
        _watermarkTimer.Tick += (_, _) => MoveWatermark();
        _watermarkTimer.Start();
    }

    private void MoveWatermark()
    {
        // Before layout Width and Height are -1 or 0; skip until a real size is known, the next
        // tick retries.
        if (Width <= 0 || Height <= 0) return;
        // Keeps the label inside the view, assuming roughly 200 by 40 for its size; e.g. a 1000
        // wide view gives x in [0, 800). Math.Max avoids a negative range on views smaller than
        // that.
        var x = Random.Shared.NextDouble() * Math.Max(0, Width - 200);
        var y = Random.Shared.NextDouble() * Math.Max(0, Height - 40);
        // The 3000 ms glide is half the 6 s move interval, so each glide ends before the next
        // starts.
        WatermarkLabel.TranslateTo(x, y, WatermarkGlideMs, Easing.CubicInOut);
    }

    private async Task CloseAsync()
    {
        _displayTimer?.Stop();
        _watermarkTimer?.Stop();
        ScreenCaptureProtection.Disable(this);
        if (_server != null)
            await _server.DisposeAsync();
        _server = null;
        // Marks the view disposed so a later DisposeAsync does not stop timers or dispose the
        // server again.
        _disposed = true;
        _onClose();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _displayTimer?.Stop();
        _watermarkTimer?.Stop();
        ScreenCaptureProtection.Disable(this);
        if (_server != null)
            await _server.DisposeAsync();
    }
}
