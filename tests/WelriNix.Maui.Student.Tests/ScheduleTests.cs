/*
 * Tests the live-class schedule: how rows are listed and labelled on each tab, when Join appears,
 * and where a join leads. A join can go to the in-app Zoom call, to the browser, to a linked
 * alternative session, or end in a refusal. LiveClasses holds the session ids and host extensions
 * shared with the live-player tests. It changes status and reads attendance through the backend's
 * _test endpoints, opens the schedule, and finds a row by climbing three parents from its title
 * label. Tests read results from h.Zoom's recorded joins, from StatusLabel and from the attendance
 * lists.
 */
using System.Text.Json.Nodes;
using Headless;
using WelriNix.Maui.Student.Services.Zoom;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

/// The seeded live sessions (stubs/Backend/seed.json) and the stand-in's host controls.
public static class LiveClasses
{
    /// <summary>
    /// Session ids used to read attendance and change status at the backend.
    /// </summary>
    public const string Quadratic = "7d0617f5-1527-414e-b9a6-0a8f6c396a8d", Polynomials = "b8c5c72f-22fb-4e19-b426-389f5a375111",
        BatchB = "d1fdaabc-7b3c-49e3-bc75-370448ce82a3";

    /// The student's other device takes the course's download lock, through the API as that device would.
    public static void LockCourseFromAnotherDevice() => new Driver.OtherDevice().Send("api/playback/download-lock",
        new { courseId = "61825da5-7b4c-444d-b8ef-ad6db1a589ea", deviceId = "5b0e1c7e-other-device", deviceName = "Asha's iPad", action = "lock" });

    /// <summary>
    /// Changes a session's status at the backend only. The app sees the change on its next fetch or
    /// poll.
    /// </summary>
    public static void SetStatus(string id, string status) => Driver.StandIn(HttpMethod.Post, $"_test/live-sessions/{id}/status", new { status });

    /// Who the stand-in has in a session: { status, zoom: [email], youTube: [{email, deviceInfo}] }.
    public static JsonNode Attendance(string id) => Driver.StandIn(HttpMethod.Get, $"_test/live-sessions/{id}")!;

    public static HeadlessHost OpenSchedule()
    {
        var h = Driver.StartSignedIn();
        h.Tap("ScheduleNavItem");
        // Waiting for a known row title means the list has loaded before tests look up rows.
        h.UntilShows("Quadratic Equations Live");
        return h;
    }

    /// The row of a session, by its title.
    public static Element Row(this HeadlessHost h, string title) => h.WithText(title)!.Parent.Parent.Parent;

    /// <summary>
    /// Looks for Join only inside that row, so each session's own button is tapped. It throws when
    /// the row has no Join.
    /// </summary>
    public static void Join(this HeadlessHost h, string title) => h.Tap(h.WithText("Join", h.Row(title)) ?? throw new Xunit.Sdk.XunitException($"no Join on {title}"));

    /// <summary>
    /// The text the app shows for the outcome of the last join.
    /// </summary>
    public static string Status(this HeadlessHost h) => h.Find<Label>("StatusLabel").Text;
}

public class ScheduleTests
{
    [Fact]
    public void Schedule_lists_live_classes_and_joins_a_zoom_class_in_the_app()
    {
        var h = LiveClasses.OpenSchedule();

        h.Join("Quadratic Equations Live");
        h.Until(() => h.Zoom.Joins.Count == 1, "the Zoom join");
        // The exact join arguments recorded by h.Zoom for this session.
        Assert.Equal(("81234567890", "482913", "Asha Verma"), h.Zoom.Joins[0]);
        // Joining takes a seat in the session's zoom attendance under the student's email, and
        // ending the meeting gives it back.
        Assert.Equal(Driver.StudentEmail, (string?)LiveClasses.Attendance(LiveClasses.Quadratic)["zoom"]![0]);

        h.Zoom.EndMeeting();
        h.Until(() => LiveClasses.Attendance(LiveClasses.Quadratic)["zoom"]!.AsArray().Count == 0, "the seat given back");
    }

    [Fact]
    public void A_failed_zoom_join_gives_the_seat_back_on_the_session_and_on_its_linked_alternative()
    {
        var h = LiveClasses.OpenSchedule();
        // Set before the join, so the very first attempt fails.
        h.Zoom.JoinOutcome = ZoomJoinOutcome.NetworkError;

        h.Join("Quadratic Equations Live");
        // The expected text comes from ZoomResult.DescribeFor, the same mapping the app uses, so
        // wording changes there cannot break this check.
        h.Until(() => h.Status() == ZoomResult.DescribeFor(ZoomJoinOutcome.NetworkError), "the failure");
        h.Until(() => LiveClasses.Attendance(LiveClasses.Quadratic)["zoom"]!.AsArray().Count == 0, "the seat given back");

        // Batch A falls back to batch B, as the last test shows. The failed join must therefore
        // release the seat in batch B too, and Pump(1500) gives that release time before the empty
        // check.
        h.Join("Linear Inequalities (Batch A)");
        h.Until(() => h.Zoom.Joins.Count == 2 && h.Status() == ZoomResult.DescribeFor(ZoomJoinOutcome.NetworkError), "the failure");
        h.Loop.Pump(1500);
        Assert.Empty(LiveClasses.Attendance(LiveClasses.BatchB)["zoom"]!.AsArray());
    }

