/*
 * Shows a PDF in an embedded web view while guarding it. The constructor turns on capture
 * protection, can start a watermark that glides to a random spot every six seconds, starts
 * loading, and starts a two-second display check. Loading resolves the source to a local file,
 * downloading http and https URLs into the cache, then asks PdfLocalServer for a URL and points
 * the web view at it. Blocking and closing set the _blocked and _closed flags, and LoadAsync
 * rechecks them after each await so that a close or block during loading stops it.
 */
using Microsoft.Maui.Dispatching;
using WelriNix.Maui.Student.Services.Offline;
using WelriNix.Maui.Student.Services.Vision;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class PdfViewerView : ContentView
{
    private readonly Action _onClose;
    private readonly bool _allowSecondScreen;
    private readonly string? _watermarkText;
    private IDispatcherTimer? _displayCheckTimer;
    private IDispatcherTimer? _watermarkMoveTimer;
    /// <summary>
    /// Once set, nothing clears this flag, so a blocked view stays blocked until it is closed.
    /// </summary>
    private bool _blocked;
    /// <summary>
    /// Only OnCloseTapped sets this flag; LoadAsync reads it to clean up what it gets after a
    /// close.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// The glide takes half the six-second interval, so each glide ends before the next one starts.
    /// </summary>
    private const uint WatermarkGlideDurationMs = 3000;
    private static readonly TimeSpan WatermarkMoveInterval = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Must be handed back through PdfLocalServer.Release, which Cleanup does.
    /// </summary>
    private string? _serveUrl;
    /// <summary>
    /// Set only for downloaded files, so Cleanup never deletes a local file the caller passed in.
    /// </summary>
    private string? _tempDownloadedPath;

    public PdfViewerView(string pdfUrl, Action onClose, bool allowSecondScreen = false, string? watermarkText = null)
    {
        InitializeComponent();

        _onClose = onClose;
        _allowSecondScreen = allowSecondScreen;
        _watermarkText = watermarkText;

        ScreenCaptureProtection.Enable(this);

        PdfWebView.Navigated += OnNavigated;

        if (!string.IsNullOrWhiteSpace(_watermarkText))
        {
            StartMovingWatermark(_watermarkText);
        }

        // Not awaited, so the constructor returns while loading runs; LoadAsync catches its own
        // exceptions.
        LoadAsync(pdfUrl);
        StartDisplayWatch();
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

    private void MoveWatermarkToRandomPosition()
    {
        // Before layout the size is not yet positive, so the first move is skipped and the next
        // timer tick tries again.
        if (Width <= 0 || Height <= 0)
        {
            return;
        }

        // The 180 and 40 margins keep the label on screen. For example, a width of 400 places x in
        // the range 0 to 220, and a view narrower than 180 pins the label to the left edge.
        var maxX = Math.Max(0, Width - 180);
        var maxY = Math.Max(0, Height - 40);

        var x = Random.Shared.NextDouble() * maxX;
        var y = Random.Shared.NextDouble() * maxY;

        WatermarkLabel.TranslateTo(x, y, WatermarkGlideDurationMs, Easing.SinInOut);
    }

    private async Task LoadAsync(string pdfUrl)
    {
        try
        {
            // Checked before any download so that a restricted display wastes no network or disk
            // work.
            string? alreadyBlockedReason = GetBlockReason();
            if (alreadyBlockedReason is not null)
            {
                Block(alreadyBlockedReason);
                return;
            }

            string localPath;

            if (IsRemoteUrl(pdfUrl))
            {
                await Dispatcher.DispatchAsync(() => SetLoading("Downloading document…"));
                localPath = await DownloadToTempAsync(pdfUrl);
                _tempDownloadedPath = localPath;
            }
            else
            {
                // A file: URI is turned into a path, and any other string is used as a path
                // directly.
                localPath = pdfUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                    ? new Uri(pdfUrl).LocalPath
                    : pdfUrl;

                if (!File.Exists(localPath))
                {
                    await Dispatcher.DispatchAsync(() =>
                        SetLoading("This document isn't available offline. Please download it again."));
                    return;
                }
            }

            // The user may have closed the view during the download, after close's Cleanup had
            // already run, so the new temp file is deleted here.
            if (_closed)
            {
                Cleanup();
                return;
            }
            // A block during the download stops here, and the temp file stays until close.
            if (_blocked)
            {
                return;
            }

            var serveUrl = await PdfLocalServer.GetUrlAsync(localPath);
            _serveUrl = serveUrl;
            // A URL obtained after a close was never seen by close's Cleanup, so it is released
            // here.
            if (_closed)
            {
                Cleanup();
                return;
            }

            await Dispatcher.DispatchAsync(() =>
            {
                // Checked again on the UI thread because the timer may block the view after the
                // server call; otherwise the PDF would replace the blank page.
                if (_blocked)
                {
                    return;
                }
                SetLoading("Opening document…");
                PdfWebView.Source = serveUrl;
            });
        }
        catch (Exception)
        {
            await Dispatcher.DispatchAsync(() =>
                SetLoading("Couldn't load this document. Check your connection and try again."));
        }
    }

    private void StartDisplayWatch()
    {
        _displayCheckTimer = Dispatcher.CreateTimer();
        _displayCheckTimer.Interval = TimeSpan.FromSeconds(2);
        // Stops checking after the first block; Block also stops this timer.
        _displayCheckTimer.Tick += (_, _) =>
        {
            if (_blocked)
            {
                return;
            }
            var reason = GetBlockReason();
            if (reason is not null)
            {
                Block(reason);
            }
        };
        _displayCheckTimer.Start();
    }

    /// <summary>
    /// The display restriction is checked first, so its message wins when both conditions hold.
    /// </summary>
    private string? GetBlockReason()
    {
        var restrictionReason = DisplayConfigurationCheck.GetDisplayRestrictionReason(_allowSecondScreen);
        if (restrictionReason is not null)
        {
            return restrictionReason;
        }

        if (ScreenShareDetection.IsScreenSharingActive())
        {
            return "This document can't be shown while screen sharing is active.";
        }

        return null;
    }

    private void Block(string reason)
    {
        // Keeps Block to a single run, whether it comes from the load or from the timer.
        if (_blocked)
        {
            return;
        }
        _blocked = true;

        _displayCheckTimer?.Stop();
        _displayCheckTimer = null;

        _watermarkMoveTimer?.Stop();
        _watermarkMoveTimer = null;
        WatermarkLabel.IsVisible = false;

        try
        {
            // Failures here are ignored so that the reason overlay is still shown.
            PdfWebView.Source = "about:blank";
        }
        catch (Exception)
        {
        }

        PdfWebView.IsVisible = false;
        LoadingSpinner.IsVisible = false;
        LoadingLabel.Text = reason;
        LoadingOverlay.IsVisible = true;
    }

    private async Task<string> DownloadToTempAsync(string pdfStreamUrl)
    {
        // A new GUID per download keeps concurrent viewers from sharing a file.
        var localPath = Path.Combine(FileSystem.CacheDirectory, $"pdfview_{Guid.NewGuid():N}.pdf");

        using var httpClient = new HttpClient();
        using var response = await httpClient.GetAsync(pdfStreamUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // -1 when the server sends no length, so no percentage is shown and the first message
        // stays.
        var totalBytes = response.Content.Headers.ContentLength ?? -1;

        await using var source = await response.Content.ReadAsStreamAsync();
        await using var file = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[81920];
        long readTotal = 0;
        int lastShownPercent = -1;
        int read;

        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read));
            readTotal += read;

            if (totalBytes > 0)
            {
                // For example, 40,960 of 163,840 bytes gives 25. The UI is updated only when this
                // whole number changes, about 101 times at most.
                int percent = (int)(100.0 * readTotal / totalBytes);
                if (percent != lastShownPercent)
                {
                    lastShownPercent = percent;
                    await Dispatcher.DispatchAsync(() => SetLoading($"Downloading document… {percent}%"));
                }
            }
        }

        return localPath;
    }

    private static bool IsRemoteUrl(string url)
    {
        return url.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
    }

    private void SetLoading(string text)
    {
        LoadingLabel.Text = text;
        LoadingOverlay.IsVisible = true;
    }

    private void OnNavigated(object? sender, WebNavigatedEventArgs e)
    {
        // After a block, the overlay must keep showing the reason rather than the page.
        if (_blocked)
        {
            return;
        }
        LoadingOverlay.IsVisible = false;
    }

    private void OnCloseTapped(object? sender, TappedEventArgs e)
    {
        ScreenCaptureProtection.Disable(this);
        _displayCheckTimer?.Stop();
        _displayCheckTimer = null;
        _watermarkMoveTimer?.Stop();
        _watermarkMoveTimer = null;
        // Set before Cleanup so that a LoadAsync still running releases whatever it gets after
        // this point.
        _closed = true;
        Cleanup();
        _onClose();
    }

    /// <summary>
    /// Each field is cleared after release, so a second call does nothing. Delete failures are
    /// ignored, and the path is dropped anyway.
    /// </summary>
    private void Cleanup()
    {
        if (!string.IsNullOrEmpty(_serveUrl))
        {
            PdfLocalServer.Release(_serveUrl);
            _serveUrl = null;
        }

        if (!string.IsNullOrEmpty(_tempDownloadedPath))
        {
            try
            {
                if (File.Exists(_tempDownloadedPath))
                {
                    File.Delete(_tempDownloadedPath);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _tempDownloadedPath = null;
            }
        }
    }
}
