/*
 * Loads the student's live sessions from the dashboard API and gives each one an effective state,
 * worked out from the server's status string, its joinable flag and the scheduled times. It then
 * filters and sorts the sessions for the active tab and builds one card per session, with a status
 * badge, a platform badge, and either a Join button or an inert state label. Tapping Join runs
 * course-lock and device-lease checks before launching. Zoom uses the native Zoom service, YouTube
 * pushes an in-app player page, and anything else or any failure falls back to the system
 * launcher. When the server reports the primary Zoom session full, the flow moves to its linked
 * alternative. _filter is the state shared by SetActiveTab, LoadAsync and FilterForTab, and
 * ShowOnly switches among four content views while a separate status banner carries join messages.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using WelriNix.Maui.Student.Components.Shared;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Hybrid;
using WelriNix.Maui.Student.Services.Vision;
using WelriNix.Maui.Student.Services.Zoom;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class ScheduleSection : ContentView
{
    /// <summary>
    /// Window for "Starting Soon". A session whose start is no more than 15 minutes ahead counts as
    /// joinable. With start at 10:00 and now 9:47, now+15 is 10:02, which is at or after the start,
    /// so the state is Starting Soon. At 9:44, now+15 is 9:59 and the session stays Scheduled.
    /// </summary>
    private const int EarlyJoinGraceMinutes = 15;

    /// <summary>
    /// Each view instance builds its own service objects with new(). Only the Zoom service is
    /// looked up from the platform service provider, and that happens at join time.
    /// </summary>
    private readonly DashboardApiService _api = new();
    private readonly CoursesApiService _coursesApi = new();
    private readonly PlaybackLeaseService _leaseService = new();
    private readonly DeviceIdService _deviceIdService = new();
    private readonly LiveSessionApiService _liveApi = new();

    // Current filter tab: "Upcoming" (default), "Live", or "Past".
    private string _filter = "Upcoming";

    /// <summary>
    /// The constructor sets tab styling and starts the first load for the default "Upcoming" tab.
    /// </summary>
    public ScheduleSection()
    {
        // InitializeComponent must run first, because SetActiveTab and LoadAsync touch the named
        // XAML elements it creates.
        InitializeComponent();
        SetActiveTab();
        // The Task is not awaited. Construction returns while LoadingView is shown, and the fetch
        // and row building finish later on the same context.
        LoadAsync();
    }

    /// <summary>
    /// The three tab handlers are async void event handlers that differ only in the filter name
    /// they pass on.
    /// </summary>
    private async void OnUpcomingTabTapped(object? sender, TappedEventArgs e)
    {
        await SwitchTabAsync("Upcoming");
    }

    private async void OnLiveTabTapped(object? sender, TappedEventArgs e)
    {
        await SwitchTabAsync("Live");
    }

    private async void OnPastTabTapped(object? sender, TappedEventArgs e)
    {
        await SwitchTabAsync("Past");
    }

    /// <summary>
    /// Tapping the tab that is already active does nothing, so no refetch happens. Any other tab
    /// updates the styling first and then reloads from the server.
    /// </summary>
    private async Task SwitchTabAsync(string filter)
    {
        if (_filter == filter)
        {
            return; // Already on this tab.
        }

        // _filter must be set before LoadAsync because FilterForTab and the empty-state text
        // choice both read it.
        _filter = filter;
        SetActiveTab();
        await LoadAsync();
    }

    private void SetActiveTab()
    {
        // Assumes the application resource dictionary defines these keys as Color values; the cast
        // would fail for any other type.
        var gold = (Color)Application.Current!.Resources["WelsatroGold"];
        var white = (Color)Application.Current!.Resources["WelsatroWhite"];
        var ink = (Color)Application.Current!.Resources["WelsatroInk"];
        var border = (Color)Application.Current!.Resources["WelsatroBorder"];

        // Local helper. The active tab gets a gold fill, no stroke and white text. An inactive tab
        // gets a white fill, a 1-unit border stroke and ink text.
        void Style(Border tabBorder, Label tabLabel, bool active)
        {
            tabBorder.BackgroundColor = active ? gold : white;
            tabBorder.Stroke = active ? Colors.Transparent : border;
            tabBorder.StrokeThickness = active ? 0 : 1;
            tabLabel.TextColor = active ? white : ink;
        }

        // The comparisons are exact and case-sensitive, so only the three literal filter names
        // ever highlight a tab.
        Style(UpcomingTabBorder, UpcomingTabLabel, _filter == "Upcoming");
        Style(LiveTabBorder, LiveTabLabel, _filter == "Live");
        Style(PastTabBorder, PastTabLabel, _filter == "Past");
    }

    /// <summary>
    /// Every call fetches fresh data. A tab switch never reuses the previous list; it refetches and
    /// filters on the client.
    /// </summary>
    private async Task LoadAsync()
    {
        // Clears any join message left from an earlier tap before the list is rebuilt.
        HideStatus();
        ShowOnly(LoadingView);

        // includeAllStatuses is true so ended and cancelled sessions come back for the Past tab.
        // With pageSize 50, only the first 50 sessions the server returns take part in filtering.
        var (ok, error, sessions) = await _api.GetLiveSessionsAsync(includeAllStatuses: true, pageSize: 50);
        if (!ok)
        {
            // Shows the server's error text when there is one, otherwise a generic message, and
            // leaves any previous rows in the container but hidden.
            ErrorLabel.Text = error ?? "Couldn't load your schedule.";
            ShowOnly(ErrorView);
            return;
        }

        // Tab membership and sort order are decided here. The count decides between the empty
        // state and the list.
        var shown = FilterForTab(sessions);

        // Each section shows:
        //   Upcoming -> anything not ended or cancelled
        //   Live     -> live only (Live Now)
        //   Past     -> ended / cancelled
        if (shown.Count == 0)
        {
            (EmptyStateTitleLabel.Text, EmptyStateSubtitleLabel.Text) = _filter switch
            {
                "Live" => ("No sessions are live right now",
                    "Nothing is streaming at the moment. Check the Upcoming tab for what's next."),
                "Past" => ("No past sessions",
                    "Sessions that have ended or were cancelled will appear here."),
                _ => ("No upcoming live sessions",
                    "No live sessions scheduled in your enrolled courses. Check back later!")
            };
            // The empty-state title and subtitle were chosen per tab just above. Unknown filter
            // values get the Upcoming wording through the default arm.
            ShowOnly(EmptyStateView);
            return;
        }

        // Only row construction is guarded here. Fetch failures arrive through the ok flag, not as
        // exceptions.
        try
        {
            // Clearing first makes a tab switch replace the rows instead of appending to the
            // previous tab's cards.
            SessionsListContainer.Children.Clear();

            foreach (var session in shown)
            {
                SessionsListContainer.Children.Add(BuildSessionRow(session));
            }

            ShowOnly(SessionsListContainer);
        }
        catch (Exception ex)
        {
            // The exception is logged with a context tag, and the student sees a display error
            // rather than a fetch error.
            CrashLogger.Log(ex, "ScheduleSection.LoadAsync");
            ErrorLabel.Text = "Couldn't display your schedule. Please try again.";
            ShowOnly(ErrorView);
        }
    }

    // ---- Time/state logic ----

    /// <summary>
    /// Derive an effective display state. Ended and Cancelled always win —
    /// they are never treated as joinable.
    /// </summary>
    private static string EffectiveState(StudentLiveSessionDto s)
    {
        // State is preferred over Status, and both are trimmed and lowercased. With State null and
        // Status " Ended ", raw becomes "ended". The terminal strings and "live" are settled
        // before any clock logic runs.
        var raw = (s.State ?? s.Status ?? string.Empty).Trim().ToLowerInvariant();
        if (raw == "ended")
        {
            return "Ended";
        }

        // Accepts both spellings and always returns the single display form "Cancelled", which
        // FilterForTab and BuildStatusBadge rely on.
        if (raw is "cancelled" or "canceled")
        {
            return "Cancelled";
        }

        if (raw == "live")
        {
            return "Live Now";
        }

        // Trust the server verdict.
        if (s.IsJoinable == true)
        {
            // A server joinable flag makes the session Live Now even when the times below would
            // say Scheduled or Ended.
            return "Live Now";
        }

        // Without a start time no clock comparison is possible, so the session stays Scheduled
        // whatever its duration or end.
        if (s.ScheduledStartAt is not { } startOffset)
        {
            return "Scheduled";
        }

        var now = DateTimeOffset.UtcNow;
        // Both sides are compared in UTC so offsets from the server don't shift the result.
        var start = startOffset.ToUniversalTime();

        // The end comes from ScheduledEndAt, or else from start plus DurationMinutes. For start
        // 10:00 and 60 minutes the end is 11:00. At 10:30 the session is Live Now; at exactly
        // 11:00 it is Ended because the comparison is <=. With neither field the end stays null,
        // and the session stays Live Now for as long as it has started.
        DateTimeOffset? end = s.ScheduledEndAt?.ToUniversalTime();
        if (end is null && s.DurationMinutes is { } duration)
        {
            end = start.AddMinutes(duration);
        }

        // A past end time wins even if the state string lags behind.
        if (end is { } endTime && endTime <= now)
        {
            return "Ended";
        }

        if (start <= now && (end is null || end.Value > now))
        {
            return "Live Now";
        }

        // This is only reached when start is after now, since every start <= now case returned
        // above.
        if (start <= now.AddMinutes(EarlyJoinGraceMinutes))
        {
            return "Starting Soon";
        }

        return "Scheduled";
    }

    /// <summary>
    /// Only Live Now and Starting Soon allow joining. Scheduled, Ended and Cancelled rows get the
    /// grey label instead.
    /// </summary>
    private static bool IsJoinAllowed(StudentLiveSessionDto s)
    {
        var state = EffectiveState(s);
        return state is "Live Now" or "Starting Soon";
    }

    /// <summary>
    /// Decide which sessions belong in the active tab.
    /// Live         = Live Now only.
    /// Upcoming     = everything not ended and not cancelled.
    /// Past         = Ended + Cancelled.
    /// </summary>
    private List<StudentLiveSessionDto> FilterForTab(List<StudentLiveSessionDto> sessions)
    {
        // Upcoming is a superset of Live, because it keeps Live Now, Starting Soon and Scheduled.
        // Any filter value other than Live or Past takes the Upcoming branch.
        IEnumerable<StudentLiveSessionDto> shown = _filter switch
        {
            "Live" => sessions.Where(s => EffectiveState(s) == "Live Now"),
            "Past" => sessions.Where(s =>
            {
                var st = EffectiveState(s);
                return st == "Ended" || st == "Cancelled";
            }),
            _ => sessions.Where(s =>
            {
                var st = EffectiveState(s);
                return st != "Ended" && st != "Cancelled";
            })
        };

        // Past is newest first, and sessions without a start time sink to the end through
        // MinValue. The other tabs are oldest first, with missing start times last through
        // MaxValue.
        shown = _filter == "Past"
            ? shown.OrderByDescending(s => s.ScheduledStartAt ?? DateTimeOffset.MinValue)
            : shown.OrderBy(s => s.ScheduledStartAt ?? DateTimeOffset.MaxValue);

        // ToList runs the filter now, reading the clock once per session. BuildSessionRow calls
        // EffectiveState again, so the badge reflects the clock at render time.
        return shown.ToList();
    }

    /// <summary>
    /// Builds a card as a two-column grid. The star-width left column holds the title, badge, meta
    /// line and platform row; the auto-width right column holds the Join button or the state label.
    /// </summary>
    private View BuildSessionRow(StudentLiveSessionDto session)
    {
        var ink = (Color)Application.Current!.Resources["WelsatroInk"];
        var gray500 = (Color)Application.Current!.Resources["WelsatroGray500"];

        var leftCol = new VerticalStackLayout { Spacing = 6 };

        var topRow = new HorizontalStackLayout { Spacing = 8 };
        topRow.Children.Add(new Label
        {
            Text = session.Title ?? "Live session",
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = ink,
            VerticalOptions = LayoutOptions.Center
        });
        // Passes display strings such as "Live Now", which BuildStatusBadge lowercases to pick
        // colors.
        topRow.Children.Add(BuildStatusBadge(EffectiveState(session)));
        leftCol.Children.Add(topRow);

        // The meta line joins the section name, local start time and "60 min" style duration with
        // a middle dot. A zero or negative duration is dropped, and the line is omitted entirely
        // when all three are missing.
        var metaParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(session.SectionName))
        {
            metaParts.Add(session.SectionName!);
        }
        if (session.ScheduledStartAt is { } scheduledStart)
        {
            // Converted to device local time. Day and month names follow the current culture.
            metaParts.Add(scheduledStart.ToLocalTime().ToString("ddd, MMM d 'at' h:mm tt"));
        }
        if (session.DurationMinutes is { } duration and > 0)
        {
            metaParts.Add($"{duration} min");
        }

        if (metaParts.Count > 0)
        {
            leftCol.Children.Add(new Label
            {
                Text = string.Join(" · ", metaParts),
                FontSize = 12,
                TextColor = gray500
            });
        }

        leftCol.Children.Add(BuildPlatformRow(session.Platform));

        var rowGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 12
        };

        Grid.SetColumn(leftCol, 0);
        rowGrid.Children.Add(leftCol);

        // Join needs both a joinable state and a non-blank JoinUrl. A joinable session without a
        // link lands in the else branch: Starting Soon keeps its label, while Live Now reaches the
        // default arm and reads "Scheduled".
        if (IsJoinAllowed(session) && !string.IsNullOrWhiteSpace(session.JoinUrl))
        {
            var joinBtn = new Border
            {
                BackgroundColor = (Color)Application.Current!.Resources["WelsatroGold"],
                Stroke = Colors.Transparent,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(16, 9),
                VerticalOptions = LayoutOptions.Center,
                Content = new Label
                {
                    Text = "Join",
                    FontSize = 13,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Colors.White
                }
            };

            // Each row captures its own session. The Command runs the async method without
            // awaiting its Task, so every tap starts an independent join attempt.
            joinBtn.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => OnJoinTappedAsync(session))
            });

            Grid.SetColumn(joinBtn, 1);
            rowGrid.Children.Add(joinBtn);
        }
        else
        {
            // Non-joinable sessions show their real state, not a generic "Not Live".
            var displayState = EffectiveState(session);
            var buttonLabel = displayState switch
            {
                "Ended" => "Ended",
                "Cancelled" => "Cancelled",
                "Starting Soon" => "Starting Soon",
                _ => "Scheduled"
            };

            // Same shape and padding as Join but grey and with no gesture recognizer, so tapping
            // it does nothing.
            var notYetBtn = new Border
            {
                BackgroundColor = (Color)Application.Current!.Resources["WelsatroGray100"],
                Stroke = Colors.Transparent,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(16, 9),
                VerticalOptions = LayoutOptions.Center,
                Content = new Label
                {
                    Text = buttonLabel,
                    FontSize = 13,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = gray500
                }
            };

            Grid.SetColumn(notYetBtn, 1);
            rowGrid.Children.Add(notYetBtn);
        }

        var rowBorder = new Border
        {
            BackgroundColor = (Color)Application.Current!.Resources["WelsatroWhite"],
            Stroke = (Color)Application.Current!.Resources["WelsatroBorder"],
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(16, 14),
            StrokeThickness = 1,
            Content = rowGrid
        };

        return rowBorder;
    }

    /// <summary>
    /// Matches on the trimmed, lowercased text. "live" and "live now" both read "Live" in green.
    /// Starting soon, scheduled and postponed are amber, cancelled is red, and ended is grey. Any
    /// other text shows as given in grey, and blank text shows an em dash.
    /// </summary>
    private static View BuildStatusBadge(string status)
    {
        var (bgColor, borderColor, textColor, label) = (status ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "live" => ((Color)Application.Current!.Resources["WelsatroGreenBg"],
                (Color)Application.Current!.Resources["WelsatroGreenBorder"],
                (Color)Application.Current!.Resources["WelsatroGreenText"], "Live"),
            "live now" => ((Color)Application.Current!.Resources["WelsatroGreenBg"],
                (Color)Application.Current!.Resources["WelsatroGreenBorder"],
                (Color)Application.Current!.Resources["WelsatroGreenText"], "Live"),
            "starting soon" => ((Color)Application.Current!.Resources["WelsatroAmberBg"],
                (Color)Application.Current!.Resources["WelsatroAmberBorder"],
                (Color)Application.Current!.Resources["WelsatroAmberText"], "Starting Soon"),
            "scheduled" => ((Color)Application.Current!.Resources["WelsatroAmberBg"],
                (Color)Application.Current!.Resources["WelsatroAmberBorder"],
                (Color)Application.Current!.Resources["WelsatroAmberText"], "Scheduled"),
            "postponed" => ((Color)Application.Current!.Resources["WelsatroAmberBg"],
                (Color)Application.Current!.Resources["WelsatroAmberBorder"],
                (Color)Application.Current!.Resources["WelsatroAmberText"], "Postponed"),
            "cancelled" => ((Color)Application.Current!.Resources["WelsatroRedBg"],
                (Color)Application.Current!.Resources["WelsatroRedBorder"],
                (Color)Application.Current!.Resources["WelsatroRedText"], "Cancelled"),
            "ended" => ((Color)Application.Current!.Resources["WelsatroGray100"],
                (Color)Application.Current!.Resources["WelsatroBorder"],
                (Color)Application.Current!.Resources["WelsatroGray500"], "Ended"),
            _ => ((Color)Application.Current!.Resources["WelsatroGray100"],
                (Color)Application.Current!.Resources["WelsatroBorder"],
                (Color)Application.Current!.Resources["WelsatroGray500"], string.IsNullOrWhiteSpace(status) ? "—" : status)
        };

        // Small pill with a 1-unit stroke in the chosen border color, centered vertically beside
        // the title.
        var badge = new Border
        {
            BackgroundColor = bgColor,
            Stroke = borderColor,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(9, 3),
            StrokeThickness = 1,
            VerticalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = label,
                FontSize = 10,
                FontAttributes = FontAttributes.Bold,
                TextColor = textColor
            }
        };

        return badge;
    }

    /// <summary>
    /// YouTube is tested before Zoom, so a platform string containing both words gets the YT badge.
    /// Anything unrecognized, including blank, gets a grey dot.
    /// </summary>
    private static View BuildPlatformRow(string? platform)
    {
        var gray500 = (Color)Application.Current!.Resources["WelsatroGray500"];

        string badgeText;
        Color badgeColor;

        if (IsYouTube(platform))
        {
            badgeText = "YT";
            badgeColor = Color.FromArgb("#C4302B");
        }
        else if (IsZoom(platform))
        {
            badgeText = "Z";
            badgeColor = Color.FromArgb("#2D8CFF");
        }
        else
        {
            badgeText = "●";
            badgeColor = gray500;
        }

        var row = new HorizontalStackLayout { Spacing = 6 };

        var badge = new Border
        {
            BackgroundColor = badgeColor,
            Stroke = Colors.Transparent,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Padding = new Thickness(6, 2),
            VerticalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = badgeText,
                FontSize = 9,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White
            }
        };

        row.Children.Add(badge);

        // Blank platform reads "Live class" and YouTube reads "YouTube Live". Every other value,
        // Zoom included, shows the raw platform string.
        var labelText = string.IsNullOrWhiteSpace(platform)
            ? "Live class"
                        : IsYouTube(platform) ? "YouTube Live" : platform;

        row.Children.Add(new Label
        {
            Text = labelText,
            FontSize = 12,
            TextColor = gray500,
            VerticalOptions = LayoutOptions.Center
        });

        return row;
    }

    // The platform string is free-form, so detect each platform explicitly.
    private static bool IsYouTube(string? platform)
    {
        // A case-insensitive substring test, so "YouTube Live" and "youtube" both match. IsZoom
        // below works the same way with "zoom".
        return !string.IsNullOrWhiteSpace(platform) &&
               platform.Contains("youtube", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsZoom(string? platform)
    {
        return !string.IsNullOrWhiteSpace(platform) &&
               platform.Contains("zoom", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Join flow: link check, course access and lock checks, then a platform-specific path. The
    /// Zoom native path returns on both success and handled failure. Only a missing service or an
    /// exception falls through, and YouTube falls through when it can't open in-app.
    /// </summary>
    private async Task OnJoinTappedAsync(StudentLiveSessionDto session)
    {
        // Rows only offer Join when JoinUrl is set, but the link is checked again here because
        // later launcher calls rely on it being non-null.
        if (string.IsNullOrWhiteSpace(session.JoinUrl))
        {
            ShowStatus("This session doesn't have a join link yet. Please contact your admin or faculty.");
            return;
        }

        HideStatus();

        // Policy: a locked course blocks live sessions too.
        var access = await ResolveAccessAsync(session.CourseId);
        // access can be null when there is no course id, the course list fetch fails, or the
        // course is not found. A null access never blocks, and it also turns off casting and
        // watermark below.
        var (locked, lockReason) = await IsBlockedByCourseLockAsync(access);
        if (locked)
        {
            ShowStatus(lockReason ?? "This course is locked to another device.");
            return;
        }

        if (IsZoom(session.Platform))
        {
            // Second screen is allowed only if the course permits casting.
            var allowSecondScreen = access?.AllowCasting == true;

            // A null result means the display setup is acceptable. Any other result is a message
            // shown to the student.
            var restriction = DisplayConfigurationCheck.GetDisplayRestrictionReason(allowSecondScreen);
            if (restriction != null)
            {
                ShowStatus(restriction);
                return;
            }

            if (ScreenShareDetection.IsScreenSharingActive())
            {
                ShowStatus("This live session can't be joined while screen sharing is active.");
                return;
            }

            // Join inside the app through the native Zoom service when it is available;
            // otherwise fall back to opening the link in the browser.
            try
            {
                // The native service comes from the platform service provider. When it is absent,
                // zoom stays null and execution leaves the try block for the launcher.
                var zoom = Microsoft.Maui.IPlatformApplication.Current?.Services?
                    .GetService(typeof(IZoomService)) as IZoomService;

                // The explicit meeting id wins over parsing the join link. The password falls back
                // from ZoomMeetingPassword to JoinPasscode to an empty string.
                var meetingNumber = !string.IsNullOrWhiteSpace(session.ZoomMeetingId)
                    ? session.ZoomMeetingId
                    : ExtractZoomMeetingNumber(session.JoinUrl);
                var password = session.ZoomMeetingPassword ?? session.JoinPasscode ?? string.Empty;

                // This check runs before the zoom null test, so a missing meeting number ends the
                // attempt even where the browser fallback would otherwise apply.
                if (string.IsNullOrWhiteSpace(meetingNumber))
                {
                    ShowStatus(ZoomResult.DescribeFor(ZoomJoinOutcome.MissingMeetingNumber));
                    return;
                }

                if (zoom is not null)
                {
                    ShowStatus("Joining the live session…");

                    // The server join call comes before SDK setup. Its result decides capacity and
                    // can supply the SDK key, JWT and join URL. A null result is not treated as
                    // full, and the flow continues.
                    var join = await _liveApi.ZoomJoinAsync(session.LiveSessionId);
                    if (join is not null && !join.IsJoinable)
                    {
                        // Primary session is full — move to its linked alternative.
                        await HandlePrimaryFullAsync(join, access);
                        return;
                    }

                    // No SDK credentials yet — show a clear state instead of launching
                    // a meeting that fails silently.
                    var credentials = await ZoomCredentials.ResolveAsync(join?.SdkKey, join?.SdkJwt);
                    if (credentials is null)
                    {
                        // Each failure after the server join fires ZoomLeaveAsync without awaiting
                        // it, so the server-side join is undone before returning.
                        _ = _liveApi.ZoomLeaveAsync(session.LiveSessionId);
                        ShowStatus(ZoomResult.DescribeFor(ZoomJoinOutcome.MissingCredentials));
                        return;
                    }

                    var (sdkKey, sdkJwt) = credentials.Value;

                    var authCache = await Services.Offline.AuthUserCache.LoadAsync();
                    // The meeting display name is the cached user's trimmed full name, or
                    // "Student" when the cache or name is missing.
                    var displayName = string.IsNullOrWhiteSpace(authCache?.FullName) ? "Student" : authCache!.FullName!.Trim();

                    var init = await zoom.InitAsync(sdkKey, sdkJwt);
                    if (!init.Success)
                    {
                        _ = _liveApi.ZoomLeaveAsync(session.LiveSessionId);
                        ShowStatus(init.Message ?? ZoomResult.DescribeFor(init.Outcome));
                        return;
                    }

                    // Release the Zoom seat when this meeting actually ends so it frees immediately.
                    var scheduleZoomSessionId = session.LiveSessionId;
                    var scheduleLeaveApi = new LiveSessionApiService();
                    // The flag and the self-unsubscribe together make the end handler send at most
                    // one leave, even if MeetingEnded fires more than once. The leave uses its own
                    // LiveSessionApiService instance.
                    var scheduleLeaveFired = false;

                    Action? onScheduleZoomEnded = null;

                    onScheduleZoomEnded = () =>
                    {
                        zoom.MeetingEnded -= onScheduleZoomEnded;
                        onScheduleZoomEnded = null;
                        if (!scheduleLeaveFired)
                        {
                            scheduleLeaveFired = true;
                            _ = scheduleLeaveApi.ZoomLeaveAsync(scheduleZoomSessionId);
                        }
                    };

                    // The handler is subscribed before JoinMeetingAsync so an end event raised
                    // during or right after the join is still caught.
                    zoom.MeetingEnded += onScheduleZoomEnded;

                    var result = await zoom.JoinMeetingAsync(
                        meetingNumber: meetingNumber,
                        password: password,
                        displayName: displayName,
                        joinUrl: join?.JoinUrl ?? session.JoinUrl ?? string.Empty,
                        allowSecondScreen: allowSecondScreen);

                    if (!result.Success)
                    {
                        // On a failed join the handler is removed and the leave is sent directly.
                        // The flag stays false, but with the handler gone it can't fire again.
                        zoom.MeetingEnded -= onScheduleZoomEnded;
                        _ = scheduleLeaveApi.ZoomLeaveAsync(scheduleZoomSessionId);
                        ShowStatus(result.Message ?? ZoomResult.DescribeFor(result.Outcome));
                        return;
                    }

                    HideStatus();
                    return;
                }
            }
            catch (Exception zoomEx)
            {
                // Logs the error and shows a banner, then continues to the launcher so the student
                // can still attend in a browser.
                CrashLogger.Log(zoomEx, "ScheduleSection.ZoomJoin");
                // Fall through to browser.
                ShowStatus("Couldn't open Zoom in the app. Trying your browser instead…");
            }
        }

        // YouTube Live sessions open inside the app when possible; if that screen
        // can't be opened, the browser is used instead.
        if (IsYouTube(session.Platform))
        {
            // A link whose video id can't be parsed skips the in-app player and goes straight to
            // the launcher.
            var videoId = ExtractYouTubeVideoId(session.JoinUrl);
            if (videoId is not null)
            {
                try
                {
                    // Watermark and casting come from the course access flags. Both are off when
                    // access is null.
                    var watermarkText = await WatermarkResolver.ResolveAsync(
                        access?.WatermarkEnabled == true, access?.WatermarkText);

                    var allowCast = access?.AllowCasting == true;

                    // Navigation comes from the first window's page. If none is available the
                    // in-app push is skipped and the launcher opens the link.
                    var navigation = Application.Current?.Windows[0].Page?.Navigation;
                    if (navigation is not null)
                    {
                        await navigation.PushAsync(new LiveWebPlayerPage(
                            session.LiveSessionId,
                            videoId,
                            session.Title ?? "Live session",
                            session.JoinUrl,
                            allowCast,
                            watermarkText));
                        return;
                    }
                }
                catch (Exception ytEx)
                {
                    CrashLogger.Log(ytEx, "ScheduleSection.OpenInAppLive");
                    // If the in-app screen could not be opened, still let the student watch.
                }
            }
        }

        // Everything else — Zoom fallback, YouTube parse failure, other platforms —
        // opens externally and never stops the student from attending.
        try
        {
            // JoinUrl is non-null here because the guard at the top returned on blank links.
            await Launcher.OpenAsync(session.JoinUrl!);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "ScheduleSection.OnJoinTappedAsync");
            // The failure text mentions YouTube only when the platform string matches it.
            ShowStatus(IsYouTube(session.Platform)
                ? "Couldn't open this YouTube Live session. Check your connection and try again."
                : "Couldn't open this session. Check your connection and try again.");
        }
    }

    // ---- Capacity fallback ---------------------------------------------------

    /// <summary>
    /// Primary session is full — join its linked alternative instead.
    /// </summary>
    private async Task HandlePrimaryFullAsync(ZoomJoinResult join, UserCourseAccessDto? access)
    {
        // With no linked alternative, the student only gets a full message. When MaxAttendees is
        // known it includes the count, for example "(48/50)".
        var linked = join.LinkedSession;

        if (linked is null)
        {
            var count = join.MaxAttendees is { } max
                ? $"This session is full ({join.CurrentAttendees}/{max}). Please try again shortly."
                : "This session is full. Please try again shortly.";
            ShowStatus(count);
            return;
        }

        // Status is compared case-sensitively here, unlike EffectiveState. A Scheduled alternative
        // with minutes known reports the wait, and an Ended one with a recording opens the
        // recording. Everything else reports that both are full.
        if (linked.IsJoinable != true)
        {
            // Tell the truth about WHY the alternative isn't joinable.
            ShowStatus(linked.Status == "Scheduled" && linked.MinutesUntilStart is { } minutes
                ? $"This session is full and the alternative session starts in {minutes} min. Please try again then."
                : linked.Status == "Ended" && !string.IsNullOrWhiteSpace(linked.RecordingUrl)
                    ? "This session is full. The alternative session has ended — opening its recording…"
                    : "This session and its alternative session are both full right now. Please contact the admin.");

            if (linked.Status == "Ended" && !string.IsNullOrWhiteSpace(linked.RecordingUrl))
            {
                // Launcher errors are swallowed because the banner has already told the student
                // the recording is opening.
                try { await Launcher.OpenAsync(linked.RecordingUrl); } catch { }
            }
            return;
        }

        if (IsZoom(linked.Platform))
        {
            ShowStatus("This session is full — opening the alternative Zoom session…");
            await JoinLinkedZoomAsync(linked, access);
        }
        else if (IsYouTube(linked.Platform))
        {
            ShowStatus("This session is full — opening the alternative YouTube session…");
            await OpenLinkedYouTubeAsync(linked, access);
        }
        else
        {
            // The URL preference order is HLS playback URL, then join URL, then embed code. The
            // server join call is fired without awaiting, and only after the launcher succeeds.
            var url = linked.PlaybackHlsUrl ?? linked.JoinUrl ?? linked.EmbedCode;
            if (!string.IsNullOrWhiteSpace(url))
            {
                ShowStatus("This session is full — opening the alternative session…");
                try
                {
                    await Launcher.OpenAsync(url!);
                    _ = _liveApi.ZoomJoinAsync(linked.LiveSessionId);
                    HideStatus();
                }
                catch (Exception ex)
                {
                    CrashLogger.Log(ex, "ScheduleSection.OpenLinkedGeneric");
                    ShowStatus("This session is full and the alternative session couldn't be opened. Please contact the admin.");
                }
            }
            else
            {
                ShowStatus("This session is full and the alternative session has no join link. Please contact the admin.");
            }
        }
    }

    /// <summary>
    /// Joins the alternative Zoom session with the same display and screen-share checks as the
    /// primary. There is no capacity call here, because the alternative already reported joinable.
    /// Missing meeting numbers or a missing native service fall back to the browser.
    /// </summary>
    private async Task JoinLinkedZoomAsync(StudentLiveSessionDto linked, UserCourseAccessDto? access)
    {
        try
        {
            var allowSecondScreen = access?.AllowCasting == true;

            var restriction = DisplayConfigurationCheck.GetDisplayRestrictionReason(allowSecondScreen);
            if (restriction is not null)
            {
                ShowStatus(restriction);
                return;
            }

            if (ScreenShareDetection.IsScreenSharingActive())
            {
                ShowStatus("This live session can't be joined while screen sharing is active.");
                return;
            }

            var zoom = Microsoft.Maui.IPlatformApplication.Current?.Services?
                .GetService(typeof(IZoomService)) as IZoomService;

            var meetingNumber = !string.IsNullOrWhiteSpace(linked.ZoomMeetingId)
                ? linked.ZoomMeetingId
                : ExtractZoomMeetingNumber(linked.ZoomJoinUrl ?? linked.JoinUrl);
            var password = linked.ZoomMeetingPassword ?? linked.JoinPasscode ?? string.Empty;

            if (string.IsNullOrWhiteSpace(meetingNumber))
            {
                // Without a meeting number the link is opened in the browser, and the server join
                // call follows the launch without being awaited.
                var fallback = linked.ZoomJoinUrl ?? linked.JoinUrl;
                if (!string.IsNullOrWhiteSpace(fallback))
                {
                    await Launcher.OpenAsync(fallback!);
                    _ = _liveApi.ZoomJoinAsync(linked.LiveSessionId);
                    HideStatus();
                    return;
                }

                ShowStatus("The alternative Zoom session has no valid meeting link. Please contact the admin.");
                return;
            }

            // Reached only with a valid meeting number. The student is seated through the browser,
            // and no message is shown if no URL exists.
            if (zoom is null)
            {
                // No native SDK path — hand off to the browser so the student is still seated.
                var browserUrl = linked.ZoomJoinUrl ?? linked.JoinUrl;
                if (!string.IsNullOrWhiteSpace(browserUrl))
                {
                    await Launcher.OpenAsync(browserUrl!);
                    _ = _liveApi.ZoomJoinAsync(linked.LiveSessionId);
                    HideStatus();
                }
                return;
            }

            // Credentials come from the linked session's own SdkKey and SdkJwt, not from a server
            // join response.
            var credentials = await ZoomCredentials.ResolveAsync(linked.SdkKey, linked.SdkJwt);
            if (credentials is null)
            {
                ShowStatus(ZoomResult.DescribeFor(ZoomJoinOutcome.MissingCredentials));
                return;
            }

            var (sdkKey, sdkJwt) = credentials.Value;

            var authCache = await Services.Offline.AuthUserCache.LoadAsync();
            var displayName = string.IsNullOrWhiteSpace(authCache?.FullName) ? "Student" : authCache!.FullName!.Trim();

            var init = await zoom.InitAsync(sdkKey, sdkJwt);
            if (!init.Success)
            {
                ShowStatus(init.Message ?? ZoomResult.DescribeFor(init.Outcome));
                return;
            }

            var linkedId = linked.LiveSessionId;
            var leaveApi = new LiveSessionApiService();
            var leaveFired = false;

            Action? onEnded = null;

            onEnded = () =>
            {
                zoom.MeetingEnded -= onEnded;
                onEnded = null;
                if (!leaveFired)
                {
                    leaveFired = true;
                    _ = leaveApi.ZoomLeaveAsync(linkedId);
                }
            };

            zoom.MeetingEnded += onEnded;

            // Seat the student on the fallback too.
            var seat = _liveApi.ZoomJoinAsync(linkedId);

            // The server join call is already running unawaited, so seating and the SDK join
            // happen concurrently.
            var result = await zoom.JoinMeetingAsync(
                meetingNumber: meetingNumber,
                password: password,
                displayName: displayName,
                joinUrl: linked.ZoomJoinUrl ?? linked.JoinUrl ?? string.Empty,
                allowSecondScreen: allowSecondScreen);

            if (!result.Success)
            {
                zoom.MeetingEnded -= onEnded;
                // The leave is chained after the seat call completes, so the leave request follows
                // the join request instead of racing it.
                _ = seat.ContinueWith(_ => leaveApi.ZoomLeaveAsync(linkedId));
                ShowStatus(result.Message ?? ZoomResult.DescribeFor(result.Outcome));
                return;
            }

            HideStatus();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "ScheduleSection.JoinLinkedZoom");
            ShowStatus("Couldn't open the alternative Zoom session. Please contact the admin.");
        }
    }

    /// <summary>
    /// Opens the alternative YouTube session. The link prefers YouTubeWatchUrl over JoinUrl. An
    /// unparseable id goes to the browser, a parsed id pushes the in-app player, and with no
    /// navigation available it falls back to the browser.
    /// </summary>
    private async Task OpenLinkedYouTubeAsync(StudentLiveSessionDto linked, UserCourseAccessDto? access)
    {
        try
        {
            var youTubeUrl = linked.YouTubeWatchUrl ?? linked.JoinUrl;
            var videoId = ExtractYouTubeVideoId(youTubeUrl);

            if (string.IsNullOrWhiteSpace(videoId))
            {
                if (!string.IsNullOrWhiteSpace(youTubeUrl))
                {
                    await Launcher.OpenAsync(youTubeUrl!);
                    _ = _liveApi.YouTubeJoinAsync(linked.LiveSessionId, BuildDeviceInfoSafe());
                    HideStatus();
                    return;
                }

                ShowStatus("The alternative YouTube session has no valid link. Please contact the admin.");
                return;
            }

            var watermarkText = await WatermarkResolver.ResolveAsync(
                access?.WatermarkEnabled == true, access?.WatermarkText);

            var allowCast = access?.AllowCasting == true;

            var navigation = Application.Current?.Windows[0].Page?.Navigation;
            if (navigation is not null)
            {
                // The server join is sent with device info, without awaiting it, and before the
                // page push.
                _ = _liveApi.YouTubeJoinAsync(linked.LiveSessionId, BuildDeviceInfoSafe());

                await navigation.PushAsync(new LiveWebPlayerPage(
                    linked.LiveSessionId,
                    videoId,
                    linked.Title ?? "Live session",
                    youTubeUrl,
                    allowCast,
                    watermarkText));

                HideStatus();
                return;
            }

            // youTubeUrl is non-null here because a video id was parsed from it.
            await Launcher.OpenAsync(youTubeUrl!);
            _ = _liveApi.YouTubeJoinAsync(linked.LiveSessionId, BuildDeviceInfoSafe());
            HideStatus();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "ScheduleSection.OpenLinkedYouTube");
            ShowStatus("Couldn't open the alternative YouTube session. Please contact the admin.");
        }
    }

    /// <summary>
    /// Returns the platform name followed by its version string, or null if reading device info
    /// throws. The join call accepts the null.
    /// </summary>
    private static string? BuildDeviceInfoSafe()
    {
        try
        {
            return $"{DeviceInfo.Platform} {DeviceInfo.VersionString}";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Policy read for this course: download lock + playback-device bind counts.
    /// Never blocks outright when the read fails.
    /// </summary>
    private async Task<UserCourseAccessDto?> ResolveAccessAsync(string? courseId)
    {
        // Fetches the full course list on every join tap and picks the course by a
        // case-insensitive id match. Any failure gives null, which callers treat as not blocked.
        if (string.IsNullOrWhiteSpace(courseId))
        {
            return null;
        }

        try
        {
            var (ok, _, list) = await _coursesApi.GetMyCoursesAsync();
            if (!ok || list is null)
            {
                return null;
            }

            return list.FirstOrDefault(c =>
                string.Equals(c.CourseId, courseId, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "ScheduleSection.ResolveAccess");
            return null;
        }
    }

    /// <summary>
    /// A course locked to ANOTHER device blocks its live sessions here too.
    /// Also re-reads the playback-device device counts for this course.
    /// Never blocks when a check fails.
    /// </summary>
    private async Task<(bool Blocked, string? Reason)> IsBlockedByCourseLockAsync(UserCourseAccessDto? access)
    {
        // Two checks in order: a download lock held by another device, then the playback lease.
        // Either one can block; with no access data nothing blocks.
        if (access is null)
        {
            return (false, null);
        }

        try
        {
            // 1. Download lock: course locked to a different device.
            if (string.Equals(access.DownloadLockStatus, "Locked", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(access.DownloadLockDeviceId))
            {
                // Device ids are compared case-sensitively, unlike the course id lookup.
                var thisDevice = await _deviceIdService.GetDeviceIdAsync();
                if (!string.Equals(access.DownloadLockDeviceId, thisDevice, StringComparison.Ordinal))
                {
                    var lockedName = string.IsNullOrWhiteSpace(access.DownloadLockDeviceName) ? "another device" : access.DownloadLockDeviceName;
                    return (true, $"This course is locked to {lockedName}. You can't join its live sessions on this device until the download is removed there.");
                }
            }

            // 2. Playback-device bind counts: re-read the lease status for this course.
            if (access.Id > 0)
            {
                // The lease check runs only for a positive access Id. With MaxDevices 2,
                // BoundDeviceCount 2 and this device unbound, access is blocked. If the current
                // device is bound, the lease never blocks. MaxDevices 0 disables the capacity
                // part, but an active lease elsewhere still blocks.
                var (ok, _, lease) = await _leaseService.GetLeaseStatusAsync(access.Id);
                if (ok && lease is not null)
                {
                    var atCapacity = lease.MaxDevices > 0 && lease.BoundDeviceCount >= lease.MaxDevices;
                    var otherDeviceActive = lease.ActiveLease is not null;

                    if (!lease.IsCurrentDeviceBound && (atCapacity || otherDeviceActive))
                    {
                        return (true,
                            "This course is linked to another device. Please use that device, or contact your admin or faculty to switch devices.");
                    }
                }
            }

            return (false, null);
        }
        catch (Exception ex)
        {
            // Errors are logged and allow the join, so a failed check never keeps the student out.
            CrashLogger.Log(ex, "ScheduleSection.IsBlockedByCourseLock");
            return (false, null);
        }
    }

    /// <summary>
    /// The meeting number in a Zoom join link: https://zoom.us/j/123456789?pwd=… gives
    /// "123456789". Null when the link has no all-digit path segment.
    /// </summary>
    private static string? ExtractZoomMeetingNumber(string? url)
    {
        // Relative or blank links give null. Otherwise the result is the first path segment made
        // only of ASCII digits, so "/wc/join/987654" gives "987654" and the "j" or "wc" segments
        // are skipped.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        return uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(part => part.All(char.IsAsciiDigit));
    }

    private static string? ExtractYouTubeVideoId(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var host = uri.Host.Replace("www.", string.Empty, StringComparison.OrdinalIgnoreCase);
        string? id = null;

        if (host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase))
        {
            // A youtu.be short link carries the id as its first path segment.
            id = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }
        else if (host.Contains("youtube", StringComparison.OrdinalIgnoreCase))
        {
            var parts = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // The /live/, /embed/ and /shorts/ forms carry the id as the second segment. Any other
            // youtube path falls back to the v query parameter.
            if (parts.Length >= 2 && (parts[0].Equals("live", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("embed", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("shorts", StringComparison.OrdinalIgnoreCase)))
            {
                id = parts[1];
            }
            else
            {
                foreach (var param in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = param.Split('=', 2);
                    if (kv.Length == 2 && kv[0].Equals("v", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the first v parameter is used, and it is unescaped before
                        // validation.
                        id = Uri.UnescapeDataString(kv[1]);
                        break;
                    }
                }
            }
        }

        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        // Cuts off any trailing query, ampersand or path residue, then accepts only ids of 8 to 20
        // characters. An 11-character id passes, while "abc" returns null.
        id = id.Split(['?', '&', '/'])[0];
        if (id.Length < 8 || id.Length > 20)
        {
            return null;
        }

        return id;
    }

    /// <summary>
    /// The banner is independent of ShowOnly, so join messages can appear over the list without
    /// hiding it.
    /// </summary>
    private void ShowStatus(string message)
    {
        StatusLabel.Text = message;
        StatusBorder.IsVisible = true;
    }

    private void HideStatus() => StatusBorder.IsVisible = false;

    // Show exactly one of the four primary view states; hide the rest.
    private void ShowOnly(View target)
    {
        // Visibility is set by reference, so passing any view other than these four hides all of
        // them.
        LoadingView.IsVisible = ReferenceEquals(target, LoadingView);
        ErrorView.IsVisible = ReferenceEquals(target, ErrorView);
        EmptyStateView.IsVisible = ReferenceEquals(target, EmptyStateView);
        SessionsListContainer.IsVisible = ReferenceEquals(target, SessionsListContainer);
    }
}
