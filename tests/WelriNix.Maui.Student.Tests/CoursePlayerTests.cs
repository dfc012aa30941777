using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Headless;
using Microsoft.Maui.Controls.Internals;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Pages.Sections;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

/// Jobs J13 (open a course), J14 (open each kind of content), J17 (discussion) and the video analytics of J32.
public class CoursePlayerTests
{
    const string Learner = "learner@example.com", LearnerPassword = "Learner@123", Algebra = "Foundations of Algebra";
    /// Through the stand-in (not the host's offline proxy, which follows the last app's network), and straight to localhost.
    static readonly HttpClient Http = new(new HttpClientHandler { Proxy = new System.Net.WebProxy(Environment.GetEnvironmentVariable("HTTPS_PROXY"), true) });

    static JsonNode? Call(HttpMethod method, string url, string? token = null, string? device = null, object? body = null, int status = 200)
    {
        using var request = new HttpRequestMessage(method, url.StartsWith("http") ? url : "https://api.learning.example/" + url);
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        if (device is not null) { request.Headers.Add("X-Device-Id", device); request.Headers.Add("X-Device-Name", "Pixel 8"); }
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = Http.Send(request);
        Assert.Equal(status, (int)response.StatusCode);
        return JsonNode.Parse(response.Content.ReadAsStream())?["data"];
    }

    /// A call as the app on this host makes it: its token and its device.
    static JsonNode? AsApp(HeadlessHost h, string url) =>
        Call(HttpMethod.Get, url, h.SecureStorage.Values["welrinix_auth_token"], h.Preferences.Get("welrinix_device_id", ""));

    /// Another device of the same account ("Pixel 8"), calling the backend as its app would.
    sealed class OtherDevice(string email, string password)
    {
        readonly string _token = Call(HttpMethod.Post, "https://learning-api.example/api/auth/login", body: new { email, password })!["token"]!.GetValue<string>();
        public readonly string Id = Guid.NewGuid().ToString();
        public JsonNode? Send(string url, object? body = null, int status = 200) =>
            Call(body is null ? HttpMethod.Get : HttpMethod.Post, url, _token, Id, body, status);
    }

    /// The app started and signed in, the stand-in back at its seed (then <paramref name="first"/> done).
    static HeadlessHost SignIn(string email = Driver.StudentEmail, string password = Driver.StudentPassword, Action? first = null)
    {
        Call(HttpMethod.Post, "_test/reset");
        first?.Invoke();
        return Driver.Start().SignIn(email, password);
    }

    /// "View Course" on the course's card in My Courses.
    static HeadlessHost OpenCourse(HeadlessHost h, string title = Algebra)
    {
        h.Until(() => h.CurrentPage is Layout.MainLayout && Card(h, title) is not null, $"the {title} card");
        h.Tap(h.Find<Button>("ViewCourseButton", Card(h, title)));
        h.Until(() => h.CurrentPage is CoursePlayerPage && !h.Find<VisualElement>("ListLoadingView").IsVisible, "the course");
        return h;
    }

    static CourseCard? Card(HeadlessHost h, string title) =>
        ((IVisualTreeElement)h.CurrentPage).GetVisualTreeDescendants().OfType<CourseCard>().FirstOrDefault(c => h.WithText(title, c) is not null);

    static void Open(HeadlessHost h, string lesson) => h.Tap(h.WithText(lesson, h.Find<Element>("ContentListContainer"))!);

    static VideoPlayerView Player(HeadlessHost h)
    {
        h.Until(() => h.Find<ContentView>("PlayerHost") is { IsVisible: true, Content: VideoPlayerView }, "the player");
        return (VideoPlayerView)h.Find<ContentView>("PlayerHost").Content;
    }

    static string Url(WebView web) => ((UrlWebViewSource)web.Source).Url;

    /// What the player page would tell the app: riobridge:// navigations.
    static void Bridge(HeadlessHost h, params string[] messages)
    {
        var web = h.Find<WebView>("PlayerWebView");
        foreach (var m in messages) ((IWebViewController)web).SendNavigating(new(WebNavigationEvent.NewPage, web.Source, "riobridge://" + m));
        h.Loop.Settle();
    }

