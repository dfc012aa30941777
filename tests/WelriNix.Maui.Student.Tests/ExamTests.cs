/*
 * Drives the student app headlessly through the exams of the algebra course. The static helpers
 * open an exam row from the course player, step between questions and read the countdown, and each
 * test then asserts on what the screens show. Elapse asks the server's test endpoint to age the
 * student's attempt, so the resume and time-up cases get a known remaining time without waiting.
 * The exam report tests read every visible label under a container, in order, through Texts. The
 * second-display test changes static state and restores it in a finally block, so later tests
 * still see one display.
 */
using Headless;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Services.Vision;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

public class ExamTests
{
    /// <summary>
    /// Exam titles as the course player lists them; the tests below expect Checkpoint's attempts to
    /// read n/3 and Quiz's 2/2.
    /// </summary>
    public const string Checkpoint = "Algebra Checkpoint", Quiz = "Linear Equations Quiz";
    /// <summary>
    /// Tells the server's test endpoint that this many seconds have passed on the student's
    /// attempt; in the resume test, 600 leaves 20 of the 30 minutes.
    /// </summary>
    static void Elapse(int seconds) => Driver.StandIn(HttpMethod.Post, $"_test/exam-attempts/elapse?email={Driver.StudentEmail}&seconds={seconds}");

    /// Taps the exam's row in the course player (opened from My Courses unless it shows), until the exam shows button.
    public static void OpenExam(HeadlessHost h, string exam, string button = "Start Exam")
    {
        // Opens the course only when another page is showing, so calling this again after an exam
        // closes reuses the course player already on top.
        if (h.CurrentPage is not CoursePlayerPage) h.OpenCourse();
        h.OpenItem(exam);
        // Waits on text the caller chooses because the screen differs by state: a resumable
        // attempt shows "Resume Exam", and an exhausted exam has no start button at all.
        h.UntilShows(button);
    }

    /// From the app's start: signs in, views Foundations of Algebra and taps the exam's row.
    public static HeadlessHost FromCoursePlayer(string exam, HeadlessHost? h = null)
    {
        // Starts a fresh signed-in app only when no host is given.
        h = (h ?? Driver.StartSignedIn()).OpenCourse();
        h.OpenItem(exam);
        return h;
    }

    static void Next(HeadlessHost h, string question)
    {
        h.Tap("NextButton");
        // Waits for the next question's text, since the tap alone doesn't mean the question is
        // drawn yet.
        h.UntilShows(question);
    }

    /// <summary>
    /// Countdown text in m:ss form, as the regexes below match it.
    /// </summary>
    static string Timer(HeadlessHost h) => h.Find<Label>("TimerLabel").Text;

    [Fact]
    public void Take_an_exam_answering_each_type_and_see_the_result()
    {
        var h = FromCoursePlayer("Algebra Checkpoint");
        h.Until(() => h.CurrentPage is ExamPage, "the exam");
        // "1/3" is the attempts used before this run and "40% — Failed" the latest earlier
        // attempt; both change after submitting.
        foreach (var shown in new[] { "Algebra Checkpoint", "Answer every question.", "30 min", "1/3", "Latest attempt", "40% — Failed" })
            h.UntilShows(shown);

        h.Tap("StartButton");
        h.UntilShows("Solve for x: 2x + 3 = 11");
        // A 30 min exam has just started, so the timer reads 29:40 to 29:59 depending on how long
        // starting took.
        Assert.Matches(@"^29:[45]\d$", Timer(h));
        h.Tap("x = 4");
        Next(h, "The graph of y = 3x + 1 is a straight line.");
        h.Tap("True");
        Next(h, "Which of these are prime numbers?");
        h.Tap("2");
        h.Tap("11");
        Next(h, "What is the value of 3² + 4²?");
        // Typed answers go through the container that hosts whichever input the question type
        // uses.
        h.Type("AnswerInputContainer", "25");
        Next(h, "is called a ______ expression.");
        // Checks the reading text shown with the fill-in-the-blank question before it is answered.
        Assert.Contains("Quadratic expressions", h.Screen());
        // Leading and trailing spaces still count as correct, as the 100% result below shows.
        h.Type("AnswerInputContainer", " Quadratic ");
        Next(h, "describe the graph of a quadratic expression.");
        h.Type("AnswerInputContainer", "It is a U-shaped curve called a parabola.");
        Next(h, "Match each term with its meaning.");
        // Lower-case letters in the pairs are accepted too.
        h.Type("AnswerInputContainer", "a-2, B-1, C-3");
        h.Tap("SubmitButton");
        h.UntilShows("Exam submitted");
        // All seven questions, worth ten marks, are counted correct.
        foreach (var shown in new[] { "Passed", "100%", "10/10 marks · 7 correct · 0 incorrect" })
            h.UntilShows(shown);

        h.Tap("DoneButton");
        h.Until(() => h.CurrentPage is CoursePlayerPage, "the exam closed");
        // Searches for the title inside the content list only, so the tap lands on the exam's row
        // and not on another label with the same text.
        h.Tap(h.WithText("Algebra Checkpoint", h.Find<Element>("ContentListContainer"))!);
        // The attempt counter moves from 1/3 to 2/3 and the latest result is now the pass.
        h.UntilShows("2/3");
        h.UntilShows("100% — Passed");
    }

