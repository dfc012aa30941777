/*
 * Drives the headless app through a course's player page in xUnit tests. Each test starts a
 * signed-in host through Driver, opens a course and its items, and acts as the user by tapping,
 * typing and answering dialogs. Between steps it waits with Until or UntilShows until the screen
 * catches up. Helpers send bridge navigations to the player's web view, fire the 60-second
 * heartbeat timer directly, and read video summaries and lease status from the server through
 * Driver.StandIn. Assertions therefore check both what the screen shows and what the server
 * recorded.
 */
using System.Text.Json.Nodes;
using Headless;
using Microsoft.Maui.Controls.Internals;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Pages.Sections;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

/// Open a course, open each kind of content, the discussion and the video analytics.
public class CoursePlayerTests
{
    const string Learner = Driver.LearnerEmail, LearnerPassword = Driver.LearnerPassword;

    /// <summary>
    /// Waits until PlayerHost is visible and holds a VideoPlayerView, then reads the same host
    /// again to return that view. Later steps depend on the player having opened asynchronously
    /// first.
    /// </summary>
    static VideoPlayerView Player(HeadlessHost h)
    {
        h.Until(() => h.Find<ContentView>("PlayerHost") is { IsVisible: true, Content: VideoPlayerView }, "the player");
        return (VideoPlayerView)h.Find<ContentView>("PlayerHost").Content;
    }

    /// What the player page would tell the app: riobridge:// navigations.
    static void Bridge(HeadlessHost h, params string[] messages)
    {
        var web = h.Find<WebView>("PlayerWebView");
        foreach (var m in messages) ((IWebViewController)web).SendNavigating(new(WebNavigationEvent.NewPage, web.Source, "riobridge://" + m));
        h.Loop.Settle();
    }

    /// <summary>
    /// Watch(h, 3) sends state/playing, then progress/1.00/600.00/7.00, progress/2.00/600.00/8.00
    /// and progress/3.00/600.00/9.00. The video test expects watchedDuration 30 after Watch(h, 30).
    /// </summary>
    static void Watch(HeadlessHost h, int seconds) =>
        Bridge(h, ["state/playing", .. Enumerable.Range(1, seconds).Select(s => $"progress/{s}.00/600.00/{s + 6}.00")]);

    /// A field of the content's summary of video sessions on the stand-in (null: none yet).
    static int? Summary(HeadlessHost h, long access, int content, string field) => (int?)Driver.StandIn(HttpMethod.Get,
        $"https://learn.example/api/video-interactions/my/summary?userCourseAccessId={access}", @as: h)!.AsArray().FirstOrDefault(s => (int)s!["courseContentId"]! == content)?[field];

    /// <summary>
    /// Returns the activeLease node of the lease status for an access id, or null when there is
    /// none. Tests wait for null to see the check-in.
    /// </summary>
    static JsonNode? Lease(HeadlessHost h, long access) => Driver.StandIn(HttpMethod.Get, $"https://api.student-app.example/api/playback-lease/status/{access}", @as: h)!["activeLease"];

    /// The player's page as the screen shows it: the app's local player with the stream it plays.
    const string LocalPlayer = @"web: http://localhost:(\d+)/player\?src=http%3A%2F%2Flocalhost%3A\1%2Fproxy%3Furl%3Dhttps";

    /// <summary>
    /// Tests fire this timer instead of waiting a minute. It is the last running timer with a
    /// 60-second interval, and Last throws if no such timer runs.
    /// </summary>
    static UiTimer Heartbeat(HeadlessHost h) => h.Loop.Timers.Last(t => t.IsRunning && t.Interval == TimeSpan.FromSeconds(60));

