/*
 * Covers face-based proctoring: enrolling three face photos under Settings › Security, verifying
 * identity before a proctored exam, and the snapshot monitor that pauses the exam when no face is
 * seen. Camera shots are temporary files the recorder hands to the app on the next capture, so
 * each step sets NextFile before tapping. The monitor test fires the 20 s snapshot timer by hand
 * and settles the loop. It then reads the server's proctoring session to check the notes it
 * logged.
 */
using System.Text.Json.Nodes;
using Headless;
using WelriNix.Maui.Student.Pages;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

public class ProctoringTests
{
    const string Final = "Algebra Final (proctored)";

    /// A camera shot: PNG bytes that differ per name, so the same file matches itself and no other.
    static FileResult Photo(string name, bool face = true)
    {
        // A new temp folder per call keeps two shots with the same name from overwriting each
        // other's file.
        var path = Path.Combine(Directory.CreateTempSubdirectory("camera-").FullName, name + ".png");
        // The face flag chooses which fixed bytes lead the file; the name's UTF-8 bytes follow
        // them.
        File.WriteAllBytes(path, [.. face ? new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A } : "blur"u8.ToArray(), .. System.Text.Encoding.UTF8.GetBytes(name)]);
        return new FileResult(path, "image/png");
    }

    /// <summary>
    /// Starts a signed-in app when none is given, then waits for the Security tab's 2FA row.
    /// </summary>
    static HeadlessHost OpenSecurity(HeadlessHost? h = null)
    {
        h ??= Driver.StartSignedIn();
        h.Tap("SettingsNavItem");
        h.Tap("SecurityTabItem");
        h.UntilShows("2FA Authentication");
        return h;
    }

    static void Capture(HeadlessHost h, FileResult? photo, string then)
    {
        // The file the next capture returns; null behaves like a camera closed without a photo.
        h.Recorder.NextFile = photo;
        h.Tap("CaptureButtonLabel");
        h.UntilShows(then);
    }

    static HeadlessHost Enrol(HeadlessHost? h = null)
    {
        h = OpenSecurity(h);
        // Enrolment expects an account that doesn't have 2FA set up yet.
        h.UntilShows("Not set up yet");
        h.Tap("TwoFactorRow");
        h.UntilShows("Step 1 of 3 — Look straight at the camera.");
        Capture(h, Photo("asha-center"), "Step 2 of 3 — Turn your head to the left.");
        Capture(h, Photo("asha-left"), "Step 3 of 3 — Turn your head to the right.");
        // The third accepted shot completes enrolment and shows Verified before the setup closes.
        Capture(h, Photo("asha-right"), "Verified");
        h.Until(() => !h.Find<ContentView>("SetupHost").IsVisible, "the setup closed");
        return h;
    }

    /// Taps the exam in the open course and verifies with that photo, until the verification's answer.
    static void Verify(HeadlessHost h, FileResult photo, string then)
    {
        // Expects the course player to be open already; callers open it first.
        h.OpenItem(Final);
        h.UntilShows("Identity Verification");
        h.Recorder.NextFile = photo;
        h.Tap("Verify Identity");
        h.UntilShows(then);
    }

    [Fact]
    public void Proctored_exam_sends_to_security_setup_and_once_enrolled_opens_for_the_enrolled_face()
    {
        var h = ExamTests.FromCoursePlayer(Final);
        // Without 2FA, opening the proctored exam sends the student back to the main shell on the
        // settings.
        h.UntilMain("the settings");
        h.UntilShows("This content requires proctoring. Please set up 2FA Authentication before continuing.");
        Enrol(h);
        h.Tap("CoursesNavItem");
        // The photo used for the centre enrolment step passes verification.
        Verify(h.OpenCourse(), Photo("asha-center"), "Identity verified (");
        h.Until(() => h.CurrentPage is ExamPage, "the exam");
        h.UntilShows("Start Exam");
    }

    [Fact]
    public void Setup_keeps_the_step_for_a_photo_without_a_face_or_a_closed_camera_and_cancel_saves_nothing()
    {
        var h = OpenSecurity();
        h.UntilShows("Not set up yet");
        h.Tap("TwoFactorRow");
        // A photo without a face keeps the setup on step 1 and shows an error.
        Capture(h, Photo("asha-blurred", face: false), "No face was found in that photo. Make sure your face is clearly visible, then try again.");
        // A null file, like a closed camera, just leaves the Take Photo button showing.
        Capture(h, null, "Take Photo");
        h.UntilShows("Step 1 of 3 — Look straight at the camera.");
        Capture(h, Photo("asha-center"), "Step 2 of 3 — Turn your head to the left.");
        // Cancelling after the first accepted step closes the setup.
        h.Tap("Cancel");
        h.Until(() => !h.Find<ContentView>("SetupHost").IsVisible, "the setup closed");

        // Breaking the token makes the status check fail, which shows as "Couldn't check status".
        h.SecureStorage.Values[Driver.TokenKey] += "x";
        h.Tap("DashboardNavItem");
        OpenSecurity(h);
        h.UntilShows("Couldn't check status");
    }

    [Fact]
    public void Another_face_is_refused_and_the_monitor_pauses_the_exam_without_a_face_until_it_is_back()
    {
        var h = Enrol();
        h.Tap("CoursesNavItem");
        Verify(h.OpenCourse(), Photo("ravi-center"), "This face doesn't match the registered user for this account");
        // The match percentage varies, so only its form and the 45% threshold are checked.
        Assert.Matches(@"\(\d+% match, 45% required\)\. Only the enrolled user can open this content\.", h.Screen());
        h.Until(() => h.WithText("Identity Verification") is null, "the verification closed");
        // A refused face leaves the student on the course player.
        Assert.IsType<CoursePlayerPage>(h.CurrentPage);

        Verify(h, Photo("asha-center"), "Identity verified (");
        h.Until(() => h.CurrentPage is ExamPage, "the exam");
        h.UntilShows("Start Exam");
        h.Tap("StartButton");
        h.UntilShows("x² − 9 = (x − 3)(x + 3)");
        // The monitor's snapshot timer is found among the loop's running timers by its 20 s
        // interval; the test fires it directly instead of waiting.
        var snapshot = h.Loop.Timers.Last(t => t.IsRunning && t.Interval == TimeSpan.FromSeconds(20));
        void Snap(FileResult photo) { h.Recorder.NextFile = photo; snapshot.Fire(); h.Loop.Settle(); }

        // The first faceless snapshot only warns.
        Snap(Photo("empty-room", face: false));
        h.UntilShows("No face detected. Return to the camera view or the exam will pause and the timer will hold.");
        Snap(Photo("empty-room", face: false));
        // The third in a row pauses the exam.
        Snap(Photo("empty-room", face: false));
        h.UntilShows("Exam paused");
        h.UntilShows("Your face hasn't been visible to the camera. The exam and its timer are paused. Return to the camera view to continue.");
        var held = h.Find<Label>("TimerLabel").Text;
        // Pumping the loop while paused must leave the countdown text unchanged.
        h.Loop.Pump(2100);
        Assert.Equal(held, h.Find<Label>("TimerLabel").Text);
        // The questions can't be used while paused.
        Assert.False(h.Find<VisualElement>("TakingView").IsEnabled);

        // A snapshot of the enrolled face resumes both the exam and its timer.
        Snap(Photo("asha-center"));
        h.Until(() => h.WithText("Exam paused") is null && h.Find<VisualElement>("TakingView").IsEnabled, "the exam resumed");
        h.Until(() => h.Find<Label>("TimerLabel").Text != held, "the timer running again");

        h.Tap("CloseButton");
        h.Until(() => h.CurrentPage is CoursePlayerPage, "the exam closed");
        // Reads the single proctoring session the server holds for the student.
        JsonNode Session() => Driver.StandIn(HttpMethod.Get, $"_test/proctoring/{Driver.StudentEmail}")!.AsArray().Single()!;
        h.Until(() => (string?)Session()["status"] == "ended", "the monitor ended with the exam");
        // Each snapshot is logged: three with the no-face note, then the last one, which had a
        // face, with no note.
        Assert.Equal(["No face detected", "No face detected", "No face detected", null], Session()["events"]!.AsArray().Select(e => (string?)e!["note"]));
    }
}