    static void Watch(HeadlessHost h, int seconds) =>
        Bridge(h, ["state/playing", .. Enumerable.Range(1, seconds).Select(s => $"progress/{s}.00/600.00/{s + 6}.00")]);

    static void Alert(HeadlessHost h, string title, string button = "OK")
    {
        h.Until(() => h.OpenDialogs.OfType<AlertArguments>().Any(a => a.Title == title), $"the alert '{title}'");
        h.Answer(button);
    }

    /// A field of the content's summary of video sessions on the stand-in (null: none yet).
    static int? Summary(HeadlessHost h, long access, int content, string field) => (int?)AsApp(h,
        $"https://learn.example/api/video-interactions/my/summary?userCourseAccessId={access}")!.AsArray().FirstOrDefault(s => (int)s!["courseContentId"]! == content)?[field];

    static JsonNode? Lease(HeadlessHost h, long access) => AsApp(h, $"https://api.student-app.example/api/playback-lease/status/{access}")!["activeLease"];

    /// This device's opens and watched seconds of a content.
    static (int, double) Ledgers(HeadlessHost h, int content)
    {
        var user = Services.Api.ActiveUserTracker.CurrentUserId!.Value;
        return (h.Loop.Wait(Services.Offline.ContentOpenCountCache.LoadForContentAsync(user, content)) ?? 0,
            h.Loop.Wait(Services.Offline.ContentWatchedSecondsCache.LoadForContentAsync(user, content)) ?? 0);
    }

    static UiTimer Heartbeat(HeadlessHost h) => h.Loop.Timers.Last(t => t.IsRunning && t.Interval == TimeSpan.FromSeconds(60));

    [Fact]
    public void Open_a_course_shows_its_sections_with_filter_search_folders_and_the_level_tree()
    {
        var h = OpenCourse(SignIn());
        h.UntilShows("1 of 5 completed · 20%");
        foreach (var text in new[] { "Getting started", "Linear equations", "1 sub-section · 5 lessons", "Practice and resources", "Meera Iyer" })
            Assert.Contains(text, h.Screen());

        h.Tap("FilterButtonLabel");
        h.Answer("PDF");
        h.Until(() => h.Find<Label>("FilterButtonLabel").Text == "PDF", "the PDF filter");
        Assert.Contains("Formula sheet", h.Screen());
        Assert.DoesNotContain("Two-step equations", h.Screen());
        h.Tap("FilterButtonLabel");
        h.Answer("All");
        h.Type("SearchEntry", "equations");
        Assert.Contains("Two-step equations", h.Screen());
        Assert.DoesNotContain("Course handbook", h.Screen());
        h.Tap("SearchClearButton");

        h.Tap("LayoutToggleIconLabel");
        h.Tap(h.WithText("Linear equations")!);
        Assert.Contains("Solving one-step equations", h.Screen());
        h.Tap(h.WithText("‹  Back", h.Find<Element>("ContentListContainer"))!);
        h.Tap("LayoutToggleIconLabel");

        h.Tap("‹  Back");
        h.Tap("SettingsNavItem");
        h.Tap("CourseContentViewTabItem");
        h.Tap("TreeOption");
        h.Tap("CoursesNavItem");
        OpenCourse(h);
        h.UntilShows("Class 10");
        Assert.Contains("1 subject · 2 topics · 4 lessons", h.Screen());
        Assert.Contains("General", h.Screen());
        h.Tap(h.WithText("Class 10")!);
        h.Tap(h.WithText("Equations")!);
        Assert.Contains("Equations explained (audio)", h.Screen());
    }