    [Fact]
    public void Failed_save_banners_and_moves_on_navigator_jumps_by_section_and_the_score_counts_wrong_and_skipped()
    {
        var h = Driver.StartSignedIn();
        OpenExam(h, Checkpoint);
        h.Tap("StartButton");
        h.UntilShows("Solve for x: 2x + 3 = 11");
        // Deliberately wrong, so question 1 counts as incorrect in the final score.
        h.Tap("x = 7");

        h.Tap("QuestionsNavButtonLabel");
        var navigator = h.Find<Element>("NavigatorPanel");
        h.UntilShows("Section A: Basics");
        h.UntilShows("Section B: Reading");
        // Navigator button 7 sits in the second section; jumping there skips questions 2 to 5,
        // which stay unanswered.
        h.Tap(h.WithText("7", navigator)!);
        h.UntilShows("Match each term with its meaning.");
        // Not in letter-number form, so saving fails when the student leaves the question.
        h.Type("AnswerInputContainer", "A goes with 2");
        h.Tap("PreviousButton");
        h.UntilShows("describe the graph of a quadratic expression.");
        // The banner appears, yet the move to question 6 still happens.
        h.UntilShows("Couldn't save your answer: write each pair as letter-number, for example A-2, B-1.");

        h.Type("AnswerInputContainer", "A straight line.");
        h.Tap("NextButton");
        h.UntilShows("Match each term with its meaning.");
        // Question 6 saves, so the error banner is gone, while question 7 keeps its unsaved text
        // in the field.
        Assert.False(h.Find<Element>("TakingStatusBorder") is VisualElement { IsVisible: true });
        Assert.Contains("A goes with 2", h.Screen());
        h.Type("AnswerInputContainer", "A-1, B-2, C-3");
        h.Tap("SubmitButton");
        h.UntilShows("Not Passed");
        h.UntilShows("0%");
        // Questions 1, 6 and 7 are answered wrongly (3 incorrect) and 2 to 5 were never reached (4
        // unanswered), giving 0 of 10 marks.
        h.UntilShows("0/10 marks · 0 correct · 3 incorrect · 4 unanswered");
    }

    [Fact]
    public void Resume_keeps_answers_and_takes_the_servers_remainder_and_time_up_submits()
    {
        var h = Driver.StartSignedIn();
        OpenExam(h, Checkpoint);
        h.Tap("StartButton");
        h.UntilShows("Solve for x: 2x + 3 = 11");
        h.Tap("x = 4");
        Next(h, "The graph of y = 3x + 1 is a straight line.");
        // Closing mid-exam leaves the attempt in progress, with question 1 saved and question 2
        // unanswered.
        h.Tap("CloseButton");
        h.Until(() => h.CurrentPage is CoursePlayerPage, "the exam closed");

        Elapse(600);
        OpenExam(h, Checkpoint, "Resume Exam");
        h.UntilShows("In Progress");
        h.Tap("StartButton");
        h.UntilShows("Solve for x: 2x + 3 = 11");
        // 30 min less the 600 s elapsed leaves 20:00, so the resumed timer reads 19:40 to 19:59;
        // the remainder comes from the server, not from time the app kept itself.
        Assert.Matches(@"^19:[45]\d$", Timer(h));
        // The saved choice is drawn bold when the attempt resumes.
        Assert.Equal(FontAttributes.Bold, h.Find<Label>("x = 4").FontAttributes);

        // A second app on the same account, started without resetting the server data.
        var other = Driver.StartSignedIn(reset: false);
        OpenExam(other, Checkpoint, "Resume Exam");
        // 600 + 1170 = 1770 of 1800 seconds are gone, leaving 30 s, so the timer reads 0:00 to
        // 0:29.
        Elapse(1200 - 30);
        other.Tap("StartButton");
        other.UntilShows("Solve for x: 2x + 3 = 11");
        Assert.Matches(@"^0:[0-2]\d$", Timer(other));
        // The longer wait lets the countdown reach zero, at which point the app submits on its
        // own.
        other.UntilShows("Exam submitted", 40_000);
        // Only question 1 was answered, worth 1 mark; the other 6 count as unanswered.
        other.UntilShows("1/10 marks · 1 correct · 0 incorrect · 6 unanswered");
    }