    [Fact]
    public void Tabs_split_sessions_by_state_and_join_shows_only_on_live_or_starting_sessions_with_a_link()
    {
        var h = LiveClasses.OpenSchedule();
        // Joins every label text in the row with '|', so each row's columns can be matched in
        // order by a single pattern.
        string Row(string title) => string.Join("|", ((IVisualTreeElement)h.Row(title)).GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text));

        // Columns run title, state, details, platform badge, platform name and action. "Revision
        // Sprint" is starting but shows no Join, and scheduled rows show their state in place of
        // Join.
        Assert.Matches(@"^Quadratic Equations Live\|Live\|Quadratics · .* · 60 min\|Z\|Zoom\|Join$", Row("Quadratic Equations Live"));
        Assert.Matches(@"^Polynomials Q&A\|Live\|.*\|YT\|YouTube Live\|Join$", Row("Polynomials Q&A"));
        Assert.Matches(@"^Doubt Clearing Hour\|Starting Soon\|.*\|Google Meet\|Join$", Row("Doubt Clearing Hour"));
        Assert.Matches(@"^Revision Sprint\|Starting Soon\|.*\|Zoom\|Starting Soon$", Row("Revision Sprint"));
        Assert.Matches(@"^Coordinate Geometry Workshop\|Scheduled\|.*\|Scheduled$", Row("Coordinate Geometry Workshop"));
        Assert.Matches(@"^Mock Test Review\|Scheduled\|", Row("Mock Test Review"));
        var screen = h.Screen();
        Assert.DoesNotContain("Number Systems Recap", screen);
        Assert.DoesNotContain("Reaction Mechanisms Live", screen);   // a course not activated

        // The Live tab keeps only live sessions, so starting and scheduled rows drop out.
        h.Tap("LiveTabBorder");
        h.Until(() => !h.Screen().Contains("Doubt Clearing Hour"), "the Live tab");
        Assert.Contains("Office Hours", h.Screen());
        Assert.DoesNotContain("Coordinate Geometry Workshop", h.Screen());

        // The status changes before the Past tab is opened, so that tab's fetch already sees this
        // session as ended.
        LiveClasses.SetStatus(LiveClasses.Quadratic, "Ended");
        h.Tap("PastTabBorder");
        h.UntilShows("Number Systems Recap");
        Assert.Matches(@"^Quadratic Equations Live\|Ended\|.*\|Ended$", Row("Quadratic Equations Live"));
        Assert.Matches(@"^Number Systems Recap\|Ended\|.*\|Ended$", Row("Number Systems Recap"));
        Assert.Matches(@"^Statistics Basics\|Cancelled\|.*\|Cancelled$", Row("Statistics Basics"));
        Assert.DoesNotContain("Polynomials Q&A", h.Screen());
    }

    [Fact]
    public void Join_falls_back_to_the_linked_session_when_full_sends_other_links_to_the_browser_and_refuses_locked_courses()
    {
        var h = LiveClasses.OpenSchedule();

        // Batch A is full, so the join falls back to its linked batch B. The Zoom call uses B's
        // details, and B's attendance gains the seat.
        h.Join("Linear Inequalities (Batch A)");
        h.Until(() => h.Zoom.Joins.Count == 1, "the Zoom join");
        Assert.Equal(("84567890123", "771204", "Asha Verma"), h.Zoom.Joins[0]);
        h.Until(() => LiveClasses.Attendance(LiveClasses.BatchB)["zoom"]!.AsArray().Count == 1, "the seat in batch B");

        // A non-Zoom link is opened in the browser, which h.Recorder captures as a Uri.
        h.Join("Doubt Clearing Hour");
        h.Until(() => h.Recorder.Calls.OfType<Uri>().Any(u => u.Host == "meet.example"), "the browser");

        // A Zoom session without a meeting number shows a message, and h.Zoom gains no second
        // join.
        h.Join("Office Hours");
        h.Until(() => h.Status().Contains("doesn't have a meeting number"), "the meeting-number message");
        Assert.Single(h.Zoom.Joins);

        // Once another device holds the course's download lock, joining is refused with the lock
        // message and no Zoom join happens.
        LiveClasses.LockCourseFromAnotherDevice();
        h.Join("Quadratic Equations Live");
        h.Until(() => h.Status() == "This course is locked to Asha's iPad. You can't join its live sessions on this device until the download is removed there.", "the lock message");
        Assert.Single(h.Zoom.Joins);
    }
}
