using System.IO;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using WelriNix.Maui.Student.Components;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// Support tab of the mobile home screen — "New Ticket" vs "My Tickets" panel pair
/// above a divider.
/// </summary>
public partial class SupportSection : ContentView
{
    /// <summary>
    /// Ticket categories offered in the category picker.
    /// </summary>
    private static readonly string[] Categories =
    [
        "Fee Payment",
        "Fees Structure Inquiry",
        "Technical Issue",
        "Timetable Inquiry",
        "Dues Clearance",
        "Examination Results",
        "Transport",
        "Account Issue",
        "General Inquiry",
        "Book IBA",
        "Others",
    ];

    private readonly SupportApiService _api = new SupportApiService();
    private readonly RegisterApiService _registerApi = new RegisterApiService();
    private const int MaxMessageLength = 1000;
    private const long MaxAttachmentBytes = 3 * 1024 * 1024L; // 3 MB

    private FileResult? _pickedFile;
    private bool _isSubmitting;

    // Set once `RecaptchaPublicDto` is resolved for this page (or still null while unresolved).
    private RecaptchaPublicDto? _recaptchaConfig;

    // Latest token from the new-ticket form's reCAPTCHA widget, retrieved from
    // `RecaptchaWebView.GetTokenAsync`.
    private string? _supportCaptchaToken;

    /// <summary>
    /// These are the two heights of the reCAPTCHA clip: the checkbox alone, and the checkbox with
    /// the challenge open.
    /// </summary>
    private const double SupportRecaptchaCheckboxHeight = 132d;
    private const double SupportRecaptchaChallengeHeight = 500d;

    private bool _myTicketsLoaded;
    private bool _isLoadingTickets;

    public SupportSection() : this(null) { }

    public SupportSection(AuthenticatedUser? user)
    {
        InitializeComponent();

        CategoryPicker.ItemsSource = Categories;
        MessageEditor.TextChanged += OnMessageTextChanged;

        if (user is not null)
        {
            NameEntry.Text = user.FullName;
            EmailEntry.Text = user.Email;
            PhoneEntry.Text = user.PhoneNumber;
        }

        SupportRecaptchaBridge.ChallengeStateChanged += OnSupportRecaptchaChallengeStateChanged;
        // The task is not awaited because a constructor cannot await. The widget starts hidden or
        // shown once the config call returns.
        LoadSupportRecaptchaAsync();
    }

    /// <summary>
    /// Grows/shrinks this tab's reserved reCAPTCHA slot as the widget's challenge flips open or
    /// closed. The layout change is dispatched onto the UI thread.
    /// </summary>
    private void OnSupportRecaptchaChallengeStateChanged(bool isOpen)
    {
        Dispatcher.Dispatch(() =>
        {
            // Challenge events can arrive off the UI thread, so the height change is dispatched
            // onto it.
            SupportRecaptchaClip.HeightRequest = isOpen ? SupportRecaptchaChallengeHeight : SupportRecaptchaCheckboxHeight;
        });
    }

    /// <summary>
    /// Loads the public reCAPTCHA configuration and shows the widget only when it is enabled
    /// for the contact form.
    /// </summary>
    private async Task LoadSupportRecaptchaAsync()
    {
        // The message part of the result is not used. Any failure simply hides the widget.
        var (success, _, dto) = await _registerApi.GetRecaptchaPublicConfigAsync();

        // The config is stored even on failure or when disabled. Submit checks EnableOnContactForm
        // on it, so a null or disabled config never requires a token.
        _recaptchaConfig = dto;
        _supportCaptchaToken = null;

        // The widget is shown only when the call succeeded, a site key is present and the
        // contact-form flag is on.
        if (!success || dto is null || string.IsNullOrWhiteSpace(dto.SiteKey) || !dto.EnableOnContactForm)
        {
            SupportRecaptchaSlot.IsVisible = false;
            return;
        }

        SupportRecaptchaSlot.IsVisible = true;
        // Always start from the checkbox-height layout — only grows once the challenge opens
        // via `ChallengeStateChanged`.
        SupportRecaptchaClip.HeightRequest = SupportRecaptchaCheckboxHeight;
        // The bridge is reset before a new token is requested, so a token from an earlier run is
        // never reused.
        SupportRecaptchaBridge.Reset();
        _ = RunSupportRecaptchaAsync(dto.SiteKey);
    }

