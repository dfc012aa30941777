/*
 * Opens a tapped course item in two phases. The first phase tries a downloaded copy, which skips
 * every online gate. Otherwise it runs the watch-time, open-count, device-lock, connectivity,
 * device-limit and proctoring gates, and each of them clears _isOpeningContent before returning.
 * The second phase finds the item in a freshly fetched playlist, enforces the per-item Limited
 * allowance and the display restrictions, then branches on the content kind. Video and audio get a
 * VideoPlayerView. PDFs and SCORM packages are downloaded first, live sessions go to the Zoom
 * service, an in-app YouTube page or the system launcher, exams push an ExamPage, and open content
 * loads in a WebView. Progress from background work reaches RightStatusLabel through
 * ContentStatusLine, which posts each update through the label's dispatcher.
 */
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Timers;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Networking;
using WelriNix.Maui.Student.Pages.Sections;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using WelriNix.Maui.Student.Services.Vision;
using WelriNix.Maui.Student.Services.Zoom;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage
{
    /// <summary>
    /// The right pane's status line, for progress reported from any thread while the loading view
    /// is up.
    /// </summary>
    private ContentStatusLine _contentStatus => new(RightStatusLabel);

    /// <summary>
    /// Holds only the label it wraps and no other state. Each read of _contentStatus builds a fresh
    /// wrapper over RightStatusLabel, so keeping one instance gives nothing beyond access to that
    /// label.
    /// </summary>
    private sealed class ContentStatusLine(Label label)
    {
        /// <summary>
        /// Posts the text to the UI thread; only the label changes, so a late update never hides
        /// the view that replaced the loading state.
        /// </summary>
        public void SetOnMain(string text) => label.Dispatcher.Dispatch(() => label.Text = text);
    }

    /// <summary>
    /// Opens the tapped course content. The pre-checks (offline copy,
    /// watch-time and opens limits, device lock, connectivity, device
    /// allowance, proctoring) release the single-flight guard on each early
    /// exit; the playback part releases it in its <c>finally</c>, so the
    /// playlist never stays unresponsive after a failed open.
    /// </summary>
    async Task OnContentTappedAsync(StudentCourseContentDto content, Border row)
    {
        // Single-flight guard: no await sits between this check and the set on the next line, so a
        // second tap that arrives while an open is in progress returns at once and does nothing.
        if (_isOpeningContent) return;
        _isOpeningContent = true;

        // Dismiss the fullscreen drawer before the preflight awaits so it
        // never renders over forthcoming popups or errors.
        if (_isVideoFullscreen && _fullscreenDrawerOpen)
            SetFullscreenDrawer(false);

        await RefreshLocalCourseWatchedAsync();

        try
        {
            // Offline-download playback short-circuit. Sits BEFORE the
            // window/limit/internet gates below so downloaded files remain
            // playable from disk. Content without a local copy falls through
            // to the online flow.
            if (await TryPlayFromOfflineDownloadAsync(content, row))
            {
                // A downloaded copy was found and played, so none of the limit, connectivity or
                // proctoring gates apply to it.
                _isOpeningContent = false;
                return;
            }

            // Recorded before any limit popup can be shown and not cleared anywhere in this
            // method, so these keep the last content that got past the offline check.
            _pendingBlockedContent = content;
            _pendingBlockedRow = row;

            // Open content skips the watch-time, open-count and device-lock gates below, but it
            // still needs a network connection.
            bool isOpenContent =
                string.Equals(content.ContentType, "opencontent", StringComparison.OrdinalIgnoreCase);

            // Course-wide watch-time gate. The per-item Limited allowance is checked later, once
            // the playlist gives the item's duration.
            if (!isOpenContent && IsCourseWatchTimeOver())
            {
                await ShowCourseWatchTimeOverPopupAsync();
                _isOpeningContent = false;
                return;
            }

            if (!isOpenContent && await IsContentOpensOverAsync(content.Id))
            {
                await ShowContentOpensOverPopupAsync();
                _isOpeningContent = false;
                return;
            }

            if (!isOpenContent)
            {
                // The tuple carries the message for the popup, so the popup can show the server's
                // wording when the course is held by another device.
                var (locked, lockedMsg) = await IsCourseLockedByOtherDeviceAsync();
                if (locked)
                {
                    await ShowCourseDownloadLockedPopupAsync(lockedMsg);
                    _isOpeningContent = false;
                    return;
                }
            }

            // Runs after the offline short-circuit, so content already on disk still plays with no
            // network. Every online path from here on needs a connection.
            if (Connectivity.Current.NetworkAccess == NetworkAccess.None)
            {
                ShowRightError("No internet connection. Connect to the internet, or download this content in advance to watch it offline.");
                _isOpeningContent = false;
                return;
            }

            // Enforce the device limit for audio AND pdf/document: when no
            // lease is held yet, read the device status for this access and
            // block if another bound device already holds the slot. If the
            // status can't be read, the open continues.
            if (string.Equals(content.ContentType, "audio", StringComparison.OrdinalIgnoreCase)
                || string.Equals(content.ContentType, "pdf", StringComparison.OrdinalIgnoreCase))
            {
                // Only checked when this page holds no lease yet. Once a lease is active, later
                // audio or PDF opens skip the status read.
                if (_activeLeaseId == null)
                {
                    ShowRightStatus("Checking device status…");
                    var (pw, _, devs) = await _leaseService.GetLeaseStatusAsync(_accessId);
                    // If the status call fails or returns no device data, nothing is verified and
                    // the open goes ahead.
                    var canVerify = pw && devs != null;
                    if (canVerify)
                    {
                        bool hasCap = devs!.MaxDevices > 0;
                        // Blocks only when this device is not bound and either the cap is full or
                        // some lease is active. For example, MaxDevices 2 with BoundDeviceCount 2
                        // blocks. MaxDevices 0 means no cap, so only an active lease blocks.
                        bool otherHolds = !devs.IsCurrentDeviceBound
                                          && ((hasCap && devs.BoundDeviceCount >= devs.MaxDevices)
                                              || devs.ActiveLease != null);
                        if (otherHolds)
                        {
                            ShowDeviceBlockedError(devs);
                            _isOpeningContent = false;
                            return;
                        }
                        // Reached only when otherHolds is false. An active lease at that point
                        // means this device is bound, so its own lease is checked in before the
                        // content opens.
                        if (devs.ActiveLease?.Id is { } boundLeaseId)
                            await _leaseService.CheckinAsync(boundLeaseId);
                    }
                }
            }

            // Proctoring setup check: a missing identity photo (or a failed
            // read) sends the student to the security settings; otherwise the
            // proctored-verify dialog runs before the content opens.
            if (content.EnableProctoring)
            {
                ShowRightStatus("Checking proctoring requirements…");
                var (pidOk, _, pid) = await _proctoringApi.GetProctoringIdentityAsync();
                // Proctoring needs a successful call and a non-blank photo URL. A missing identity
                // record counts the same as a failed read.
                var canUseProctoring = pidOk && !string.IsNullOrWhiteSpace(pid?.PhotoUrl);
                if (!canUseProctoring)
                {
                    // The guard and the lease heartbeat are cleared before navigating, because the
                    // page itself is popped after asking for the security settings screen.
                    ShowThumbnail();
                    _isOpeningContent = false;
                    StopLeaseHeartbeatAndCheckin();
                    AppNavigation.RequestSecuritySettings(
                        "This content requires proctoring. Please set up 2FA Authentication before continuing.");
                    await Navigation.PopAsync();
                    return;
                }
                else if (!await ShowProctoringVerificationAsync(pid!.PhotoUrl!))
                {
                    // The student failed or cancelled verification, so the thumbnail comes back
                    // and nothing is opened.
                    ShowThumbnail();
                    _isOpeningContent = false;
                    return;
                }
                else
                {
                    // Started as soon as verification passes, before the playlist is fetched, so
                    // the monitor runs even if a later step stops the open.
                    StartProctoringMonitor(content.Id);
                }
            }

            // The row is only marked as selected once every pre-check has passed.
            SetSelectedRow(row);
            ShowRightStatus($"Opening {(string.IsNullOrWhiteSpace(content.Title) ? "content" : content.Title)}…");
        }
        catch (Exception ex)
        {
            // Any exception from the pre-checks ends here. The guard is cleared and one generic
            // message is shown instead of the raw error.
            CrashLogger.Log(ex, "CoursePlayerPage.OnContentTappedPreChecks");
            _isOpeningContent = false;
            ShowRightError("Something went wrong opening this content. Please try again.");
            return;
        }

        try
        {
            // Fetched fresh on each open. The playlist item, not the tapped DTO, supplies the
            // duration, watch percentage and preferred content type used below.
            var (playlistOk, playlistErr, playlist) = await _api.GetCoursePlaylistAsync(_courseId);
            if (!playlistOk || playlist is null)
            {
                ShowRightError(playlistErr ?? "Couldn't load the playlist.");
                return;
            }

            // Null Sections or Items lists count as empty. The first item whose CourseContentId
            // matches wins.
            var playlistItem = playlist.Sections?
                .SelectMany(section => section.Items ?? [])
                .FirstOrDefault(item => item.CourseContentId == content.Id);
            if (playlistItem is null)
            {
                ShowRightError("Couldn't find this item in the playlist.");
                return;
            }

            // "Limited" mode: fetch the watched seconds for this element from
            // the backend so the allowance is enforced against the server's
            // figure. Falls back to the local figure if the call fails.
            double? accurateWatchedSecondsForContent = null;
            // The `is > 0` pattern is false for a null factor, so the server call is made only for
            // Limited courses with a positive factor.
            if (string.Equals(_watchtimeType, "Limited", StringComparison.OrdinalIgnoreCase)
                && _watchTimeFactor is > 0)
            {
                var (wtOk, _, wtSeconds) = await _analyticsApi.GetContentWatchedSecondsAsync(_accessId, content.Id);
                if (wtOk)
                {
                    // The call can succeed with a null figure. Then this stays null and the
                    // fallbacks below apply, while the cache is seeded with 0 under Guid.Empty if
                    // no user is signed in.
                    accurateWatchedSecondsForContent = wtSeconds;
                    // Persist the authoritative cumulative back to the
                    // device-local cache (only if higher than what it holds).
                    _ = ContentWatchedSecondsCache.SeedIfHigherAsync(
                        ActiveUserTracker.CurrentUserId ?? Guid.Empty, content.Id, wtSeconds ?? 0);
                }
            }

            // "Limited" (Allowed Window Time) caps how long a student may
            // watch each element: allowed seconds = duration × factor. Once
            // the watched time reaches it, the element is blocked.
            if (string.Equals(_watchtimeType, "Limited", StringComparison.OrdinalIgnoreCase)
                && _watchTimeFactor is > 0
                && playlistItem.DurationSeconds is > 0)
            {
                // Allowed time grows with the item's duration. For example, 600 seconds at factor
                // 1.5 allows 900, so 900 watched seconds blocks the open and 899 does not.
                double allowedSeconds = playlistItem.DurationSeconds.Value * _watchTimeFactor.Value;
                // Prefer the fetched figure, then the page's in-memory counter,
                // then the playlist's watch percentage.
                var watchedSeconds = accurateWatchedSecondsForContent
                                     ?? GetPriorWatchedSecondsForContent(content.Id)
                                     ?? ((playlistItem.WatchPercentage ?? 0) / 100.0) * playlistItem.DurationSeconds.Value;
                // If neither the server nor the page has a figure, a 600-second item at
                // WatchPercentage 50 counts as 300 watched seconds. A null percentage counts as 0.
                if (watchedSeconds >= allowedSeconds)
                {
                    ShowRightError("You've reached the allowed watch time for this content.");
                    return;
                }
            }

            // Casting & screen-sharing block applies to ALL content types.
            if (!_allowCasting && SecondScreenDetection.IsSecondScreenActive())
            {
                ShowRightError("This content can't be played while an extended or mirrored screen is connected. Disconnect the second display to continue.");
                return;
            }
            if (ScreenShareDetection.IsScreenSharingActive())
            {
                ShowRightError("This content can't be played while screen sharing is active. Stop sharing your screen to continue.");
                return;
            }

            // The playlist's type wins over the tapped DTO's, and both are trimmed and lowercased.
            // For example, " Video " becomes "video", and two nulls give an empty kind that falls
            // to the unsupported message.
            var contentKind = (playlistItem.ContentType ?? content.ContentType ?? string.Empty).Trim().ToLowerInvariant();

            if (contentKind == "pdf")
            {
                // A blocked lock stops the open. A failed call that is not a block lets the
                // download go ahead without marking the course as Locked.
                var (pdfLockOk, pdfLockBlocked, pdfLockMsg) = await _drmApi.SetDownloadLockAsync(_courseId, "lock");
                if (pdfLockBlocked)
                {
                    await HandleContentLoadFailureAsync(pdfLockMsg ?? "This course is locked to another device. Delete the download there first.");
                    return;
                }

                if (pdfLockOk)
                    _downloadLockStatus = "Locked";

                // If the file isn't already on this device, pull it down first
                // and then read from disk. PDFs are opened from the download
                // rather than streamed.
                ShowRightStatus("Downloading document…");
                // Progress arrives on whatever thread the download uses and is posted to the
                // status label through the dispatcher. The watermark settings are passed along
                // with the request.
                var (pdfDlOk, pdfDlErr) = await _offlineManager.DownloadAsync(
                    ActiveUserTracker.CurrentUserId ?? Guid.Empty,
                    content.Id,
                    content.ContentType ?? "pdf",
                    _courseId,
                    content.Title ?? "Untitled lesson",
                    status => _contentStatus.SetOnMain(status),
                    watermarkEnabled: _watermarkEnabled,
                    watermarkText: _watermarkToken);

                if (!pdfDlOk)
                {
                    await HandleContentLoadFailureAsync(pdfDlErr ?? "Couldn't download this document.");
                    return;
                }

                // The row is marked as downloaded before the local open is tried, so it stays
                // marked even if the open on the next step fails.
                MarkRowDownloaded(content.Id);

                // The file is opened through the same local path used for offline playback.
                if (!await TryPlayFromOfflineDownloadAsync(content, row))
                    ShowRightError("Downloaded, but couldn't open the document. Please try again.");
                return;
            }

            if (contentKind == "video")
            {
                // Block early when other bound devices already fill the device
                // limit, then acquire the VOD lease before building the player.
                var (leaseStatusOk, _, videoDevs) = await _leaseService.GetLeaseStatusAsync(_accessId);
                // Unlike the audio and PDF gate, only a full device cap blocks here, and an active
                // lease on its own does not. A failed status read lets the open continue to the
                // lease request.
                if (leaseStatusOk && videoDevs != null
                    && !videoDevs.IsCurrentDeviceBound
                    && videoDevs.MaxDevices > 0
                    && videoDevs.BoundDeviceCount >= videoDevs.MaxDevices)
                {
                    ShowDeviceBlockedError(videoDevs);
                    return;
                }

                // The lease is what yields the streaming URL. A failed lease, a missing payload or
                // a blank URL all go to the shared lease error handler.
                var lease = await _api.AcquireVodLeaseAsync(playlistItem.CourseContentId);
                if (!lease.Success || lease.Vod is null || string.IsNullOrWhiteSpace(lease.Vod.StreamingUrl))
                {
                    await HandleVodLeaseErrorAsync(lease);
                    return;
                }

                // The resolved watermark replaces whatever the mapping produced. A blank result
                // turns the watermark off.
                var contentPlayback = MapVodToContentPlayback(lease.Vod, playlistItem);
                var videoWatermark = await WatermarkResolver.ResolveAsync(_watermarkEnabled, _watermarkToken);
                contentPlayback.WatermarkEnabled = !string.IsNullOrWhiteSpace(videoWatermark);
                contentPlayback.WatermarkText = videoWatermark;

                // The previous player is stopped and cleared before the new view is assigned to
                // the host, so two players never run at once.
                ShowMediaHost(PlayerHost);
                StopAndClearActivePlayer();
                var playerView = new VideoPlayerView(contentPlayback,
                                                         onClose: ShowThumbnail,
                                                         courseId: _courseId,
                                                         accessId: _accessId,
                                                         watchtimeType: _watchtimeType,
                                                         priorWatchTimeHours: WatchedHours(),
                                                         totalAllowedDurationHours: AllowedDurationHours(),
                                                         watchTimeFactor: _watchTimeFactor,
                                                         allowCasting: _allowCasting,
                                                         knownDurationSeconds: playlistItem.DurationSeconds,
                                                         priorWatchedSecondsForContent: accurateWatchedSecondsForContent ?? GetPriorWatchedSecondsForContent(playlistItem.CourseContentId));
                playerView.OnToggleFullscreen = SetVideoFullscreen;
                PlayerHost.Content = playerView;

                // The heartbeat starts only when the playback carries a lease id, and only after
                // the player is in place.
                if (contentPlayback.LeaseId is { } videoStreamLeaseId)
                    StartLeaseHeartbeat(videoStreamLeaseId);
                return;
            }

            if (contentKind == "audio")
            {
                // Audio needs no VOD lease. It uses the plain playback endpoint and reuses
                // VideoPlayerView with the same watch-time arguments as video.
                var (audioOk, audioErr, audioDto) = await _api.GetContentPlaybackAsync(playlistItem.CourseContentId);
                if (!audioOk || audioDto is null || string.IsNullOrWhiteSpace(audioDto.StreamUrl))
                {
                    await HandleContentLoadFailureAsync(audioErr ?? "Couldn't load this audio.");
                    return;
                }

                var audioWatermark = await WatermarkResolver.ResolveAsync(_watermarkEnabled, _watermarkToken);
                audioDto.WatermarkEnabled = !string.IsNullOrWhiteSpace(audioWatermark);
                audioDto.WatermarkText = audioWatermark;

                ShowMediaHost(PlayerHost);
                StopAndClearActivePlayer();
                PlayerHost.Content = new VideoPlayerView(audioDto,
                                                         onClose: ShowThumbnail,
                                                         courseId: _courseId,
                                                         accessId: _accessId,
                                                         watchtimeType: _watchtimeType,
                                                         priorWatchTimeHours: WatchedHours(),
                                                         totalAllowedDurationHours: AllowedDurationHours(),
                                                         watchTimeFactor: _watchTimeFactor,
                                                         allowCasting: _allowCasting,
                                                         knownDurationSeconds: playlistItem.DurationSeconds,
                                                         priorWatchedSecondsForContent: accurateWatchedSecondsForContent ?? GetPriorWatchedSecondsForContent(playlistItem.CourseContentId));
                // Same hover controls (play / seek / fullscreen) as video.
                ((VideoPlayerView)PlayerHost.Content).OnToggleFullscreen = SetVideoFullscreen;
                return;
            }

            // Both spellings of the kind lead to the same join flow.
            if (contentKind is "livesession" or "live")
            {
                // The join URL comes from the tapped DTO's live details, not the playlist item.
                // Without one, nothing can be opened.
                var live = content.LiveSessionDetails;
                var joinUrl = live?.JoinUrl;
                if (string.IsNullOrWhiteSpace(joinUrl))
                {
                    ShowRightError("This live session isn't available to join right now.");
                    return;
                }

                // Zoom meetings launch straight into the platform's own SDK with
                // no intermediate screen.
                if (!string.IsNullOrWhiteSpace(live?.Platform) && live!.Platform.Contains("zoom", StringComparison.OrdinalIgnoreCase))
                {
                    // A null reason means the current display setup is allowed. Otherwise the
                    // returned text is shown as the error.
                    var liveRestriction = DisplayConfigurationCheck.GetDisplayRestrictionReason(_allowCasting);
                    if (liveRestriction != null)
                    {
                        ShowRightError(liveRestriction);
                        return;
                    }
                    if (ScreenShareDetection.IsScreenSharingActive())
                    {
                        ShowRightError("This live session can't be joined while screen sharing is active.");
                        return;
                    }
                    try
                    {
                        // Resolve the SDK service via DI (keeps app-side code on the
                        // IZoomService abstraction).
                        var zoom = IPlatformApplication.Current?.Services?
                            .GetService(typeof(IZoomService)) as IZoomService;

                        // An explicit meeting id wins. Otherwise the number is taken from the join
                        // URL. The password falls back from the Zoom password to the join
                        // passcode, then to empty.
                        var meetingNumber = !string.IsNullOrWhiteSpace(live!.ZoomMeetingId)
                            ? live.ZoomMeetingId
                            : ExtractZoomMeetingNumber(joinUrl);
                        var password = live.ZoomMeetingPassword ?? live.JoinPasscode ?? string.Empty;

                        if (zoom is not null && string.IsNullOrWhiteSpace(meetingNumber))
                        {
                            ShowRightError(ZoomResult.DescribeFor(ZoomJoinOutcome.MissingMeetingNumber));
                            return;
                        }

                        if (zoom is not null && !string.IsNullOrWhiteSpace(meetingNumber))
                        {
                            ShowRightStatus("Joining the live session…");
                            var joinRes = new LiveSessionApiService();
                            // A null response does not stop the join. Only a response marked not
                            // joinable does, and credentials are then resolved from null SDK
                            // fields.
                            var join = await joinRes.ZoomJoinAsync(live!.LiveSessionId);
                            if (join != null && !join.IsJoinable)
                            {
                                // Server says the session can't be opened right now.
                                await HandleLiveSessionFullAsync(join);
                                return;
                            }
                            var creds = await ZoomCredentials.ResolveAsync(join?.SdkKey, join?.SdkJwt);
                            if (creds is { } resolved)
                            {
                                var (clientKey, clientSecret) = resolved;
                                // If SDK setup fails, ZoomLeaveAsync is started without waiting
                                // for it, so the error shows at once.
                                var init = await zoom.InitAsync(clientKey, clientSecret);
                                if (!init.Success)
                                {
                                    _ = joinRes.ZoomLeaveAsync(live!.LiveSessionId);
                                    ShowRightError(init.Message ?? ZoomResult.DescribeFor(init.Outcome));
                                    return;
                                }
                                var sessionId = live!.LiveSessionId;
                                var api = new LiveSessionApiService();
                                // The handler unsubscribes itself on first use, and leaveFired
                                // makes sure ZoomLeaveAsync is sent at most once per join. The
                                // variable is declared as null first so the lambda can refer to
                                // itself.
                                var leaveFired = false;
                                Action? onZoomEnded = null;
                                onZoomEnded = () =>
                                {
                                    zoom.MeetingEnded -= onZoomEnded;
                                    onZoomEnded = null;
                                    if (leaveFired) return;
                                    leaveFired = true;
                                    _ = api.ZoomLeaveAsync(sessionId);
                                };
                                zoom.MeetingEnded += onZoomEnded;

                                // Display name = the student's actual name.
                                var authUser = await AuthUserCache.LoadAsync();
                                var displayName = string.IsNullOrWhiteSpace(authUser?.FullName)
                                    ? "Student"
                                    : authUser!.FullName.Trim();

                                // The server's join URL is preferred over the one in the content
                                // details. The casting setting is passed on to the SDK.
                                var joined = await zoom.JoinMeetingAsync(
                                    meetingNumber, password, displayName,
                                    join?.JoinUrl ?? joinUrl,
                                    _allowCasting);
                                // On a failed join the handler is removed and the seat the join
                                // call took is given back.
                                if (!joined.Success)
                                {
                                    zoom.MeetingEnded -= onZoomEnded;
                                    _ = api.ZoomLeaveAsync(sessionId);
                                    ShowRightError(joined.Message ?? ZoomResult.DescribeFor(joined.Outcome));
                                }
                                // Returns whether or not the join succeeded, so a failed SDK join
                                // never falls through to the browser launch.
                                return;
                            }
                            // No SDK credentials available.
                            _ = joinRes.ZoomLeaveAsync(live!.LiveSessionId);
                            ShowRightError(ZoomResult.DescribeFor(ZoomJoinOutcome.MissingCredentials));
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception is only logged and does not return. Control then drops to
                        // the YouTube check and the launcher, so the join URL still opens outside
                        // the app.
                        CrashLogger.Log(ex, "CoursePlayerPage.ZoomJoin");
                    }
                }

                // YouTube live streams play in an in-app WebView page. Other
                // platforms and non-embeddable URLs hand off to the launcher.
                if (!string.IsNullOrWhiteSpace(live?.Platform) && live!.Platform.Contains("youtube", StringComparison.OrdinalIgnoreCase))
                {
                    // A URL with no recognisable video id skips the in-app page and goes to the
                    // launcher.
                    var liveVideoId = ExtractYouTubeVideoId(joinUrl);
                    if (liveVideoId is not null)
                    {
                        try
                        {
                            var liveJoinMark = await WatermarkResolver.ResolveAsync(_watermarkEnabled, _watermarkToken);
                            await Navigation.PushAsync(new LiveWebPlayerPage(
                                live!.LiveSessionId,
                                liveVideoId,
                                content.Title ?? live.Title ?? "Live session",
                                joinUrl,
                                _allowCasting,
                                liveJoinMark));
                            return;
                        }
                        catch (Exception ex)
                        {
                            // If pushing the in-app page fails, the live session still opens
                            // through the launcher below.
                            CrashLogger.Log(ex, "CoursePlayerPage.OpenInAppLive");
                        }
                    }
                }

                try
                {
                    // Hands the join URL to whatever the device uses for it. This is also where
                    // non-YouTube platforms and Zoom without the SDK end up.
                    await Launcher.OpenAsync(joinUrl);
                }
                catch (Exception ex)
                {
                    CrashLogger.Log(ex, "CoursePlayerPage.OpenLiveExternal");
                    ShowRightError("Couldn't open this live session. Check your connection and try again.");
                }
                return;
            }

            if (contentKind == "exam")
            {
                // The attempt-start callback hops onto the main thread before touching the player
                // surface.
                await Navigation.PushAsync(new ExamPage(playlistItem.CourseContentId, _proctoringMonitor, onAttemptStarted: attemptId =>
                    MainThread.BeginInvokeOnMainThread(StopAndClearActivePlayer),
                    _allowCasting));
                return;
            }

            if (contentKind == "opencontent")
            {
                // Open content carries its link in the embedded detail object;
                // "OpenPdf" links open in an in-app Google Drive viewer.
                var openContentDetail = content.OpenContentDetails;
                // Only the first download URL is used. If it is missing or blank, there is nothing
                // to open.
                var openUrl = openContentDetail?.DownloadUrl1;
                if (string.IsNullOrWhiteSpace(openUrl))
                {
                    ShowRightError("No URL configured for this content.");
                    return;
                }

                // A null media type reads as empty and so is not OpenPdf.
                if ((openContentDetail!.MediaType ?? string.Empty).Trim().Equals("OpenPdf", StringComparison.OrdinalIgnoreCase))
                {
                    // GDrive open-pdf — must open inside the app, never the device browser.
                    if (Connectivity.Current.NetworkAccess == NetworkAccess.None)
                    {
                        ShowRightError("You are offline! An internet connection is required to open this content.");
                        return;
                    }
                    var embedUrl = ConvertToGoogleDrivePreviewUrl(openUrl);
                    // Capture protection is switched on for the page before the document view is
                    // created.
                    ScreenCaptureProtection.Enable(this);
                    var openPdfWebView = new WebView
                    {
                        Source = new UrlWebViewSource { Url = embedUrl },
                        HorizontalOptions = LayoutOptions.Fill,
                        VerticalOptions = LayoutOptions.Fill,
                        BackgroundColor = Colors.Black,
                    };
                    // Any navigation whose URL contains one of these fragments is cancelled. For
                    // example, a redirect to accounts.google.com leaves the view on its current
                    // page.
                    openPdfWebView.Navigating += (_, navArgs) =>
                    {
                        var navUrl = navArgs.Url ?? string.Empty;
                        // Block every Drive path that serves the file itself, not just
                        // /uc?export=download, plus the Google sign-in pages.
                        if (navUrl.Contains("/uc?", StringComparison.OrdinalIgnoreCase) ||
                            navUrl.Contains("export=download", StringComparison.OrdinalIgnoreCase) ||
                            navUrl.Contains("accounts.google.com", StringComparison.OrdinalIgnoreCase) ||
                            navUrl.Contains("google.com/signin", StringComparison.OrdinalIgnoreCase))
                        {
                            navArgs.Cancel = true;
                        }
                    };
                    // Google's Drive viewer renders its own download/overflow toolbar
                    // inside the page; hide the download button and the g-bar icons
                    // after each navigation completes so the embed reads clean.
                    openPdfWebView.Navigated += async (_, _) =>
                    {
                        // g-bar (Google user chrome) renders a beat after document load.
                        await Task.Delay(900);
                        // If the script fails, the toolbar stays visible. The failure is only
                        // written to debug output and the document still shows.
                        try
                        {
                            // Each completed navigation appends another style element that hides
                            // the listed selectors.
                            await openPdfWebView.EvaluateJavaScriptAsync(
                                "(function(){" +
                                    "var s=document.createElement('style');" +
                                    "s.textContent=[" +
                                        "'[data-tooltip=\"Download\"]'," +
                                        "'[aria-label=\"Download\"]'," +
                                        "'.ndfHFb-c4YZDc-Wrql6b'," +
                                        "'.a-b-o-y-Ob-Lb'," +
                                        "'.gb_oc','.gb_La'," +
                                        "'.docs-homescreen-gb-container'" +
                                    "].join(',')+'{ display:none!important }';" +
                                    "document.head.appendChild(s);" +
                                "})();");
                        }
                        catch (Exception jsEx)
                        {
                            System.Diagnostics.Debug.WriteLine($"OpenPDF toolbar-gobble JS skipped: {jsEx.Message}");
                        }
                    };
                    // The embed replaces the PDF host's content directly, without going through
                    // the player cleanup used for video and audio.
                    SetSelectedRow(row);
                    ShowMediaHost(PdfViewerHost);
                    PdfViewerHost.Content = openPdfWebView;
                    return;
                }

                // YouTube open-content plays in the in-app WebView page.
                // Other links fall through to the launcher below.
                var openYouTubeVideoId = ExtractYouTubeVideoId(openUrl);
                if (openYouTubeVideoId is not null)
                {
                    try
                    {
                        var openContentMark = await WatermarkResolver.ResolveAsync(_watermarkEnabled, _watermarkToken);
                        // Guid.Empty is passed as the session id because this is open content, not
                        // a live session. The title falls back from the content title to the
                        // detail name, then to "Video".
                        await Navigation.PushAsync(new LiveWebPlayerPage(
                            Guid.Empty,
                            openYouTubeVideoId,
                            content.Title ?? openContentDetail.Name ?? "Video",
                            openUrl,
                            _allowCasting,
                            openContentMark));
                        return;
                    }
                    catch (Exception ex)
                    {
                        CrashLogger.Log(ex, "CoursePlayerPage.OpenContentYouTube");
                    }
                }

                try
                {
                    // Any link that is neither an OpenPdf document nor a YouTube video opens
                    // outside the app.
                    await Launcher.OpenAsync(openUrl);
                }
                catch (Exception ex)
                {
                    CrashLogger.Log(ex, "CoursePlayerPage.OpenContentExternal");
                    ShowRightError("Couldn't open this content. Please try again.");
                }
                return;
            }

            if (contentKind == "scorm")
            {
                // Same display and screen-sharing gates as a Zoom join, with wording for viewing.
                var displayReason = DisplayConfigurationCheck.GetDisplayRestrictionReason(_allowCasting);
                if (displayReason != null) { ShowRightError(displayReason); return; }
                if (ScreenShareDetection.IsScreenSharingActive())
                {
                    ShowRightError("This content can't be viewed while screen sharing is active.");
                    return;
                }

                // Re-check opens-over before downloading the SCORM package.
                if (await IsContentOpensOverAsync(playlistItem.CourseContentId))
                {
                    SetSelectedRow(row);
                    await ShowContentOpensOverPopupAsync();
                    return;
                }

                ShowRightStatus("Loading SCORM content…");
                // The playback response supplies the package URL and the watermark fields used
                // below.
                var (scormOk, scormErr, scormDto) = await _api.GetScormPlaybackAsync(playlistItem.CourseContentId);
                if (!scormOk || scormDto is null)
                {
                    await HandleContentLoadFailureAsync(scormErr ?? "Couldn't load SCORM content.");
                    return;
                }

                // The playback response may come without watermark text;
                // re-resolve it before opening the content.
                if (!scormDto.WatermarkEnabled || string.IsNullOrWhiteSpace(scormDto.WatermarkText))
                {
                    try
                    {
                        var resolved = await WatermarkResolver.ResolveAsync(_watermarkEnabled, _watermarkToken);
                        scormDto.WatermarkEnabled = !string.IsNullOrWhiteSpace(resolved);
                        scormDto.WatermarkText = resolved;
                    }
                    catch
                    {
                        // leave DTO unchanged
                    }
                }

                // Same lock rule as for PDFs: a block stops the open, and any other failure lets
                // it continue without setting the Locked status.
                var (dlLockOk, dlLockBlocked, dlLockMsg) = await _drmApi.SetDownloadLockAsync(_courseId, "lock");
                if (dlLockBlocked)
                {
                    await HandleContentLoadFailureAsync(dlLockMsg ?? "This course is locked to another device. Delete the download there first.");
                    return;
                }

                if (dlLockOk)
                    _downloadLockStatus = "Locked";

                // Download the .riopack package into memory, updating the
                // status text while the download runs.
                ShowRightStatus("Downloading SCORM package…");
                byte[] riopackBytes;
                try
                {
                    // The whole package is read into memory, with a 15-minute limit on the
                    // request.
                    using var http = new System.Net.Http.HttpClient();
                    http.Timeout = TimeSpan.FromMinutes(15);
                    var dlTask = http.GetByteArrayAsync(scormDto.DownloadUrl);
                    var dots = 0;
                    // Polls the download task every 500 ms and cycles the dots 1, 2, 3, 1 through
                    // the status line. It stops once the task completes, whether it succeeded or
                    // faulted.
                    _ = Task.Run(async () =>
                    {
                        while (!dlTask.IsCompleted)
                        {
                            dots = (dots % 3) + 1;
                            _contentStatus.SetOnMain($"Downloading SCORM package{new string('.', dots)}");
                            await Task.Delay(500);
                        }
                    });
                    riopackBytes = await dlTask;
                }
                catch (Exception dlEx)
                {
                    _ = dlEx;
                    await HandleContentLoadFailureAsync("Couldn't download SCORM package. Check your connection.");
                    return;
                }

                var scormSavePath = GetScormLocalPath(playlistItem.CourseContentId);

                // Cache so that future playback works locally
                var scormUserId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
                // The payload is cached in the background and any error from the save is ignored,
                // so it never delays or stops the viewer opening.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await ContentPayloadCache.SaveAsync(
                            _courseId,
                            playlistItem.CourseContentId,
                            "scorm",
                            scormDto,
                            scormUserId.ToString()
                        );
                    }
                    catch { }
                });

                // Open the SCORM viewer in the media surface — same pattern as
                // VIDEO / AUDIO — and switch it to fullscreen.
                try
                {
                    ShowMediaHost(ScormHost);
                    (ScormHost.Content as ScormPlayerView)?.DisposeAsync();
                    // The previous SCORM view's DisposeAsync is started but not awaited before the
                    // new view takes its place.
                    ScormHost.Content = new ScormPlayerView(scormDto!, riopackBytes, onClose: ShowThumbnail,
                        allowSecondScreen: _allowCasting,
                        onToggleFullscreen: ToggleScormFullscreen);
                    _ = RecordPdfOpenAsync(playlistItem.CourseContentId);
                    // Only toggles when the viewer is not already fullscreen, so it always ends up
                    // in fullscreen.
                    if (!_scormFullscreen) ToggleScormFullscreen();
                }
                catch (Exception ex)
                {
                    CrashLogger.Log(ex, "CoursePlayerPage.OpenScormOnline");
                    ShowRightError("Couldn't open the SCORM content. Please try again.");
                }

                return;
            }

            // Any kind not matched above, including an empty one, ends here.
            ShowRightError("Playback for this content type isn't built into the app yet.");
        }
        finally
        {
            // Every exit from the playback part converges here and releases
            // the single-flight guard.
            _isOpeningContent = false;
        }
    }
}
