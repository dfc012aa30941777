/*
 * Checks the student's identity by downloading the enrolled reference photo, taking a live camera
 * photo, running face analysis on both and comparing their embeddings against a fixed percentage
 * threshold. The capture handler moves through these stages in order and updates the button label
 * at each one, so the student can see progress. The handler and the cancel handler share two
 * flags: one blocks overlapping attempts and the other records that the host has already been told
 * the outcome. Together they decide which handler disposes the vision service and ensure the
 * result callback fires at most once.
 */
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Vision;

namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// Overlay that checks the student's face against their enrolled reference photo before
/// proctored content is opened, and reports the outcome to the host through a callback.
/// </summary>
public partial class ProctoringVerificationView : ContentView
{
    /// <summary>
    /// Similarity scores are compared in the same percentage units that CompareEmbeddings returns.
    /// </summary>
    private const double MatchThresholdPercent = 45.0;

    private readonly FaceVisionService _vision = new();
    private readonly ProctoringApiService _proctoringApi = new();
    private readonly string _photoUrl;
    private readonly Action<bool> _onResult;
    /// <summary>
    /// True while an attempt is running, so repeated taps are ignored and Cancel leaves disposal to
    /// the running attempt.
    /// </summary>
    private bool _isCapturing;
    /// <summary>
    /// Set by Cancel once the host has received false, so a finishing attempt must not report a
    /// second result.
    /// </summary>
    private bool _closed;

    public ProctoringVerificationView(string photoUrl, Action<bool> onResult)
    {
        InitializeComponent();

        _photoUrl = photoUrl;
        _onResult = onResult;

        // On unsupported devices the view still opens, but shows why verification cannot run, and
        // taps do nothing.
        if (!_vision.IsSupported)
        {
            ShowStatus("Identity verification isn't available on this device yet — it currently only runs on Windows.", isError: true);
            CaptureButtonLabel.Text = "Not available";
        }
    }

    private async void OnCaptureTapped(object? sender, TappedEventArgs e)
    {
        // Re-entry guard: taps during any await in an attempt return here.
        if (_isCapturing || !_vision.IsSupported) return;
        _isCapturing = true;
        HideStatus();
        CaptureButtonLabel.Text = "Loading reference photo…";

        try
        {
            var (downloaded, downloadError, referencePath) =
                await _proctoringApi.DownloadReferencePhotoAsync(_photoUrl);
            if (!downloaded || referencePath == null)
            {
                ShowStatus(downloadError ?? "Couldn't load your reference photo. Please try again.", isError: true);
                return;
            }

            CaptureButtonLabel.Text = "Opening camera…";
            FileResult? liveCapture = await MediaPicker.Default.CapturePhotoAsync();
            // A null result means the camera was dismissed, so the attempt ends quietly and the
            // finally block resets the button.
            if (liveCapture == null) return;

            CaptureButtonLabel.Text = "Checking photo…";
            // A Guid in "N" format gives each attempt its own cache file, so earlier captures are
            // never overwritten.
            string localPath = Path.Combine(FileSystem.CacheDirectory, $"proctoring_verify_{Guid.NewGuid():N}.jpg");
            await using (Stream sourceStream = await liveCapture.OpenReadAsync())
            await using (FileStream localFileStream = File.Create(localPath))
                await sourceStream.CopyToAsync(localFileStream);

            // Only the live photo is analyzed with the Center angle. The reference photo uses the
            // service's default.
            FaceQualityResult liveResult = await _vision.AnalyzeAsync(localPath, FaceCaptureAngle.Center);
            if (!liveResult.Success || liveResult.Embedding == null)
            {
                ShowStatus(liveResult.FailureReason ?? "That photo didn't pass the quality check. Please try again.", isError: true);
                return;
            }

            CaptureButtonLabel.Text = "Comparing…";
            FaceQualityResult referenceResult = await _vision.AnalyzeAsync(referencePath);
            if (!referenceResult.Success || referenceResult.Embedding == null)
            {
                ShowStatus("Couldn't process your reference photo. Please contact support.", isError: true);
                return;
            }

            double similarity = FaceVisionService.CompareEmbeddings(liveResult.Embedding, referenceResult.Embedding);
            // The value shown is rounded by F0, so a score of 44.6 appears as "45% match, 45%
            // required" but still fails because 44.6 < 45.
            if (similarity < MatchThresholdPercent)
            {
                ShowStatus(
                    $"This face doesn't match the registered user for this account " +
                    $"({similarity:F0}% match, {MatchThresholdPercent:F0}% required). " +
                    $"Only the enrolled user can open this content.",
                    isError: true);
                CaptureButtonLabel.Text = "Verify Identity";
                // The pause leaves the mismatch message on screen, and the check after it stops a
                // second callback if Cancel ran meanwhile.
                await Task.Delay(2500);
                if (_closed) return;
                _isCapturing = false;
                _vision.Dispose();
                _onResult(false);
                return;
            }

            ShowStatus($"Identity verified ({similarity:F0}% match).", isError: false);
            await Task.Delay(1000);
            if (_closed) return;
            _vision.Dispose();
            _onResult(true);
        }
        catch (FeatureNotSupportedException)
        {
            ShowStatus("This device doesn't have a camera available.", isError: true);
        }
        catch (PermissionException)
        {
            ShowStatus("Camera permission is required to verify your identity.", isError: true);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "ProctoringVerification");
            ShowStatus("Something went wrong during verification. Please try again.", isError: true);
        }
        finally
        {
            // Runs on every exit path. If Cancel closed the view mid-attempt, disposal happens
            // here instead of in Cancel.
            _isCapturing = false;
            if (_closed) _vision.Dispose();
            if (CaptureButtonLabel.Text != "Not available")
                CaptureButtonLabel.Text = "Verify Identity";
        }
    }

    private void ShowStatus(string message, bool isError = true)
    {
        StatusLabel.Text = message;
        // The error and success states each use their own text, fill and stroke colours.
        StatusLabel.TextColor = isError ? Color.FromArgb("#9A6A2F") : Color.FromArgb("#1E7A4C");
        StatusBorder.BackgroundColor = isError ? Color.FromArgb("#FAF3E8") : Color.FromArgb("#E6F7EE");
        StatusBorder.Stroke = isError ? Color.FromArgb("#F0E0C4") : Color.FromArgb("#BEE8D1");
        StatusBorder.IsVisible = true;
    }

    private void HideStatus()
    {
        StatusBorder.IsVisible = false;
    }

    private void OnCancelTapped(object? sender, TappedEventArgs e)
    {
        if (_closed) return;
        _closed = true;
        // While an attempt is running, its finally block disposes the service once it sees
        // _closed.
        if (!_isCapturing) _vision.Dispose();
        _onResult(false);
    }
}