    [Fact]
    public void No_attempts_left_hides_start_and_a_second_display_blocks_the_exam()
    {
        var h = Driver.StartSignedIn();
        // There is no start button to wait for, so the quiz title marks the exam page as loaded.
        OpenExam(h, Quiz, "Linear Equations Quiz");
        h.UntilShows("2/2");
        h.UntilShows("100% — Passed");
        Assert.Null(h.WithText("Start Exam"));

        h.Tap("CloseButton");
        h.Until(() => h.CurrentPage is CoursePlayerPage, "the exam closed");
        OpenExam(h, Checkpoint);
        // A static display count; with 2 reported, the exam page blocks its content.
        SecondScreenDetection.DisplayCount = 2;
        // Reset in finally so a failing wait can't leave later tests seeing two displays.
        try
        {
            h.UntilShows("This content can't be shown while an extended or mirrored screen is connected. Disconnect the second display to continue.");
        }
        finally { SecondScreenDetection.DisplayCount = 1; }
        // The blocking message has its own close button, which returns to the course player.
        h.Tap("Close Exam");
        h.Until(() => h.CurrentPage is CoursePlayerPage, "the exam closed");
    }

    /// <summary>
    /// Joins the text of every shown label under the named element with " | ", in visual-tree
    /// order, so one string equality checks both content and order.
    /// </summary>
    static string Texts(HeadlessHost h, string name) =>
        string.Join(" | ", ((IVisualTreeElement)h.Find<Element>(name)).GetVisualTreeDescendants().OfType<Label>().Where(HeadlessHost.IsShown).Select(l => l.Text));

    [Fact]
    public void Exam_reports_show_the_tiles_and_each_exam_with_its_attempt_history()
    {
        var h = Driver.StartSignedIn();
        h.Tap("ExamReportsNavItem");
        h.UntilShows("Overall Average");
        // 63% agrees with the mean of the three attempts' scores: 40, 100 and 50.
        Assert.Equal("2 | Exams Taken | 3 | Total Attempts | 1 | Passed | 1 | Failed | 63% | Overall Average", Texts(h, "StatCardsGrid"));
        // Dates are printed in the local culture's "dd MMM yyyy" and counted back from now, so
        // attempts 12, 15 and 20 days old match on any run date.
        var day = (int n) => DateTimeOffset.Now.AddDays(-n).ToString("dd MMM yyyy");
        Assert.Equal($"Algebra Checkpoint | Foundations of Algebra | 1 attempt(s) · Best: 4/10 · Last attempted {day(12)} | Failed | 40% | ▸ 1 attempt(s) — tap to view"
            + $" | Linear Equations Quiz | Foundations of Algebra | 2 attempt(s) · Best: 2/2 · Last attempted {day(15)} | Passed | 100% | ▸ 2 attempt(s) — tap to view",
            Texts(h, "ExamListContainer"));

        h.Tap("▸ 2 attempt(s) — tap to view");
        h.UntilShows("▾ 2 attempt(s) — tap to hide");
        // Expanding appends each attempt's time and result, newest first; only the shape of the
        // clock part is checked.
        Assert.Matches($@"tap to hide \| {day(15)}, [\d:]+ [AP]M \| 100% — Passed \| {day(20)}, [\d:]+ [AP]M \| 50% — Failed$", Texts(h, "ExamListContainer"));
    }

    [Fact]
    public void Exam_reports_show_the_empty_state_and_a_load_error_with_retry()
    {
        var h = Driver.StartSignedIn(Driver.LearnerEmail, Driver.LearnerPassword);
        var token = h.SecureStorage.Values[Driver.TokenKey];
        // Spoiling the stored token makes the report request fail with the session-expired
        // message.
        h.SecureStorage.Values[Driver.TokenKey] = token + "x";
        h.Tap("ExamReportsNavItem");
        h.UntilShows("Your session has expired. Please sign in again.");

        // Restoring the token before the retry shows the load succeeds once the session is valid
        // again.
        h.SecureStorage.Values[Driver.TokenKey] = token;
        h.Tap("Tap to retry");
        // This account has no attempts, so the empty state follows the successful load.
        h.UntilShows("No exams attempted yet");
        h.UntilShows("Once you attempt an exam in any course, your results will show up here.");
    }
}