    [Fact]
    public void Video_plays_through_the_local_player_with_a_lease_heartbeat_and_analytics()
    {
        var h = OpenCourse(SignIn());
        Open(h, "Solving one-step equations");
        var player = Player(h);
        var page = Url(h.Find<WebView>("PlayerWebView", player));
        Assert.StartsWith("http://localhost:", page);
        var lease = Lease(h, 1001)!;
        Assert.Equal(h.Preferences.Get("welrinix_device_id", ""), (string)lease["deviceId"]!);

        // What the player page loads: itself, hls.js, the playlist through /proxy, its key and segments.
        var origin = new Uri(page).GetLeftPart(UriPartial.Authority);
        var html = Http.GetStringAsync(page).Result;
        Assert.Contains("<script src=\"/hls.js\">", html);
        Assert.Contains("isSupported", Http.GetStringAsync(origin + "/hls.js").Result);
        var src = Uri.UnescapeDataString(System.Web.HttpUtility.ParseQueryString(new Uri(page).Query)["src"]!);
        Assert.StartsWith(origin + "/proxy?url=", src);
        var playlist = Http.GetStringAsync(src).Result.Split('\n');
        var keyLine = playlist.Single(l => l.StartsWith("#EXT-X-KEY"));
        Assert.Contains("URI=\"/proxy?url=https%3A%2F%2Fmedia.example", keyLine);
        Assert.Equal(100, playlist.Count(l => l.StartsWith("/proxy?url=")));
        var key = Http.GetByteArrayAsync(origin + keyLine.Split('"')[1]).Result;
        var iv = Convert.FromHexString(keyLine[(keyLine.IndexOf("IV=0x") + 5)..]);
        using var aes = Aes.Create();
        aes.Key = key;
        var segment = aes.DecryptCbc(Http.GetByteArrayAsync(origin + playlist.First(l => l.StartsWith("/proxy"))).Result, iv);
        Assert.Equal(8 * 188, segment.Length);
        Assert.All(segment.Chunk(188), p => Assert.Equal(0x47, p[0]));

        var before = (DateTimeOffset)lease["lastEventAt"]!;
        Heartbeat(h).Fire();
        h.Until(() => (DateTimeOffset)Lease(h, 1001)!["lastEventAt"]! > before, "the heartbeat");

        var (opens, watched) = Ledgers(h, 1201);
        Watch(h, 30);
        h.Tap(h.WithText("✕", player)!);
        h.Until(() => Summary(h, 1001, 1201, "watchedDuration") == 30, "the interaction");
        Assert.Equal((opens + 1, watched + 30), Ledgers(h, 1201));
        Assert.Equal(opens + 1, Summary(h, 1001, 1201, "openCount"));
        Assert.NotNull(Lease(h, 1001));
        h.Tap("‹  Back");
        h.Until(() => Lease(h, 1001) is null, "the check-in");
    }

    [Fact]
    public void Audio_pdf_scorm_and_open_content_open_in_their_players()
    {
        var h = OpenCourse(SignIn());
        Open(h, "Equations explained (audio)");
        var audio = Url(h.Find<WebView>("PlayerWebView", Player(h)));
        var playlist = Http.GetStringAsync(Uri.UnescapeDataString(System.Web.HttpUtility.ParseQueryString(new Uri(audio).Query)["src"]!)).Result;
        Assert.Equal(50, playlist.Split('\n').Count(l => l.StartsWith("/proxy?url=https%3A%2F%2Fmedia.example%2Fhls%2F1202%2Faudio%2F")));
        Assert.Null(Lease(h, 1001));

        Open(h, "Course handbook");
        h.Until(() => h.Find<ContentView>("PdfViewerHost").Content is PdfViewerView v && h.Find<WebView>("PdfWebView", v).Source is UrlWebViewSource, "the PDF");
        Assert.StartsWith("%PDF-1.4", Http.GetStringAsync(Url(h.Find<WebView>("PdfWebView", h.Find<ContentView>("PdfViewerHost")))).Result);
        h.Until(() => Summary(h, 1001, 1102, "openCount") == 1, "the recorded open");

        Open(h, "Balance the scale (interactive)");
        h.Until(() => h.Find<WebView>("ScormWebView") is { IsVisible: true, Source: UrlWebViewSource }, "the SCORM player");
        Assert.False(h.Find<VisualElement>("SidebarPane").IsVisible);
        var entry = Url(h.Find<WebView>("ScormWebView"));
        Assert.Contains("window.API={LMSInitialize", Http.GetStringAsync(entry).Result);
        Assert.Contains("cmi.core.lesson_status", Http.GetStringAsync(new Uri(new Uri(entry), "lesson.js")).Result);
        Http.PostAsync(new Uri(new Uri(entry), "/__scorm/set"), new StringContent("[\"cmi.core.lesson_status\",\"completed\"]")).Result.EnsureSuccessStatusCode();
        var scorm = h.Find<ContentView>("ScormHost").Content!;
        var cmi = (Dictionary<string, string>)typeof(ScormPlayerView).GetField("_cmiData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(scorm)!;
        Assert.Equal("completed", cmi["cmi.core.lesson_status"]);
        h.Tap(h.WithText("✕  Close", scorm)!);
        h.Until(() => h.Find<VisualElement>("SidebarPane").IsVisible, "the contents again");

        Open(h, "Worksheet on Google Drive");
        var drive = (WebView)h.Find<ContentView>("PdfViewerHost").Content!;
        Assert.Equal("https://drive.google.com/file/d/1qWorkSheetLinEq/preview", Url(drive));
        var download = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, drive.Source, "https://drive.google.com/uc?export=download&id=1qWorkSheetLinEq");
        ((IWebViewController)drive).SendNavigating(download);
        Assert.True(download.Cancel);

        Open(h, "Worked example on YouTube");
        h.Until(() => h.CurrentPage is LiveWebPlayerPage, "the in-app YouTube player");
        h.Tap("✕");
        h.Until(() => h.CurrentPage is CoursePlayerPage, "the course");
        Open(h, "Graphing calculator");
        h.Until(() => h.Recorder.Calls.OfType<Uri>().Any(u => u.AbsoluteUri == "https://www.desmos.com/calculator"), "the browser");
        Open(h, "Key terms flashcards");
        h.UntilShows("Playback for this content type isn't built into the app yet.");
    }

