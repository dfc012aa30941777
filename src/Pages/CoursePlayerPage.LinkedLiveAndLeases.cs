/*
 * Runs the course player's alternative live sessions, video lease errors and lease heartbeats. A
 * linked Zoom session passes display and screen-sharing checks first. It then joins through the
 * in-app SDK, or opens its link in another app when the SDK or a meeting number is missing. A
 * linked YouTube session opens in LiveWebPlayerPage when a video id can be parsed, and as an
 * outside link otherwise. A lease error can fill the device-blocked panel; tapping "Yes, watch
 * here" there force-releases the lease and replays the content held in _pendingBlockedContent and
 * _pendingBlockedRow. While a lease is active, a 60-second dispatcher timer sends heartbeats, and
 * ShowThumbnail returns the right pane to its idle state.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using WelriNix.Maui.Student.Pages.Sections;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using WelriNix.Maui.Student.Services.Vision;
using WelriNix.Maui.Student.Services.Zoom;
using Microsoft.Maui.ApplicationModel;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage
{
    /// <summary>
    /// The checks run in order: display restriction, then screen sharing, then SDK join. Any of
    /// them can end the call with a right-pane error. Every exception is logged and replaced by one
    /// generic message.
    /// </summary>
    private async Task JoinLinkedZoomFromCourseAsync(StudentLiveSessionDto linked)
    {
        try
        {
            // A non-null reason, which depends on _allowCasting, blocks the join, and that reason
            // text is shown to the user.
            var displayReason = DisplayConfigurationCheck.GetDisplayRestrictionReason(_allowCasting);
            if (displayReason is not null)
            {
                ShowRightError(displayReason);
                return;
            }

            if (ScreenShareDetection.IsScreenSharingActive())
            {
                ShowRightError("This live session can't be joined while screen sharing is active.");
                return;
            }

            // The Zoom service comes from the app's service container and may be null; a null
            // service sends the flow to the outside-link branch below.
            var zoom = Microsoft.Maui.IPlatformApplication.Current?.Services?.GetService(typeof(IZoomService)) as IZoomService;
            // An explicit ZoomMeetingId wins; otherwise the number is parsed from ZoomJoinUrl, or
            // from JoinUrl when that is null.
            var meetingNumber = !string.IsNullOrWhiteSpace(linked.ZoomMeetingId)
                ? linked.ZoomMeetingId
                : ExtractZoomMeetingNumber(linked.ZoomJoinUrl ?? linked.JoinUrl);
            // The password falls back from ZoomMeetingPassword to JoinPasscode and then to an
            // empty string, so it is never null.
            var password = linked.ZoomMeetingPassword ?? linked.JoinPasscode ?? string.Empty;
            var joinUrl = linked.ZoomJoinUrl ?? linked.JoinUrl;

            // Without an SDK or a meeting number, the link opens in another app. The join is then
            // reported to the server without being awaited, so a failed report goes unseen here.
            if (zoom is null || string.IsNullOrWhiteSpace(meetingNumber))
            {
                if (!string.IsNullOrWhiteSpace(joinUrl))
                {
                    await Launcher.OpenAsync(joinUrl);
                    _ = new LiveSessionApiService().ZoomJoinAsync(linked.LiveSessionId);
                    return;
                }

                ShowRightError("The alternative Zoom session has no valid meeting link. Please contact the admin.");
                return;
            }

            // Null means no usable SDK key and token pair. Item1 and Item2 are passed to InitAsync
            // in that order.
            var creds = await ZoomCredentials.ResolveAsync(linked.SdkKey, linked.SdkJwt);
            if (creds is null)
            {
                ShowRightError(ZoomResult.DescribeFor(ZoomJoinOutcome.MissingCredentials));
                return;
            }

            var init = await zoom.InitAsync(creds.Value.Item1, creds.Value.Item2);
            if (!init.Success)
            {
                ShowRightError(init.Message ?? ZoomResult.DescribeFor(init.Outcome));
                return;
            }

            // The handler detaches itself on the first MeetingEnded. leaveFired keeps the leave
            // call to one per join. onEnded is declared as null first so the lambda can refer to
            // itself when it unsubscribes.
            var linkedId = linked.LiveSessionId;
            var leaveApi = new LiveSessionApiService();
            var leaveFired = false;
            Action? onEnded = null;
            onEnded = () =>
            {
                zoom.MeetingEnded -= onEnded!;
                onEnded = null;
                if (!leaveFired)
                {
                    leaveFired = true;
                    leaveApi.ZoomLeaveAsync(linkedId);
                }
            };
            zoom.MeetingEnded += onEnded;
            // The seat join starts before JoinMeetingAsync and is not awaited. Its task is kept so
            // the failure path can chain the leave after it.
            var seat = leaveApi.ZoomJoinAsync(linkedId);

            var authUser = await AuthUserCache.LoadAsync();
            // The cached full name is trimmed, and "Student" is used when the name is null or
            // blank.
            var displayName = string.IsNullOrWhiteSpace(authUser?.FullName) ? "Student" : authUser!.FullName!.Trim();
            var join = await zoom.JoinMeetingAsync(meetingNumber, password, displayName, linked.ZoomJoinUrl ?? linked.JoinUrl ?? string.Empty, _allowCasting);
            if (!join.Success)
            {
                // On a failed join the handler is detached so a later MeetingEnded from another
                // meeting cannot send a leave for this session; the seat is given back once its
                // join call is done.
                zoom.MeetingEnded -= onEnded;
                _ = seat.ContinueWith(_ => leaveApi.ZoomLeaveAsync(linkedId));
                ShowRightError(join.Message ?? ZoomResult.DescribeFor(join.Outcome));
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "CoursePlayerPage.JoinLinkedZoom");
            ShowRightError("Couldn't open the alternative Zoom session. Please contact the admin.");
        }
    }

    /// <summary>
    /// If no video id can be parsed, a non-blank URL opens outside the app; otherwise the page
    /// shows an error. With an id, the join is reported without awaiting and the watermark is
    /// resolved. LiveWebPlayerPage is then pushed with the id, the title (or "Live session"), the
    /// URL, _allowCasting and the watermark text.
    /// </summary>
    private async Task OpenLinkedYouTubeFromCourseAsync(StudentLiveSessionDto linked)
    {
        try
        {
            // YouTubeWatchUrl is preferred, with JoinUrl as the fallback; either may be null, and
            // ExtractYouTubeVideoId accepts null.
            var youTubeUrl = linked.YouTubeWatchUrl ?? linked.JoinUrl;
            var videoId = ExtractYouTubeVideoId(youTubeUrl);
            // Device info is computed once and sent with both join reports below.
            var deviceInfo = SafeDeviceInfo();

            if (string.IsNullOrWhiteSpace(videoId))
            {
                if (!string.IsNullOrWhiteSpace(youTubeUrl))
                {
                    await Launcher.OpenAsync(youTubeUrl);
                    _ = new LiveSessionApiService().YouTubeJoinAsync(linked.LiveSessionId, deviceInfo);
                    return;
                }

                ShowRightError("The alternative YouTube session has no valid link. Please contact the admin.");
                return;
            }

            // The watermark text is resolved before navigation so the player page receives it at
            // construction.
            var watermarkText = await WatermarkResolver.ResolveAsync(_watermarkEnabled, _watermarkToken);
            _ = new LiveSessionApiService().YouTubeJoinAsync(linked.LiveSessionId, deviceInfo);
            await Navigation.PushAsync(new LiveWebPlayerPage(
                linked.LiveSessionId,
                videoId,
                linked.Title ?? "Live session",
                youTubeUrl,
                _allowCasting,
                watermarkText));
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "CoursePlayerPage.OpenLinkedYouTube");
            ShowRightError("Couldn't open the alternative YouTube session. Please contact the admin.");
        }
    }

    /// <summary>
    /// Returns the platform name and OS version string joined by a space. Any exception from
    /// DeviceInfo gives null instead.
    /// </summary>
    private static string? SafeDeviceInfo()
    {
        try { return $"{DeviceInfo.Platform} {DeviceInfo.VersionString}"; }
        catch { return null; }
    }

    private static string? ExtractYouTubeVideoId(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var host = uri.Host.Replace("www.", string.Empty, StringComparison.OrdinalIgnoreCase);
        string? candidate = null;
        if (host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase))
        {
            candidate = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }
        else if (host.Contains("youtube", StringComparison.OrdinalIgnoreCase))
        {
            var parts = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // "live", "embed" or "shorts" must be followed by a segment; "/embed" alone falls
            // through to the query search.
            if (parts.Length >= 2 && (parts[0].Equals("live", StringComparison.OrdinalIgnoreCase)
                || parts[0].Equals("embed", StringComparison.OrdinalIgnoreCase)
                || parts[0].Equals("shorts", StringComparison.OrdinalIgnoreCase)))
            {
                candidate = parts[1];
            }
            else
            {
                // Only the first "v" parameter counts, and its value is URL-unescaped. Pairs
                // without "=" are skipped.
                foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('=', 2);
                    if (kv.Length == 2 && kv[0].Equals("v", StringComparison.OrdinalIgnoreCase))
                    {
                        candidate = Uri.UnescapeDataString(kv[1]);
                        break;
                    }
                }
            }
        }

        if (string.IsNullOrWhiteSpace(candidate))
        {
            return null;
        }

        // Anything after a '?', '&' or '/' left in the value is dropped. An id must then be 8 to
        // 20 chars inclusive, so "abc" gives null and the caller falls back to opening the raw
        // URL.
        candidate = candidate.Split('?', '&', '/')[0];
        return candidate.Length is >= 8 and <= 20 ? candidate : null;
    }

    /// <summary>
    /// The meeting number is the first all-digit path segment of a Zoom link, so
    /// "https://zoom.us/j/123456789?pwd=abc" and ".../wc/join/123456789" give "123456789"; null when
    /// the link has none.
    /// </summary>
    private static string? ExtractZoomMeetingNumber(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // The host and query are not searched, so a link such as ".../my/name" with no all-digit
        // segment gives null. The caller then opens the link outside the app.
        return uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(s => s.All(char.IsAsciiDigit));
    }

    /// <summary>
    /// A "device_mismatch_contact_support" reason (case-insensitive) ends at once with the server
    /// message or a default. Otherwise lease status is fetched, and the blocked panel is shown only
    /// for an unbound device with full slots or with another active lease. Every other case,
    /// including unavailable status or a bound device, shows the generic error.
    /// </summary>
    private async Task HandleVodLeaseErrorAsync(VodAcquireResult result)
    {
        if (string.Equals(result.Reason, "device_mismatch_contact_support", StringComparison.OrdinalIgnoreCase))
        {
            ShowRightError(result.Message ?? "This course is locked to a different device. Please contact support to move your access.");
            return;
        }

        var (available, _, status) = await _leaseService.GetLeaseStatusAsync(_accessId);
        if (available && status is not null)
        {
            // MaxDevices of zero or less disables the slot count, so only an active lease can
            // block then. With MaxDevices 2 and BoundDeviceCount 2, an unbound device is blocked.
            var limitedMode = status.MaxDevices > 0;
            if (!status.IsCurrentDeviceBound)
            {
                var deviceSlotsFull = limitedMode && status.BoundDeviceCount >= status.MaxDevices;
                var someoneElsePlaying = status.ActiveLease is not null;
                if (deviceSlotsFull || someoneElsePlaying)
                {
                    ShowDeviceBlockedError(status);
                    return;
                }
            }
        }

        ShowRightError(result.Message ?? "Couldn't load this video.");
    }

    /// <summary>
    /// Only visibility changes here; hosted player, PDF and exam content stay assigned, unlike in
    /// ShowThumbnail.
    /// </summary>
    private void ShowRightError(string message)
    {
        ThumbnailView.IsVisible = false;
        RightLoadingView.IsVisible = false;
        DeviceBlockedScrollView.IsVisible = false;
        PlayerHost.IsVisible = false;
        PdfViewerHost.IsVisible = false;
        ExamHost.IsVisible = false;
        ScormHost.IsVisible = false;
        RightErrorLabel.Text = message;
        RightErrorView.IsVisible = true;
    }

    /// <summary>
    /// The panel is rebuilt from scratch on every call. When slots are full, it lists the bound
    /// devices. Otherwise it explains where the course is active, either as single-device text or
    /// with an optional take-over prompt when the lease can be force-released. A Close link is
    /// always added last.
    /// </summary>
    private void ShowDeviceBlockedError(DeviceLockStatusDto status)
    {
        ThumbnailView.IsVisible = false;
        RightLoadingView.IsVisible = false;
        RightErrorView.IsVisible = false;
        PlayerHost.IsVisible = false;
        PdfViewerHost.IsVisible = false;
        ExamHost.IsVisible = false;
        ScormHost.IsVisible = false;

        DeviceBlockedContainer.Children.Clear();

        var ink = (Color)Application.Current!.Resources["WelsatroInk"];
        var mutedText = (Color)Application.Current.Resources["WelsatroGray500"];
        // This repeats the slot test from HandleVodLeaseErrorAsync; when it is false, the panel
        // assumes another device holds the active lease.
        var deviceSlotsFull = status.MaxDevices > 0 && status.BoundDeviceCount >= status.MaxDevices && !status.IsCurrentDeviceBound;
        // _deviceLockingType is compared with "Single" ignoring case; any other value, including
        // null, uses the take-over layout.
        var singleDeviceLock = string.Equals(_deviceLockingType, "Single", StringComparison.OrdinalIgnoreCase);

        if (deviceSlotsFull)
        {
            DeviceBlockedContainer.Children.Add(new Label
            {
                Text = $"This course is linked to {status.MaxDevices} device(s). To play on this one instead, please contact your admin or faculty to remove one of the devices below.",
                FontSize = 14,
                TextColor = ink,
                HorizontalTextAlignment = TextAlignment.Center
            });

            foreach (var device in status.BoundDevices)
            {
                DeviceBlockedContainer.Children.Add(BuildBoundDeviceRow(device));
            }
        }
        else
        {
            // The active device is found by matching the lease's DeviceId among the bound devices.
            // With no lease or no match, the text says "another device".
            var activeDeviceName = status.BoundDevices.FirstOrDefault(d => d.DeviceId == status.ActiveLease?.DeviceId)?.DeviceName ?? "another device";

            if (singleDeviceLock)
            {
                DeviceBlockedContainer.Children.Add(new Label
                {
                    Text = "Single device limitation",
                    FontSize = 15,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = ink,
                    HorizontalTextAlignment = TextAlignment.Center
                });
                DeviceBlockedContainer.Children.Add(new Label
                {
                    Text = $"This course can only be accessed on one device at a time, and is currently active on {activeDeviceName}. Use that device to continue, or wait until that session ends.",
                    FontSize = 14,
                    TextColor = mutedText,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }
            else
            {
                DeviceBlockedContainer.Children.Add(new Label
                {
                    Text = $"This course is currently active on {activeDeviceName}.",
                    FontSize = 14,
                    TextColor = ink,
                    HorizontalTextAlignment = TextAlignment.Center
                });

                // CanForceRelease is checked twice. The question label goes here, and the Yes/No
                // row goes after the last-activity line so that line sits between them.
                if (status.CanForceRelease)
                {
                    DeviceBlockedContainer.Children.Add(new Label
                    {
                        Text = "Do you want to continue watching here instead?",
                        FontSize = 14,
                        TextColor = ink,
                        HorizontalTextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 4, 0, 0)
                    });
                }
                else
                {
                    DeviceBlockedContainer.Children.Add(new Label
                    {
                        Text = "It will be available here once that device's session ends.",
                        FontSize = 13,
                        TextColor = mutedText,
                        HorizontalTextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 4, 0, 0)
                    });
                }

                if (!string.IsNullOrWhiteSpace(status.TimeSinceLastHeartbeat))
                {
                    DeviceBlockedContainer.Children.Add(new Label
                    {
                        Text = $"Last activity: {status.TimeSinceLastHeartbeat}",
                        FontSize = 12,
                        TextColor = mutedText,
                        HorizontalTextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 4, 0, 0)
                    });
                }

                if (status.CanForceRelease)
                {
                    DeviceBlockedContainer.Children.Add(BuildTakeOverPromptRow(ink));
                }
            }
        }

        var closeLabel = new Label
        {
            Text = "Close",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = mutedText,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // Close behaves like "No": it drops the pending content and returns to the thumbnail.
        closeLabel.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnNotNowTapped) });
        DeviceBlockedContainer.Children.Add(closeLabel);

        DeviceBlockedScrollView.IsVisible = true;
    }

    /// <summary>
    /// Builds the centred Yes/No row. Yes runs the force-release flow, and No runs OnNotNowTapped.
    /// Colors come from app resources by key.
    /// </summary>
    private HorizontalStackLayout BuildTakeOverPromptRow(Color ink)
    {
        var row = new HorizontalStackLayout
        {
            Spacing = 10,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 10, 0, 0)
        };

        var yesButton = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
            Stroke = Colors.Transparent,
            BackgroundColor = (Color)Application.Current!.Resources["WelsatroGold"],
            Padding = new Thickness(18, 10),
            Content = new Label
            {
                Text = "Yes, watch here",
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White
            }
        };
        yesButton.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await OnTakeOverLeaseTappedAsync()) });
        row.Children.Add(yesButton);

        var noButton = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
            Stroke = (Color)Application.Current.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroWhite"],
            Padding = new Thickness(18, 10),
            Content = new Label
            {
                Text = "No",
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                TextColor = ink
            }
        };
        noButton.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnNotNowTapped) });
        row.Children.Add(noButton);

        return row;
    }

    /// <summary>
    /// Each bound device gets a bordered card: its name in bold ("Unknown device" when blank), with
    /// its platform beneath (empty when null).
    /// </summary>
    private View BuildBoundDeviceRow(BoundDeviceDto device)
    {
        var row = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
            Stroke = (Color)Application.Current!.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroWhite"],
            Padding = new Thickness(12, 10)
        };

        var inner = new VerticalStackLayout { Spacing = 2 };
        inner.Children.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(device.DeviceName) ? "Unknown device" : device.DeviceName,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current.Resources["WelsatroInk"]
        });
        inner.Children.Add(new Label
        {
            Text = device.Platform ?? "",
            FontSize = 11,
            TextColor = (Color)Application.Current.Resources["WelsatroGray500"]
        });

        row.Content = inner;
        return row;
    }

    /// <summary>
    /// A successful force release replays the blocked content. On failure, the message shows for
    /// 1.8 seconds before the thumbnail returns; the pending fields are not cleared on this path.
    /// </summary>
    private async Task OnTakeOverLeaseTappedAsync()
    {
        var (success, message, _) = await _leaseService.ForceReleaseAsync(_accessId);

        if (success)
        {
            await RetryPendingBlockedContentAsync();
            return;
        }

        ShowRightStatus(message ?? "Couldn't take over that lease yet.");
        await Task.Delay(1800);
        ShowThumbnail();
    }

    /// <summary>
    /// Clearing both pending fields means a later retry has nothing to replay and shows the
    /// thumbnail.
    /// </summary>
    private void OnNotNowTapped()
    {
        _pendingBlockedContent = null;
        _pendingBlockedRow = null;
        ShowThumbnail();
    }

    /// <summary>
    /// A second call for the same lease while the timer exists does nothing, so timers are not
    /// stacked. A new lease id stops the old timer and records the id in the field and in
    /// ActiveLeaseTracker. It then starts a 60-second dispatcher timer whose tick task is not
    /// awaited.
    /// </summary>
    private void StartLeaseHeartbeat(long leaseId)
    {
        if (_activeLeaseId == leaseId && _leaseHeartbeatTimer is not null)
        {
            return;
        }

        _leaseHeartbeatTimer?.Stop();
        _activeLeaseId = leaseId;
        ActiveLeaseTracker.SetActive(leaseId);

        _leaseHeartbeatTimer = Dispatcher.CreateTimer();
        _leaseHeartbeatTimer.Interval = TimeSpan.FromSeconds(60);
        _leaseHeartbeatTimer.Tick += (_, _) => SendLeaseHeartbeatAsync();
        _leaseHeartbeatTimer.Start();
    }

    /// <summary>
    /// A tick is skipped when no lease is active, or when the hosted VideoPlayerView is paused.
    /// With no video player hosted, the heartbeat is still sent.
    /// </summary>
    private async Task SendLeaseHeartbeatAsync()
    {
        if (_activeLeaseId is not { } leaseId)
        {
            return;
        }

        if (PlayerHost.Content is VideoPlayerView playingPlayer && !playingPlayer.IsPlaying)
        {
            return;
        }

        // Alive and Transient both leave the timer running; any other result is treated as losing
        // the lease to another device.
        var result = await _leaseService.SendHeartbeatWithStatusAsync(leaseId);
        if (result == LeaseHeartbeatResult.Alive)
        {
            return;
        }

        if (result == LeaseHeartbeatResult.Transient)
        {
            return;
        }

        // On loss, the timer and lease are cleared without a check-in, unlike in
        // StopLeaseHeartbeatAndCheckin. Playback then stops and the user is told why.
        _leaseHeartbeatTimer?.Stop();
        _leaseHeartbeatTimer = null;
        _activeLeaseId = null;
        ActiveLeaseTracker.ClearActive();

        if (PlayerHost.Content is VideoPlayerView player)
        {
            player.StopPlayback();
        }
        ShowThumbnail();
        await DisplayAlert(
            "Playback stopped",
            "This lesson is now playing on another device, so playback was stopped here. Tap the lesson again to continue on this device.",
            "OK");
    }

    /// <summary>
    /// Stops the timer and checks the active lease back in without awaiting. With no active lease,
    /// it only clears the timer and the tracker.
    /// </summary>
    private void StopLeaseHeartbeatAndCheckin()
    {
        _leaseHeartbeatTimer?.Stop();
        _leaseHeartbeatTimer = null;

        if (_activeLeaseId is { } leaseId)
        {
            _ = _leaseService.CheckinAsync(leaseId);
        }

        _activeLeaseId = null;
        ActiveLeaseTracker.ClearActive();
    }

    /// <summary>
    /// The pending pair is copied and cleared, and _isOpeningContent is reset, before
    /// OnContentTappedAsync runs again. A retry that is blocked once more starts with cleared
    /// fields. If either value is missing, the thumbnail is shown instead.
    /// </summary>
    private async Task RetryPendingBlockedContentAsync()
    {
        var content = _pendingBlockedContent;
        var row = _pendingBlockedRow;
        _pendingBlockedContent = null;
        _pendingBlockedRow = null;
        _isOpeningContent = false;

        if (content is not null && row is not null)
        {
            await OnContentTappedAsync(content, row);
        }
        else
        {
            ShowThumbnail();
        }
    }

    /// <summary>
    /// Returns the right pane to idle. It stops proctoring, leaves fullscreen and resets
    /// screen-capture protection. It stops and detaches any player, clears the PDF and exam
    /// content, hides the discussion button and removes the selected row's highlight.
    /// </summary>
    private void ShowThumbnail()
    {
        StopProctoringMonitor();
        SetVideoFullscreen(false);
        ScreenCaptureProtection.ForceReset();

        RightLoadingView.IsVisible = false;
        RightErrorView.IsVisible = false;
        DeviceBlockedScrollView.IsVisible = false;
        PlayerHost.IsVisible = false;
        if (PlayerHost.Content is VideoPlayerView oldPlayer)
        {
            oldPlayer.StopPlayback();
            // The flush runs without being awaited, on a player that has already stopped and is
            // about to be detached from PlayerHost.
            FlushAnalyticsThenRefreshLimitsAsync(oldPlayer);
        }
        PlayerHost.Content = null;
        PdfViewerHost.IsVisible = false;
        PdfViewerHost.Content = null;
        ExamHost.IsVisible = false;
        ScormHost.IsVisible = false;
        ExamHost.Content = null;
        ThumbnailView.IsVisible = true;

        if (DiscussionButton is not null)
        {
            DiscussionButton.IsVisible = false;
        }

        if (_selectedRow is not null)
        {
            _selectedRow.Stroke = (Color)Application.Current!.Resources["WelsatroBorder"];
            _selectedRow.StrokeThickness = 1;
            _selectedRow.BackgroundColor = (Color)Application.Current.Resources["WelsatroWhite"];
            _selectedRow = null;
        }

    }

    /// <summary>
    /// A new monitor is created on each call. All four handlers are attached before Start, so
    /// events raised from the first tick reach them.
    /// </summary>
    private void StartProctoringMonitor(int courseContentId)
    {
        _proctoringMonitor = new Components.ProctoringMonitor();
        _proctoringMonitor.SnapshotCaptured += OnProctoringSnapshotCaptured;
        _proctoringMonitor.FacePresenceWarning += OnFacePresenceWarning;
        _proctoringMonitor.FacePresenceBlocked += OnFacePresenceBlocked;
        _proctoringMonitor.FacePresenceRestored += OnFacePresenceRestored;
        _proctoringMonitor.Start(Dispatcher, courseContentId);
    }
}
