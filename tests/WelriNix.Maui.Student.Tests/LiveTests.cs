/*
 * Drives the student app's live classes end to end in a headless host. YouTube sessions open an
 * in-app web player with an optional chat panel, and Zoom sessions join through h.Zoom, which
 * records each join. Each test starts a signed-in host and opens a session from the schedule or
 * from the course player. It then waits with Until for the page state and for the attendance the
 * backend reports through its _test endpoints. Timers on the host's loop are found by interval and
 * fired by hand, so token renewal and status polling run without real waiting.
 */
using Headless;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Pages.Sections;
using WelriNix.Maui.Student.Services.Zoom;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

public class LiveTests
{
    /// <summary>
    /// Counts the youTube entries the backend lists for a session. Tests wait for this count to
    /// reach 1 after the player opens and 0 after it closes, so it shows that the app reports both
    /// the join and the leave.
    /// </summary>
    static int Viewers(string id) => LiveClasses.Attendance(id)["youTube"]!.AsArray().Count;

    static WebView OpenPolynomials(HeadlessHost h)
    {
        // Joins from the schedule row and waits for LiveWebPlayerPage first, so the WebView lookup
        // runs only once the player page is current.
        h.Join("Polynomials Q&A");
        h.Until(() => h.CurrentPage is LiveWebPlayerPage, "the live player");
        return h.Find<WebView>("LiveWebView");
    }

    /// Signs in the course player's learner and opens Organic Chemistry, whose last section holds its live classes.
    static HeadlessHost OpenChemistry()
    {
        var h = Driver.StartSignedIn(Driver.LearnerEmail, Driver.LearnerPassword).OpenCourse("Organic Chemistry Essentials");
        // Waiting for the last section's item title means the course content has loaded before a
        // test opens items from it.
        h.UntilShows("Stereochemistry Q&A");
        return h;
    }

    [Fact]
    public void Youtube_class_plays_in_the_app_with_its_chat_and_leaves_on_close()
    {
        var h = LiveClasses.OpenSchedule();
        var player = OpenPolynomials(h);

        // The player's Source becomes a URL source only once the page is set, so the test waits
        // for it before casting.
        h.Until(() => player.Source is UrlWebViewSource, "the player page");
        var url = ((UrlWebViewSource)player.Source).Url;
        // The page is served on localhost at whatever port is free, so the pattern accepts any
        // port but pins the path and the video id.
        Assert.Matches(@"^http://localhost:\d+/live\?v=pQ7rT2vWx9A$", url);
        // Fetching the page checks that the served script embeds the same video id.
        Assert.Contains("videoId:\"pQ7rT2vWx9A\"", Driver.Get(url));
        Assert.Equal("Polynomials Q&A", h.Find<Label>("TitleLabel").Text);
        h.Until(() => Viewers(LiveClasses.Polynomials) == 1, "the viewer at the server");

        // The chat button appears only after the player has loaded, so it must be awaited before
        // the tap.
        h.Until(() => h.Find<Border>("ChatToggleButton").IsVisible, "the chat button");
        h.Tap("ChatToggleButton");
        var embed = Assert.IsType<UrlWebViewSource>(h.Find<WebView>("ChatWebView").Source).Url;
        // The chat embed must define the token-setting function, because renewal later pushes new
        // tokens by calling it.
        Assert.Contains("welsatroChatSetToken", Driver.Get(embed));

        // Closing with ✕ must return to the schedule and report the leave, bringing the viewer
        // count back to 0.
        h.Tap(h.WithText("✕")!);
        h.UntilMain("the schedule again");
        h.Until(() => Viewers(LiveClasses.Polynomials) == 0, "the leave at the server");
    }

    [Fact]
    public void Chat_token_is_renewed_before_it_expires_and_pushed_into_the_open_panel()
    {
        var h = LiveClasses.OpenSchedule();
        OpenPolynomials(h);
        h.Until(() => h.Find<Border>("ChatToggleButton").IsVisible, "the chat button");
        h.Tap("ChatToggleButton");
        // Uri.Query keeps its leading '?', so slicing off "?token=".Length leaves only the token
        // value, provided token is the first query parameter.
        var first = new Uri(((UrlWebViewSource)h.Find<WebView>("ChatWebView").Source).Url).Query["?token=".Length..];
        var scripts = new List<string>();
        // From here every script the app evaluates is captured instead of run, so the pushed token
        // can be read back.
        h.EvaluateJavaScript = js => { scripts.Add(js); return null; };

        // The renewal timer is the one running one-shot timer with an interval between 57 and 58
        // minutes. Single fails if no timer or several timers match.
        var refresh = h.Loop.Timers.Single(t => t.IsRunning && !t.IsRepeating && t.Interval > TimeSpan.FromMinutes(57) && t.Interval < TimeSpan.FromMinutes(58));
        refresh.Fire();
        // Returns the token from the first captured welsatroChatSetToken call, or an empty string
        // until one arrives. The pattern expects backslash-escaped quotes around a word-character
        // token.
        string Pushed() => scripts.Select(s => System.Text.RegularExpressions.Regex.Match(s, @"welsatroChatSetToken\(\\'(\w+)\\'\)")).FirstOrDefault(m => m.Success)?.Groups[1].Value ?? "";
        h.Until(() => Pushed() != "", "the new token in the chat");
        var pushed = Pushed();
        // The renewed token must differ from the first one and must be accepted by the chat embed,
        // whose path uses the session id with its dashes removed.
        Assert.NotEqual(first, pushed);
        Assert.Contains("welsatroChatSetToken", Driver.Get($"https://app.example/riochat/embed/live-{LiveClasses.Polynomials.Replace("-", "")}?token={pushed}"));
    }

