/*
 * Hosts an exam view full-screen, polls the display setup every two seconds, and covers the exam
 * with a blocking overlay once a display restriction or active screen sharing is found. The
 * constructor enables capture protection, subscribes to four events of the optional proctoring
 * monitor, and starts the poll. Warning, blocked and restored face-presence events are relayed to
 * the hosted exam view, and each snapshot event shows the captured image. Leaving or closing stops
 * the timer and disables protection. Only OnDisappearing unsubscribes from the monitor.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using WelriNix.Maui.Student.Services.Vision;
using WelriNix.Maui.Student.Components;
using WelriNix.Maui.Student.Pages.Sections;

namespace WelriNix.Maui.Student.Pages;

public partial class ExamPage : ContentPage
{
    // Standalone display policy: secondary displays are blocked and
    // active screen sharing is treated as a display violation.
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _displayCheckTimer;
    /// <summary>
    /// Set only by ShowBlock and never cleared, so a block lasts for the rest of the page's life.
    /// </summary>
    private bool _blocked;
    private readonly bool _allowSecondScreen;
    private readonly ProctoringMonitor? _proctoringMonitor;

    public ExamPage(
        int courseContentId,
        ProctoringMonitor? proctoringMonitor,
        Action<Guid>? onAttemptStarted = null,
        bool allowSecondScreen = false)
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);
        _allowSecondScreen = allowSecondScreen;

        ScreenCaptureProtection.Enable(this);

        _proctoringMonitor = proctoringMonitor;
        if (_proctoringMonitor is not null)
        {
            _proctoringMonitor.SnapshotCaptured += OnProctoringSnapshotCaptured;
            _proctoringMonitor.FacePresenceWarning += OnFacePresenceWarning;
            _proctoringMonitor.FacePresenceBlocked += OnFacePresenceBlocked;
            _proctoringMonitor.FacePresenceRestored += OnFacePresenceRestored;
        }

        ExamHost.Content = new ExamView(courseContentId, OnExamClosed, onAttemptStarted);
        StartDisplayWatch();
    }

    private void StartDisplayWatch()
    {
        _displayCheckTimer = Dispatcher.CreateTimer();
        _displayCheckTimer.Interval = TimeSpan.FromSeconds(2);
        _displayCheckTimer.Tick += (_, _) =>
        {
            // A tick already queued when ShowBlock ran would otherwise run the checks again.
            if (_blocked) return;
            var reason = GetBlockReason();
            if (reason is not null) ShowBlock(reason);
        };
        _displayCheckTimer.Start();
    }

    private string? GetBlockReason()
    {
        // The display restriction is checked first, so when both conditions hold only its message
        // is shown.
        var restriction = DisplayConfigurationCheck.GetDisplayRestrictionReason(_allowSecondScreen);
        if (restriction is not null) return restriction;

        if (ScreenShareDetection.IsScreenSharingActive())
            return "This exam can't be shown while screen sharing is active.";

        return null;
    }

    private void ShowBlock(string reason)
    {
        // Keeps ShowBlock idempotent, and dropping the timer ends polling for good.
        if (_blocked) return;
        _blocked = true;
        _displayCheckTimer?.Stop();
        _displayCheckTimer = null;
        DisplayBlockLabel.Text = reason;
        DisplayBlockOverlay.IsVisible = true;
    }

    /// <summary>
    /// Uses the same path as a normal exam close, so protection is disabled and the page is popped.
    /// </summary>
    private void OnBlockCloseTapped(object? sender, TappedEventArgs e)
    {
        OnExamClosed();
    }

    private void OnProctoringSnapshotCaptured(ImageSource snapshot)
    {
        ProctoringSnapshotImage.Source = snapshot;
        ProctoringSnapshotBorder.IsVisible = true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _displayCheckTimer?.Stop();
        _displayCheckTimer = null;
        (ExamHost.Content as ExamView)?.StopTimerOnLeave();
        ScreenCaptureProtection.Disable(this);
        // The monitor is passed in from outside, so its handlers must be removed here or it keeps
        // calling into this page.
        if (_proctoringMonitor is not null)
        {
            _proctoringMonitor.SnapshotCaptured -= OnProctoringSnapshotCaptured;
            _proctoringMonitor.FacePresenceWarning -= OnFacePresenceWarning;
            _proctoringMonitor.FacePresenceBlocked -= OnFacePresenceBlocked;
            _proctoringMonitor.FacePresenceRestored -= OnFacePresenceRestored;
        }
    }

    private void OnFacePresenceWarning(string reason)
    {
        // Each face-presence handler acts only when the host holds an ExamView and otherwise
        // ignores the event.
        if (ExamHost.Content is ExamView examView)
            examView.ShowProctoringWarning(reason);
    }

    private void OnFacePresenceBlocked(string reason)
    {
        if (ExamHost.Content is ExamView examView)
            examView.PauseForProctoring(reason);
    }

    private void OnFacePresenceRestored()
    {
        if (ExamHost.Content is ExamView examView)
            examView.ResumeAfterProctoring();
    }

    /// <summary>
    /// This is async void because it is handed to ExamView as a plain callback. Unsubscribing from
    /// the monitor is left to OnDisappearing, which the pop triggers.
    /// </summary>
    private async void OnExamClosed()
    {
        _displayCheckTimer?.Stop();
        _displayCheckTimer = null;
        ScreenCaptureProtection.Disable(this);
        await Navigation.PopAsync();
    }
}