    [Fact]
    public void Open_a_course_shows_its_sections_with_filter_search_folders_and_the_level_tree()
    {
        var h = Driver.StartSignedIn().OpenCourse();
        // The progress line shows that the course has loaded, so the assertions below can read the
        // screen.
        h.UntilShows("1 of 5 completed · 20%");
        foreach (var text in new[] { "Getting started", "Linear equations", "1 sub-section · 5 lessons", "Practice and resources", "Meera Iyer" })
            Assert.Contains(text, h.Screen());

        h.Tap("FilterButtonLabel");
        h.Answer("PDF");
        // Choosing from the filter dialog updates the button label, and only then do PDF-only
        // results show.
        h.Until(() => h.Find<Label>("FilterButtonLabel").Text == "PDF", "the PDF filter");
        Assert.Contains("Formula sheet", h.Screen());
        Assert.DoesNotContain("Two-step equations", h.Screen());
        h.Tap("FilterButtonLabel");
        h.Answer("All");
        h.Type("SearchEntry", "equations");
        Assert.Contains("Two-step equations", h.Screen());
        Assert.DoesNotContain("Course handbook", h.Screen());
        h.Tap("SearchClearButton");

        // The toggle switches the list layout, so a section can be tapped open as a folder.
        h.Tap("LayoutToggleIconLabel");
        h.Tap(h.WithText("Linear equations")!);
        Assert.Contains("Solving one-step equations", h.Screen());
        // WithText is limited to ContentListContainer so that the folder's back link is tapped,
        // not the page's.
        h.Tap(h.WithText("‹  Back", h.Find<Element>("ContentListContainer"))!);
        h.Tap("LayoutToggleIconLabel");

        h.Tap("‹  Back");
        // Switches the course content view to the tree option in settings; reopening the course at
        // 181 then shows the level tree.
        h.Tap("SettingsNavItem");
        h.Tap("CourseContentViewTabItem");
        h.Tap("TreeOption");
        h.Tap("CoursesNavItem");
        h.OpenCourse();
        h.UntilShows("Class 10");
        Assert.Contains("1 subject · 2 topics · 4 lessons", h.Screen());
        Assert.Contains("General", h.Screen());
        h.Tap(h.WithText("Class 10")!);
        h.Tap(h.WithText("Equations")!);
        Assert.Contains("Equations explained (audio)", h.Screen());
    }

    [Fact]
    public void Video_plays_through_the_local_player_with_a_lease_heartbeat_and_analytics_sent_once_back_online()
    {
        var h = Driver.StartSignedIn().OpenCourse();
        h.OpenItem("Solving one-step equations");
        var player = Player(h);
        Assert.Matches(LocalPlayer, h.Screen());
        var lease = Lease(h, 1001)!;
        // The lease taken for access 1001 carries the device id stored in preferences.
        Assert.Equal(h.Preferences.Get(Driver.DeviceIdKey, ""), (string)lease["deviceId"]!);

        var before = (DateTimeOffset)lease["lastEventAt"]!;
        Heartbeat(h).Fire();
        // Firing the heartbeat must move the lease's lastEventAt past the value read before.
        h.Until(() => (DateTimeOffset)Lease(h, 1001)!["lastEventAt"]! > before, "the heartbeat");

        Watch(h, 30);
        // The 30 watched seconds are recorded while offline, so after closing the player the
        // summary stays null.
        h.Offline();
        h.Tap(h.WithText("✕", player)!);
        h.Loop.Settle();
        Assert.Null(Summary(h, 1001, 1201, "watchedDuration"));
        h.Offline(false);
        // After the network returns, the queued interaction reaches the server with
        // watchedDuration 30.
        h.Until(() => Summary(h, 1001, 1201, "watchedDuration") == 30, "the interaction sent as the network returns");
        // Closing the player keeps the lease; only leaving the course page checks it in.
        Assert.NotNull(Lease(h, 1001));
        h.Tap("‹  Back");
        h.Until(() => Lease(h, 1001) is null, "the check-in");
    }

    [Fact]
    public void Audio_pdf_scorm_and_open_content_open_in_their_players()
    {
        var h = Driver.StartSignedIn().OpenCourse();
        h.OpenItem("Equations explained (audio)");
        Player(h);
        Assert.Matches(LocalPlayer, h.Screen());
        // Audio playback takes no lease for access 1001.
        Assert.Null(Lease(h, 1001));

        h.OpenItem("Course handbook");
        h.Until(() => h.Find<ContentView>("PdfViewerHost").Content is PdfViewerView v && h.Find<WebView>("PdfWebView", v).Source is UrlWebViewSource, "the PDF");
        Assert.Matches(@"#PdfWebView <WebView> web: http://localhost:\d+/pdf/", h.Screen());
        // Opening the PDF records one open for content 1102 in the summary.
        h.Until(() => Summary(h, 1001, 1102, "openCount") == 1, "the recorded open");

        h.OpenItem("Balance the scale (interactive)");
        h.Until(() => h.Find<WebView>("ScormWebView") is { IsVisible: true, Source: UrlWebViewSource }, "the SCORM player");
        // The SCORM player hides the sidebar until it is closed.
        Assert.False(h.Find<VisualElement>("SidebarPane").IsVisible);
        Assert.Matches(@"#ScormWebView <WebView> web: http://localhost:\d+/index.html", h.Screen());
        h.Tap(h.WithText("✕  Close", h.Find<ContentView>("ScormHost"))!);
        h.Until(() => h.Find<VisualElement>("SidebarPane").IsVisible, "the contents again");

        h.OpenItem("Worksheet on Google Drive");
        var drive = (WebView)h.Find<ContentView>("PdfViewerHost").Content!;
        Assert.Contains("web: https://drive.google.com/file/d/1qWorkSheetLinEq/preview", h.Screen());
        // A download navigation inside the embedded viewer is sent by hand, and the app must
        // cancel it.
        var download = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, drive.Source, "https://drive.google.com/uc?export=download&id=1qWorkSheetLinEq");
        ((IWebViewController)drive).SendNavigating(download);
        Assert.True(download.Cancel);

