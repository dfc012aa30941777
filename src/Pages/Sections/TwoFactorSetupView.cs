/*
 * Drives a three-step capture flow: each tap on the capture button takes a photo, copies it into
 * the app cache and hands it to the vision service for the current angle. A passing result stores
 * that angle's embedding and advances the angle from Center to Left to Right. Once all three
 * embeddings are held, FinishAsync packages them with the center photo, uploads them, stores the
 * signature locally, then disposes the vision service and closes. The _isCapturing flag and the
 * capture button label are shared by both paths and are reset in the tap handler's finally block.
 */
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Hybrid;
using WelriNix.Maui.Student.Services.Vision;

namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// Guides the student through three quick selfie captures to register their
/// face for two-factor verification. Each capture is checked for quality and
/// the right pose for the step before the next step unlocks. The resulting face
/// signature plus a center photo are saved through the existing
/// proctoring-identity endpoint.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TwoFactorSetupView : ContentView
{
    /// <summary>
    /// Owned by this view and disposed only when it closes, through cancel or a successful save, so
    /// retries after a failed save reuse it.
    /// </summary>
    readonly FaceVisionService _vision = new();
    readonly ProctoringApiService _proctoringApi = new();

    readonly Action _onClose;
    // Optional callback fired with the result of Finish(): true when the
    // registration is saved and the student is fully set up, false on a
    // save failure (the view stays open so they can retry).
    readonly Action<bool>? _onResult;

    /// <summary>
    /// Advances only on a passing capture and stays at Right after the third, so a retry after a
    /// failed save recaptures only the right pose and then saves again.
    /// </summary>
    FaceCaptureAngle _currentAngle = FaceCaptureAngle.Center;
    /// <summary>
    /// Each embedding stays null until its angle passes analysis; UpdateStep colors the dots from
    /// these, and the save starts only when all three are set.
    /// </summary>
    float[]? _centerEmbedding;
    float[]? _leftEmbedding;
    float[]? _rightEmbedding;
    /// <summary>
    /// Set only by the center step; FinishAsync sends this file as the portrait photo.
    /// </summary>
    string? _centerPhotoPath;
    /// <summary>
    /// Blocks re-entry while a capture, analysis or save is being awaited, since the async void
    /// handler can be tapped again mid-flight.
    /// </summary>
    bool _isCapturing;

    public TwoFactorSetupView(Action onClose, Action<bool>? onResult = null)
    {
        InitializeComponent();
        _onClose = onClose;
        _onResult = onResult;

        // The tap handler's finally block checks for this exact label text so that it never
        // restores Take Photo on an unsupported device.
        if (!_vision.IsSupported)
        {
            ShowStatus("Face verification setup isn't available on this device yet — it currently only runs on Windows.");
            CaptureButtonLabel.Text = "Not available";
        }

        UpdateStep();
    }

    void UpdateStep()
    {
        InstructionLabel.Text = _currentAngle switch
        {
            FaceCaptureAngle.Center => "Step 1 of 3 — Look straight at the camera.",
            FaceCaptureAngle.Left => "Step 2 of 3 — Turn your head to the left.",
            FaceCaptureAngle.Right => "Step 3 of 3 — Turn your head to the right.",
            _ => string.Empty,
        };

        // The dots reflect stored embeddings rather than the current angle, so a step's dot lights
        // only after its photo passes.
        SetDot(CenterDot, _centerEmbedding is not null);
        SetDot(LeftDot, _leftEmbedding is not null);
        SetDot(RightDot, _rightEmbedding is not null);
    }

    void SetDot(Border dot, bool complete)
    {
        // Theme colors are looked up by key in the application resources, and a missing key
        // throws.
        dot.BackgroundColor = complete
            ? (Color)Application.Current!.Resources["WelsatroGold"]
            : (Color)Application.Current!.Resources["WelsatroBorder"];
    }

    async void OnCaptureTapped(object? sender, TappedEventArgs e)
    {
        if (_isCapturing || !_vision.IsSupported)
            return;

        _isCapturing = true;
        HideStatus();
        CaptureButtonLabel.Text = "Opening camera…";

        try
        {
            var photo = await MediaPicker.Default.CapturePhotoAsync();
            // A null photo means the camera was dismissed; this return still runs the finally
            // block, so the flag and label are reset.
            if (photo is null)
                return;

            CaptureButtonLabel.Text = "Checking photo…";

            // The camera hands us a transient file — copy it somewhere we
            // own so the downstream service doesn't race with cleanup.
            var localPath = Path.Combine(FileSystem.CacheDirectory, $"2fa_{_currentAngle}_{Guid.NewGuid():N}.jpg");
            // Both streams close at the end of this block, before analysis opens the file by its
            // path.
            await using (var sourceStream = await photo.OpenReadAsync())
            await using (var localFileStream = File.Create(localPath))
            {
                await sourceStream.CopyToAsync(localFileStream);
            }

            var result = await _vision.AnalyzeAsync(localPath, _currentAngle);
            // On failure the angle does not advance, so the next tap retakes the same pose.
            if (!result.Success)
            {
                ShowStatus(result.FailureReason ?? "That photo didn't pass the quality check. Please take it again.");
                return;
            }

            switch (_currentAngle)
            {
                case FaceCaptureAngle.Center:
                    _centerEmbedding = result.Embedding;
                    _centerPhotoPath = localPath;
                    _currentAngle = FaceCaptureAngle.Left;
                    break;
                case FaceCaptureAngle.Left:
                    _leftEmbedding = result.Embedding;
                    _currentAngle = FaceCaptureAngle.Right;
                    break;
                case FaceCaptureAngle.Right:
                    _rightEmbedding = result.Embedding;
                    break;
            }

            UpdateStep();

            // The save is awaited inside this try, so _isCapturing stays set and blocks taps until
            // the save finishes.
            if (_centerEmbedding is not null && _leftEmbedding is not null && _rightEmbedding is not null)
                await FinishAsync();
        }
        catch (FeatureNotSupportedException)
        {
            ShowStatus("This device doesn't have a camera available.");
        }
        catch (PermissionException)
        {
            ShowStatus("Camera permission is required to set up face verification.");
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "TwoFactorCapture");
            ShowStatus("Something went wrong capturing that photo. Please try again.");
        }
        finally
        {
            _isCapturing = false;
            if (CaptureButtonLabel.Text != "Not available")
                CaptureButtonLabel.Text = "Take Photo";
        }
    }

    async Task FinishAsync()
    {
        CaptureButtonLabel.Text = "Saving…";
        ShowStatus("Saving your face verification…", isError: false);

        try
        {
            // The null-forgiving operators rely on the caller having checked that all three
            // embeddings are set.
            var signature = new FaceSignature
            {
                CreatedAt = DateTimeOffset.Now,
                CenterEmbedding = _centerEmbedding!,
                LeftEmbedding = _leftEmbedding!,
                RightEmbedding = _rightEmbedding!,
            };

            // JSON-serialized and then base64-encoded so the signature
            // travels as a plain string field.
            var signatureBase64 = Convert.ToBase64String(
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(signature));

            string? portraitPhoto = null;
            if (_centerPhotoPath is not null && File.Exists(_centerPhotoPath))
            {
                var bytes = await File.ReadAllBytesAsync(_centerPhotoPath);
                // Sent as a JPEG data URI; portraitPhoto stays null if the center file is gone.
                portraitPhoto = $"data:image/jpeg;base64,{Convert.ToBase64String(bytes)}";
            }

            // When the save fails, nothing is stored locally and the view stays open; the third
            // tuple element is ignored.
            var (ok, error, _) = await _proctoringApi.SaveProctoringIdentityAsync(signatureBase64, portraitPhoto);
            if (!ok)
            {
                ShowStatus(error ?? "Couldn't save your face verification. Please try again.");
                _onResult?.Invoke(false);
                CaptureButtonLabel.Text = "Take Photo";
                return;
            }

            // The local copy is written only after the server has accepted the signature.
            await new FaceSignatureStorageService().SaveAsync(signature);
            ShowStatus(error ?? "Face verification saved successfully.", isError: false);
            _onResult?.Invoke(true);
            // The pause keeps the success message visible before the view closes.
            await Task.Delay(1200);
            _vision.Dispose();
            _onClose();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "TwoFactorCapture");
            ShowStatus("Something went wrong saving your face verification. Please try again.");
            _onResult?.Invoke(false);
            CaptureButtonLabel.Text = "Take Photo";
        }
    }

    private void ShowStatus(string message, bool isError = true)
    {
        StatusLabel.Text = message;
        // isError picks between the warning and success palettes for text, background and stroke.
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
        // Closes without saving, whatever step the student has reached.
        _vision.Dispose();
        _onClose();
    }
}