    /// <summary>
    /// Fire-and-forget (`_ =`) — waits for the widget's token and reports a failure in the status area.
    /// </summary>
    private async Task RunSupportRecaptchaAsync(string siteKey)
    {
        try
        {
            // The token stays null until the widget produces one, and submit is blocked until then
            // when the check is enabled.
            _supportCaptchaToken = await SupportRecaptchaBridge.GetTokenAsync(siteKey);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "SupportRecaptcha");
            // Failures are only logged and reported in the status area, because nothing awaits
            // this task.
            ShowStatus("Couldn't load the verification check. Please restart the app and try again.");
        }
    }

    /// <summary>
    /// Enforces the 1000-character hard cap and updates the counter.
    /// </summary>
    private void OnMessageTextChanged(object? sender, TextChangedEventArgs e)
    {
        // NewTextValue can be null, so it falls back to an empty string, and the counter then
        // reads "0 / 1000".
        var text = e.NewTextValue ?? string.Empty;
        if (text.Length > MaxMessageLength)
        {
            text = text[..MaxMessageLength];
            // Setting Text raises TextChanged again with the cut value, which then updates the
            // counter. Returning here keeps the counter from being written twice.
            MessageEditor.Text = text; // re-enters this handler with the trimmed value
            return;
        }

        MessageCounterLabel.Text = $"{text.Length} / {MaxMessageLength}";
    }

    /// <summary>
    /// Picks a single attachment; it is uploaded in `OnSubmitTapped` before the ticket is sent.
    /// </summary>
    private async void OnAttachmentDropzoneTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // `FilePicker.PickAsync` with a per-platform file type filter.
            string[] iosTypes = ["public.image", "com.adobe.pdf", "com.microsoft.word.doc", "org.openxmlformats.wordprocessingml.document"];
            var fileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".png", ".jpg", ".jpeg", ".pdf", ".doc", ".docx" } },
                { DevicePlatform.Android, new[] { "image/png", "image/jpeg", "application/pdf", "application/msword", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" } },
                { DevicePlatform.iOS, new[] { "public.png", "public.jpeg", "com.adobe.pdf", "com.microsoft.word.doc", "org.openxmlformats.wordprocessingml.document" } },
                { DevicePlatform.MacCatalyst, iosTypes },
                { DevicePlatform.macOS, iosTypes },
            });

            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Select an attachment",
                FileTypes = fileTypes,
            });

            // A null result means the picker was cancelled, and any earlier selection is kept.
            if (result is null) return; // user cancelled

            // Client-side 3 MB size check.
            var fileInfo = new FileInfo(result.FullPath);
            // The size is checked only when the path resolves to an existing file. Otherwise the
            // file is accepted and left to the upload to judge. The limit is 3 * 1024 * 1024 =
            // 3,145,728 bytes.
            if (fileInfo.Exists && fileInfo.Length > MaxAttachmentBytes)
            {
                ShowStatus("That file is over 3 MB — please choose a smaller one.");
                return;
            }

            _pickedFile = result;
            AttachmentStatusLabel.Text = $"Selected: {result.FileName}";
            AttachmentStatusLabel.IsVisible = true;
            HideStatus();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "SupportSection.FilePicker");
            ShowStatus("Couldn't open the file picker.");
        }
    }

    /// <summary>
    /// Two-step submit: uploads `_pickedFile` first (if any) via
    /// `SupportApiService.UploadAttachmentAsync` to get a `fileUrl` back, then submits the whole
    /// ticket body. A failed upload aborts the whole submit and reports the API's own reason text.
    /// </summary>
    private async void OnSubmitTapped(object? sender, TappedEventArgs e)
    {
        // The guard drops repeat taps while a submit is running. The flag is cleared in the
        // finally block, so every early return after it is set leaves the form able to submit
        // again.
        if (_isSubmitting) return;

        HideStatus();
        SuccessBanner.IsVisible = false;

        if (string.IsNullOrWhiteSpace(NameEntry.Text)
            || string.IsNullOrWhiteSpace(EmailEntry.Text)
            || CategoryPicker.SelectedItem is null
            || string.IsNullOrWhiteSpace(MessageEditor.Text))
        {
            ShowStatus("Please fill in all required fields.");
            return;
        }

        // Whitespace is trimmed before the 20-character minimum is checked. For example, "   help
        // me please   " counts as 14 characters and is rejected.
        if (MessageEditor.Text.Trim().Length < 20)
        {
            ShowStatus("Please describe your issue in at least 20 characters.");
            return;
        }

        // The token is only required when the config enables the check on the contact form. While
        // the config is unresolved, _recaptchaConfig is null and submit is not blocked.
        if (_recaptchaConfig?.EnableOnContactForm == true && string.IsNullOrWhiteSpace(_supportCaptchaToken))
        {
            ShowStatus("Please complete the verification check above before submitting.");
            return;
        }

        // The flag is set only after validation passes. The validation returns above therefore
        // never leave the form stuck in "SUBMITTING…".
        _isSubmitting = true;
        SubmitButtonLabel.Text = "SUBMITTING…";

        try
        {
            string? attachmentUrl = null;
            string? attachmentFileName = null;
            long? attachmentSizeBytes = null;

            if (_pickedFile is not null)
            {
                // The stream stays open until the end of this try block, which covers both the
                // upload and the ticket submit.
                using var stream = await _pickedFile.OpenReadAsync();
                var mimeType = NormalizeMimeType(_pickedFile.ContentType, _pickedFile.FileName);
                var upload = await _api.UploadAttachmentAsync(_pickedFile.FileName, stream, mimeType);

                if (!upload.Success)
                {
                    ShowStatus(upload.Message ?? "Couldn't upload the attachment.");
                    return;
                }

                // A successful upload with no Data still lets the ticket go out, with a null URL
                // and size. The file name then falls back to the picked file's name.
                attachmentUrl = upload.Data?.Url;
                attachmentFileName = upload.Data?.FileName ?? _pickedFile.FileName;
                attachmentSizeBytes = upload.Data?.SizeBytes;
            }

            var request = new CreateSupportTicketRequest
            {
                Name = NameEntry.Text.Trim(),
                Email = EmailEntry.Text.Trim(),
                Phone = string.IsNullOrWhiteSpace(PhoneEntry.Text) ? null : PhoneEntry.Text.Trim(),
                Category = CategoryPicker.SelectedItem?.ToString() ?? string.Empty,
                Message = MessageEditor.Text.Trim(),
                AttachmentUrl = attachmentUrl,
                AttachmentFileName = attachmentFileName,
                AttachmentSizeBytes = attachmentSizeBytes,
                CaptchaToken = _supportCaptchaToken ?? string.Empty,
            };

            var result = await _api.SubmitTicketAsync(request);

            if (!result.Success)
            {
                ShowStatus(result.Message ?? "Couldn't submit the ticket. Please try again.");

                // A spent token must not be reused — reset the widget for the next attempt.
                if (_recaptchaConfig?.EnableOnContactForm == true && !string.IsNullOrWhiteSpace(_recaptchaConfig.SiteKey))
                {
                    // The slot shrinks back to checkbox height here because the challenge may have
                    // been left open.
                    SupportRecaptchaClip.HeightRequest = SupportRecaptchaCheckboxHeight;
                    SupportRecaptchaBridge.Reset();
                    _supportCaptchaToken = null;
                    _ = RunSupportRecaptchaAsync(_recaptchaConfig.SiteKey);
                }
                return;
            }

            var ticketNumber = string.IsNullOrWhiteSpace(result.Data?.TicketNumber)
                ? "your ticket"
                : result.Data!.TicketNumber;
            SuccessMessageLabel.Text = $"Your ticket {ticketNumber} has been submitted! We'll get back to you within 24 hours.";
            SuccessBanner.IsVisible = true;
            // Clearing the flag makes the next My Tickets tap reload the list, so the new ticket
            // appears in it.
            _myTicketsLoaded = false; // force a fresh load next time the student opens My Tickets

            // Clear the form back out on success.
            MessageEditor.Text = string.Empty;
            CategoryPicker.SelectedItem = null;
            _pickedFile = null;
            AttachmentStatusLabel.IsVisible = false;

            // The consumed token is discarded and the widget reset after a successful submit too.
            if (_recaptchaConfig?.EnableOnContactForm == true && !string.IsNullOrWhiteSpace(_recaptchaConfig.SiteKey))
            {
                SupportRecaptchaClip.HeightRequest = SupportRecaptchaCheckboxHeight;
                SupportRecaptchaBridge.Reset();
                _supportCaptchaToken = null;
                _ = RunSupportRecaptchaAsync(_recaptchaConfig.SiteKey);
            }
        }
        finally
        {
            _isSubmitting = false;
            SubmitButtonLabel.Text = "SUBMIT TICKET";
        }
    }

    private void ShowStatus(string message)
    {
        StatusLabel.Text = message;
        StatusBorder.IsVisible = true;
    }

    private void HideStatus() => StatusBorder.IsVisible = false;

    /// <summary>
    /// Uses the reported MIME type when it looks valid; otherwise derives it from the
    /// picked file's extension.
    /// </summary>
    private static string NormalizeMimeType(string? raw, string fileName)
    {
        // Any value containing '/' is trusted as a MIME type. Otherwise the extension decides the
        // type, so "Report.PDF" becomes "application/pdf". An unknown or missing extension maps to
        // application/octet-stream.
        if (!string.IsNullOrWhiteSpace(raw) && raw.Contains('/')) return raw;

        var ext = Path.GetExtension(fileName)?.TrimStart('.').ToLowerInvariant() ?? string.Empty;
        return ext switch
        {
            "png" => "image/png",
            "jpg" or "jpeg" => "image/jpeg",
            "gif" => "image/gif",
            "webp" => "image/webp",
            "bmp" => "image/bmp",
            "pdf" => "application/pdf",
            "doc" => "application/msword",
            "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            _ => "application/octet-stream",
        };
    }

    private void OnNewTicketTabTapped(object? sender, TappedEventArgs e) => SetTab(showMyTickets: false);

    private async void OnMyTicketsTabTapped(object? sender, TappedEventArgs e)
    {
        SetTab(showMyTickets: true);
        // Switching tabs loads only once per successful load. The Refresh button always reloads.
        if (!_myTicketsLoaded) await LoadMyTicketsAsync();
    }

    private async void OnRefreshTicketsTapped(object? sender, TappedEventArgs e) => await LoadMyTicketsAsync();

    // The active tab swaps to the gold fill + white label; the inactive one falls back to a plain white fill.
    private void SetTab(bool showMyTickets)
    {
        MyTicketsPanel.IsVisible = showMyTickets;
        TicketFormBlock.IsVisible = !showMyTickets;
        FormDivider.IsVisible = !showMyTickets;

        // These colours are read from the application resources each time. Application.Current and
        // the three keys must exist, or this line throws.
        NewTicketTab.BackgroundColor = showMyTickets ? (Color)Application.Current!.Resources["WelsatroWhite"] : (Color)Application.Current!.Resources["WelsatroGold"];
        NewTicketTabLabel.TextColor = showMyTickets ? (Color)Application.Current!.Resources["WelsatroInk"] : (Color)Application.Current!.Resources["WelsatroWhite"];
        MyTicketsTab.BackgroundColor = showMyTickets ? (Color)Application.Current!.Resources["WelsatroGold"] : (Color)Application.Current!.Resources["WelsatroWhite"];
        MyTicketsTabLabel.TextColor = showMyTickets ? (Color)Application.Current!.Resources["WelsatroWhite"] : (Color)Application.Current!.Resources["WelsatroInk"];
    }

    /// <summary>
    /// Loads the signed-in student's own tickets into the My Tickets list, with offline,
    /// error and empty states.
    /// </summary>
    private async Task LoadMyTicketsAsync()
    {
        // Overlapping loads are dropped rather than queued, so a tap during a load does nothing.
        if (_isLoadingTickets)
        {
            return;
        }

        _isLoadingTickets = true;
        SetRefreshButtonBusy(true);

        try
        {
            MyTicketsLoading.IsVisible = true;
            MyTicketsEmpty.IsVisible = false;
            // Old cards are cleared before the offline check, so the offline message is never
            // shown next to stale tickets.
            MyTicketsList.Children.Clear();

            // Only full Internet access counts as online. Constrained or local-only access shows
            // the offline message.
            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {
                MyTicketsLoading.IsVisible = false;
                MyTicketsEmpty.Text = "You're offline. Your tickets are available when you're connected.";
                MyTicketsEmpty.IsVisible = true;
                return;
            }

            var result = await _api.GetMyTicketsAsync();
            MyTicketsLoading.IsVisible = false;

            if (!result.Success || result.Data is null)
            {
                MyTicketsEmpty.Text = result.Message ?? "Couldn't load your tickets. Please try again.";
                MyTicketsEmpty.IsVisible = true;
                return;
            }

            // The loaded flag is set only after a successful response, so failures and offline
            // attempts are retried on the next tab switch.
            _myTicketsLoaded = true;

            if (result.Data.Count == 0)
            {
                MyTicketsEmpty.Text = "You haven't raised any tickets yet.";
                MyTicketsEmpty.IsVisible = true;
                return;
            }

            foreach (var ticket in result.Data)
            {
                MyTicketsList.Children.Add(BuildTicketCard(ticket));
            }
        }
        finally
        {
            _isLoadingTickets = false;
            SetRefreshButtonBusy(false);
        }
    }

    /// <summary>
    /// Disables and dims the refresh button while tickets are loading.
    /// </summary>
    private void SetRefreshButtonBusy(bool busy)
    {
        // This null check covers the case where the named elements have not been created, for
        // example if this is called before InitializeComponent.
        if (RefreshTicketsButton is null)
        {
            return;
        }

        RefreshTicketsButton.IsEnabled = !busy;
        RefreshTicketsButton.Opacity = busy ? 0.5 : 1.0;
        if (RefreshTicketsLabel is not null)
        {
            RefreshTicketsLabel.Text = busy ? "Refreshing…" : "Refresh";
        }
    }
}