        h.OpenItem("Worked example on YouTube");
        h.Until(() => h.CurrentPage is LiveWebPlayerPage, "the in-app YouTube player");
        h.Tap("✕");
        h.Until(() => h.CurrentPage is CoursePlayerPage, "the course");
        h.OpenItem("Graphing calculator");
        // An item that leaves the app is shown by a Uri in the recorder's calls.
        h.Until(() => h.Recorder.Calls.OfType<Uri>().Any(u => u.AbsoluteUri == "https://www.desmos.com/calculator"), "the browser");
        h.OpenItem("Key terms flashcards");
        h.UntilShows("Playback for this content type isn't built into the app yet.");
    }

    [Fact]
    public void Empty_course_load_failure_and_the_offline_copy_each_get_their_message()
    {
        var h = Driver.StartSignedIn(Learner, LearnerPassword);
        h.Until(() => h.Card("Study Skills Orientation") is not null, "my courses");
        // Going offline before opening the course gives the connection error rather than a saved
        // copy.
        h.Connectivity.NetworkAccess = NetworkAccess.None;
        h.OpenCourse("Study Skills Orientation");
        h.UntilShows("Couldn't reach the server. Check your connection.");
        h.Tap("‹  Back");
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;
        h.OpenCourse("Study Skills Orientation");
        h.UntilShows("This course doesn't have any content yet.");
        h.Tap("‹  Back");
        // Opening the course online first comes before the offline open that shows the saved-copy
        // message.
        h.OpenCourse();
        h.Tap("‹  Back");
        h.Connectivity.NetworkAccess = NetworkAccess.None;
        h.OpenCourse();
        h.UntilShows("You're offline — showing a saved copy of this course's content list. Progress and new content may be out of date.");
        Assert.Contains("Solving one-step equations", h.Screen());
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;
        h.Loop.Settle();
    }

    [Fact]
    public void Checks_before_opening_run_in_order_watch_time_views_window_network_proctoring()
    {
        var h = Driver.StartSignedIn(Learner, LearnerPassword).OpenCourse("Physics: Mechanics");
        h.OpenItem("Motion in one dimension");
        // Opening items runs these checks in the order the test name gives. The first course
        // already fails the watch-time check.
        h.Alert("Watch time over");
        h.Tap("‹  Back");

        h.OpenCourse();
        // The course allows one open. The first open, with 5 seconds watched and the player
        // closed, makes the server's openCount 1. The second open then hits the views limit.
        h.UntilShows("1 of 1 opens left");
        h.OpenItem("Welcome to algebra");
        Watch(h, 5);
        h.Tap(h.WithText("✕", Player(h))!);
        h.Until(() => Summary(h, 2001, 1101, "openCount") == 1, "the open on the server");
        h.OpenItem("Welcome to algebra");
        h.Alert("Views limit reached");

        h.OpenItem("Solving one-step equations");
        h.UntilShows("You've reached the allowed watch time for this content.");

        // Offline, the audio item fails the network check; the network is restored before the
        // proctoring check.
        h.Connectivity.NetworkAccess = NetworkAccess.None;
        h.OpenItem("Equations explained (audio)");
        h.UntilShows("No internet connection. Connect to the internet, or download this content in advance to watch it offline.");
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;

        h.OpenItem("Chapter recap (proctored)");
        // The proctored item sends the user to the settings page with the 2FA message.
        h.UntilMain("the settings");
        h.UntilShows("This content requires proctoring. Please set up 2FA Authentication before continuing.");
    }

    [Fact]
    public void Download_lock_of_another_device_blocks_playing_here()
    {
        var other = new Driver.OtherDevice();
        // The lock body names the other device's id, so it locks the course to that device.
        object Lock(string action) => new { deviceName = "Pixel 8", courseId = "61825da5-7b4c-444d-b8ef-ad6db1a589ea", deviceId = other.Id, action };
        // The lock is sent before sign-in through the before callback, so the first open meets it.
        var h = Driver.StartSignedIn(before: _ => other.Send("https://app.example/api/playback/download-lock", Lock("lock"))).OpenCourse();
        h.OpenItem("Welcome to algebra");
        h.Alert("Course locked to another device");

        // After unlocking, the test leaves the course and reopens it. The second lock is then sent
        // after the course has loaded, so it is met again when an item is opened.
        other.Send("https://app.example/api/playback/download-lock", Lock("unlock"));
        h.Tap("‹  Back");
        h.Tap("DashboardNavItem");
        h.Tap("CoursesNavItem");
        h.OpenCourse();
        other.Send("https://app.example/api/playback/download-lock", Lock("lock"));
        h.OpenItem("Formula sheet");
        h.UntilShows("This course is locked to Pixel 8. Delete the download there first.");
    }

    [Fact]
    public void Device_in_use_elsewhere_offers_watch_here_and_a_lease_taken_back_stops_playback()
    {
        var other = new Driver.OtherDevice(Learner, LearnerPassword);
        var h = Driver.StartSignedIn(Learner, LearnerPassword).OpenCourse();
        // The other device takes a lease on item 1204 first, so opening it here offers watch here.
        var theirs = (long)other.Send("https://learning-api.example/api/playback/vod/1204", new { })!["leaseId"]!;
        h.OpenItem("Two-step equations");
        h.UntilShows("This course is currently active on Pixel 8.");
        Assert.Contains("Do you want to continue watching here instead?", h.Screen());
        h.Tap("Yes, watch here");
        Player(h);
        other.Send("https://api.student-app.example/api/playback-lease/heartbeat", new { leaseId = theirs }, 409);

        // A force-release for access 2001 takes the lease back. The next heartbeat from this app
        // then stops playback with an alert and hides the player.
        other.Send("https://api.student-app.example/api/playback-lease/force-release", new { userCourseAccessId = 2001 });
        Heartbeat(h).Fire();
        h.Alert("Playback stopped");
        Assert.False(h.Find<VisualElement>("PlayerHost").IsVisible);

        h.OpenItem("Two-step equations");
        Player(h);
        // Reopening takes a new lease with this device's stored id.
        Assert.Equal(h.Preferences.Get(Driver.DeviceIdKey, ""), (string)Lease(h, 2001)!["deviceId"]!);
        ((IWindow)h.Window).Stopped();
        // Stopping the window checks in the lease, as leaving the page does.
        h.Until(() => Lease(h, 2001) is null, "the check-in as the window stops");
    }

    [Fact]
    public void Discussion_lists_posts_and_deletes_ones_own_comment()
    {
        var h = Driver.StartSignedIn().OpenCourse();
        h.OpenItem("Solving one-step equations");
        h.Tap("DiscussionButton");
        h.UntilShows("Why do we subtract from both sides?");
        Assert.Contains("Meera Iyer replied", h.Screen());
        // Delete only appears for one's own comment, and there is none yet.
        Assert.DoesNotContain("Delete", h.Screen());

        h.Type("DiscussionEntry", "Is x = 3 the only answer?");
        h.Tap("DiscussionPostLabel");
        h.UntilShows("Is x = 3 the only answer?");
        // A successful post clears the editor.
        Assert.Equal("", h.Find<Editor>("DiscussionEntry").Text);
        h.Type("DiscussionEntry", "   ");
        h.Tap("DiscussionPostLabel");
        // Whitespace-only text is neither posted nor answered with a dialog.
        Assert.Empty(h.OpenDialogs);
        // 2001 characters is one over the limit the message names.
        h.Type("DiscussionEntry", new string('x', 2001));
        h.Tap("DiscussionPostLabel");
        h.Until(() => h.OpenDialogs.OfType<AlertArguments>().Any(a => a.Message == "Comment must be 2000 characters or less."), "the length message");
        h.Answer("OK");

        h.Tap("Delete");
        // Deleting asks for confirmation, answered with Delete.
        h.Alert("Delete comment", "Delete");
        h.Until(() => !h.Screen().Contains("Is x = 3 the only answer?"), "the comment gone");

        h.Connectivity.NetworkAccess = NetworkAccess.None;
        // Posting while offline gives an Offline alert. After closing, reopening the discussion
        // offline shows its own message.
        h.Tap("DiscussionPostLabel");
        h.Alert("Offline");
        h.Tap("✕");
        h.Tap("DiscussionButton");
        h.Until(() => h.OpenDialogs.OfType<AlertArguments>().Any(a => a.Message == "Discussion is available when you're connected to the internet."), "the offline message");
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;
        h.Loop.Settle();
    }
}