    [Fact]
    public void Empty_course_load_failure_and_the_offline_copy_each_get_their_message()
    {
        var h = SignIn(Learner, LearnerPassword);
        h.Until(() => Card(h, "Study Skills Orientation") is not null, "my courses");
        h.Connectivity.NetworkAccess = NetworkAccess.None;
        OpenCourse(h, "Study Skills Orientation");
        h.UntilShows("Couldn't reach the server. Check your connection.");
        h.Tap("‹  Back");
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;
        OpenCourse(h, "Study Skills Orientation");
        h.UntilShows("This course doesn't have any content yet.");
        h.Tap("‹  Back");
        OpenCourse(h);
        h.Tap("‹  Back");
        h.Connectivity.NetworkAccess = NetworkAccess.None;
        OpenCourse(h);
        h.UntilShows("You're offline — showing a saved copy of this course's content list. Progress and new content may be out of date.");
        Assert.Contains("Solving one-step equations", h.Screen());
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;
        h.Loop.Settle();
    }

    [Fact]
    public void Checks_before_opening_run_in_order_watch_time_views_window_network_proctoring()
    {
        var h = OpenCourse(SignIn(Learner, LearnerPassword), "Physics: Mechanics");
        Open(h, "Motion in one dimension");
        Alert(h, "Watch time over");
        h.Tap("‹  Back");

        OpenCourse(h);
        h.UntilShows("1 of 1 opens left");
        Open(h, "Welcome to algebra");
        Watch(h, 5);
        h.Tap(h.WithText("✕", Player(h))!);
        h.Until(() => Summary(h, 2001, 1101, "openCount") == 1, "the open on the server");
        Open(h, "Welcome to algebra");
        Alert(h, "Views limit reached");

        Open(h, "Solving one-step equations");
        h.UntilShows("You've reached the allowed watch time for this content.");

        h.Connectivity.NetworkAccess = NetworkAccess.None;
        Open(h, "Equations explained (audio)");
        h.UntilShows("No internet connection. Connect to the internet, or download this content in advance to watch it offline.");
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;

        Open(h, "Chapter recap (proctored)");
        h.Until(() => h.CurrentPage is Layout.MainLayout, "the settings");
        h.UntilShows("This content requires proctoring. Please set up 2FA Authentication before continuing.");
    }

    [Fact]
    public void Download_lock_of_another_device_blocks_playing_here()
    {
        var other = new OtherDevice(Driver.StudentEmail, Driver.StudentPassword);
        object Lock(string action) => new { deviceName = "Pixel 8", courseId = "61825da5-7b4c-444d-b8ef-ad6db1a589ea", deviceId = other.Id, action };
        var h = OpenCourse(SignIn(first: () => other.Send("https://app.example/api/playback/download-lock", Lock("lock"))));
        Open(h, "Welcome to algebra");
        Alert(h, "Course locked to another device");

        other.Send("https://app.example/api/playback/download-lock", Lock("unlock"));
        h.Tap("‹  Back");
        h.Tap("DashboardNavItem");
        h.Tap("CoursesNavItem");
        OpenCourse(h);
        other.Send("https://app.example/api/playback/download-lock", Lock("lock"));
        Open(h, "Formula sheet");
        h.UntilShows("This course is locked to Pixel 8. Delete the download there first.");
    }