    [Fact]
    public void Player_shows_the_ended_overlay_when_the_session_ends_or_had_already_ended()
    {
        var h = LiveClasses.OpenSchedule();
        var player = OpenPolynomials(h);
        h.Until(() => player.Source is UrlWebViewSource, "the player page");
        var scripts = new List<string>();
        h.EvaluateJavaScript = js => { scripts.Add(js); return null; };

        // Only the backend status changes here. The app learns of it through its 30-second poll,
        // which the next line fires at once.
        LiveClasses.SetStatus(LiveClasses.Polynomials, "Ended");
        h.Loop.Timers.Single(t => t.IsRunning && t.Interval == TimeSpan.FromSeconds(30)).Fire();
        h.UntilShows("This live stream has ended.");
        // Ending both stops the player by script and moves the WebView's source off the URL page.
        Assert.Contains(scripts, s => s.Contains("welsatroStopPlayer()"));
        Assert.IsNotType<UrlWebViewSource>(player.Source);

        h.Tap(h.WithText("Close")!);
        h.UntilMain("the schedule again");
        player = OpenPolynomials(h);                       // the list still shows it live
        h.UntilShows("This live stream has ended.");
        // Settle lets pending loop work finish, so the checks see the final source and button
        // state rather than one a queued step could still change.
        h.Loop.Settle();
        Assert.IsNotType<UrlWebViewSource>(player.Source);
        Assert.False(h.Find<Border>("ChatToggleButton").IsVisible);
    }

    [Fact]
    public void Player_keeps_to_youtube_embeds_and_offers_the_browser_when_the_stream_cannot_play()
    {
        var h = LiveClasses.OpenSchedule();
        var player = OpenPolynomials(h);
        // Raises the WebView's navigating event as the platform would, then returns the args so
        // the test can read whether the page cancelled the navigation.
        WebNavigatingEventArgs Go(string url)
        {
            var e = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, null, url);
            ((IWebViewController)player).SendNavigating(e);
            h.Loop.Settle();
            return e;
        }

        // Embed URLs may load, but a watch page is blocked. The ytbridge scheme is intercepted
        // rather than loaded, and its error code appears in the message.
        Assert.False(Go("https://www.youtube.com/embed/pQ7rT2vWx9A").Cancel);
        Assert.True(Go("https://www.youtube.com/watch?v=pQ7rT2vWx9A").Cancel);
        Assert.True(Go("ytbridge://error/150").Cancel);
        h.UntilShows("This stream can't be embedded (YouTube error 150).");

        h.Tap(h.WithText("Open externally")!);
        h.UntilMain("the schedule again");
        // "Open externally" uses the /live/ form of the video URL, which h.Recorder captures as a
        // Uri.
        Assert.Contains(h.Recorder.Calls.OfType<Uri>(), u => u.AbsoluteUri == "https://www.youtube.com/live/pQ7rT2vWx9A");
        // Leaving the player this way must also report the leave at the backend.
        h.Until(() => Viewers(LiveClasses.Polynomials) == 0, "the leave at the server");
    }

    [Fact]
    public void A_live_item_of_the_course_player_opens_the_live_player()
    {
        var h = OpenChemistry();
        h.OpenItem("Stereochemistry Q&A");
        h.Until(() => h.CurrentPage is LiveWebPlayerPage, "the live player");
        h.Until(() => h.Find<WebView>("LiveWebView").Source is UrlWebViewSource { Url: var u } && u.EndsWith("/live?v=sT3r3oChemQ"), "the player page");
        h.Until(() => Viewers("8a1f6360-d987-4b5d-bc0e-2adc051baa81") == 1, "the viewer at the server");
        // Pump(500) runs the loop for a while, so a chat button that appeared late would still be
        // caught by the check.
        h.Loop.Pump(500);
        Assert.False(h.Find<Border>("ChatToggleButton").IsVisible);
    }

    [Fact]
    public void A_zoom_item_joins_in_the_app_and_an_item_without_a_link_says_so()
    {
        var h = OpenChemistry();
        h.OpenItem("Reaction Mechanisms Live");
        h.Until(() => h.Zoom.Joins.Count == 1, "the Zoom join");
        // These are the exact join arguments recorded by h.Zoom for this item.
        Assert.Equal(("88901234567", "305117", "Kabir Singh"), h.Zoom.Joins[0]);
        const string Mechanisms = "c9e6d931-72af-45f2-922b-694ae755fa4c";
        Assert.Equal(Driver.LearnerEmail, (string?)LiveClasses.Attendance(Mechanisms)["zoom"]![0]);
        // Ending the meeting must give the attendance seat back.
        h.Zoom.EndMeeting();
        h.Until(() => LiveClasses.Attendance(Mechanisms)["zoom"]!.AsArray().Count == 0, "the seat given back");

        // With NetworkError the next join fails. After the pause the attendance list must still be
        // empty, so a failed join leaves no seat taken.
        h.Zoom.JoinOutcome = ZoomJoinOutcome.NetworkError;
        h.OpenItem("Reaction Mechanisms Live");
        h.Until(() => h.Zoom.Joins.Count == 2, "the failed join");
        h.Loop.Pump(1500);
        Assert.Empty(LiveClasses.Attendance(Mechanisms)["zoom"]!.AsArray());

        // An item without a join link shows the message instead of starting any join.
        h.OpenItem("Lab demo");
        h.UntilShows("This live session isn't available to join right now.");
    }
}