    [Fact]
    public void Device_in_use_elsewhere_offers_watch_here_and_a_lease_taken_back_stops_playback()
    {
        var other = new OtherDevice(Learner, LearnerPassword);
        var h = OpenCourse(SignIn(Learner, LearnerPassword));
        var theirs = (long)other.Send("https://learning-api.example/api/playback/vod/1204", new { })!["leaseId"]!;
        Open(h, "Two-step equations");
        h.UntilShows("This course is currently active on Pixel 8.");
        Assert.Contains("Do you want to continue watching here instead?", h.Screen());
        h.Tap("Yes, watch here");
        Player(h);
        other.Send("https://api.student-app.example/api/playback-lease/heartbeat", new { leaseId = theirs }, 409);

        other.Send("https://api.student-app.example/api/playback-lease/force-release", new { userCourseAccessId = 2001 });
        Heartbeat(h).Fire();
        Alert(h, "Playback stopped");
        Assert.False(h.Find<VisualElement>("PlayerHost").IsVisible);

        Open(h, "Two-step equations");
        Player(h);
        Assert.Equal(h.Preferences.Get("welrinix_device_id", ""), (string)Lease(h, 2001)!["deviceId"]!);
        ((IWindow)h.Window).Stopped();
        h.Until(() => Lease(h, 2001) is null, "the check-in as the window stops");
    }

    [Fact]
    public void Video_analytics_are_queued_offline_and_sent_when_the_network_returns()
    {
        var h = OpenCourse(SignIn());
        Open(h, "Solving one-step equations");
        var player = Player(h);
        Watch(h, 20);
        var queue = h.Loop.Wait(Services.Offline.LocalDatabase.GetConnectionAsync()).Table<Services.Offline.VideoInteractionSyncQueueEntity>();
        h.Connectivity.NetworkAccess = NetworkAccess.None;
        h.Tap(h.WithText("✕", player)!);
        h.Until(() => h.Loop.Wait(queue.CountAsync()) == 1, "the queued interaction");
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;
        h.Until(() => h.Loop.Wait(queue.CountAsync()) == 0, "the flush");
        Assert.Equal(20, Summary(h, 1001, 1201, "watchedDuration"));
    }

    [Fact]
    public void Discussion_lists_posts_and_deletes_ones_own_comment()
    {
        var h = OpenCourse(SignIn());
        Open(h, "Solving one-step equations");
        h.Tap("DiscussionButton");
        h.UntilShows("Why do we subtract from both sides?");
        Assert.Contains("Meera Iyer replied", h.Screen());
        Assert.DoesNotContain("Delete", h.Screen());

        h.Type("DiscussionEntry", "Is x = 3 the only answer?");
        h.Tap("DiscussionPostLabel");
        h.UntilShows("Is x = 3 the only answer?");
        Assert.Equal("", h.Find<Editor>("DiscussionEntry").Text);
        h.Type("DiscussionEntry", "   ");
        h.Tap("DiscussionPostLabel");
        Assert.Empty(h.OpenDialogs);
        h.Type("DiscussionEntry", new string('x', 2001));
        h.Tap("DiscussionPostLabel");
        h.Until(() => h.OpenDialogs.OfType<AlertArguments>().Any(a => a.Message == "Comment must be 2000 characters or less."), "the length message");
        h.Answer("OK");

        h.Tap("Delete");
        Alert(h, "Delete comment", "Delete");
        h.Until(() => !h.Screen().Contains("Is x = 3 the only answer?"), "the comment gone");

        h.Connectivity.NetworkAccess = NetworkAccess.None;
        h.Tap("DiscussionPostLabel");
        Alert(h, "Offline");
        h.Tap("✕");
        h.Tap("DiscussionButton");
        h.Until(() => h.OpenDialogs.OfType<AlertArguments>().Any(a => a.Message == "Discussion is available when you're connected to the internet."), "the offline message");
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;
        h.Loop.Settle();
    }
}
