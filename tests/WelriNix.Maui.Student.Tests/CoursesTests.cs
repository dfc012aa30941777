/*
 * Drives the signed-in app through My Courses. The helpers read the CourseCard controls in the
 * course grid and the four count labels by x:Name. Each test begins with MyCourses, which starts
 * from the server's seed through Driver.StartSignedIn and waits for the five seeded cards. Tests
 * then tap cards or buttons, read and dismiss alerts through Alert, or change server state with
 * Driver.StandIn before reopening the section.
 */
using Headless;
using WelriNix.Maui.Student.Pages.Sections;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

public class CoursesTests
{
    static CourseCard[] Cards(HeadlessHost h) => [.. h.Find<Grid>("CourseGridContainer").Children.OfType<CourseCard>()];
    /// <summary>
    /// Each card reads as "Title: Status" in grid order, so one assertion checks both the order and
    /// every status text.
    /// </summary>
    static string[] Listed(HeadlessHost h) => [.. Cards(h).Select(c => $"{c.FindByName<Label>("TitleLabel").Text}: {c.FindByName<Label>("StatusLabel").Text}")];
    static CourseCard Card(HeadlessHost h, string title) => Cards(h).Single(c => c.FindByName<Label>("TitleLabel").Text == title);
    /// <summary>
    /// The order is Total, Active, NotActivated, Expired. The seed gives 5, 1, 1, 1, so the revoked
    /// and suspended courses count only toward Total.
    /// </summary>
    static string[] Counts(HeadlessHost h) => [.. new[] { "Total", "Active", "NotActivated", "Expired" }.Select(n => h.Find<Label>(n + "CountLabel").Text)];

    static HeadlessHost MyCourses()
    {
        var h = Driver.StartSignedIn();
        // The cards load after the main layout appears, so the test waits for them; five matches
        // the seeded list asserted below.
        h.Until(() => Cards(h).Length == 5, "the course cards");
        return h;
    }

    static string Alert(HeadlessHost h)
    {
        // The dialog's text is captured before OK is answered, because answering closes the
        // dialog.
        var shown = h.Dialog();
        h.Answer("OK");
        return shown;
    }

    [Fact]
    public void My_courses_counts_each_bucket_lists_the_cards_filters_by_title_and_offline_shows_the_last_list()
    {
        var h = MyCourses();
        Assert.Equal(["5", "1", "1", "1"], Counts(h));
        Assert.Equal(["Foundations of Algebra: Active", "Organic Chemistry Essentials: Not Activated", "Physics: Mechanics: Expired",
            "Modern World History: Revoked", "English Grammar Basics: Suspended"], Listed(h));
        Assert.True(Card(h, "Foundations of Algebra").FindByName<Button>("ViewCourseButton").IsVisible);

        // The search ignores case: upper-case "CHEM" still finds Organic Chemistry Essentials.
        h.Type("SearchEntry", "CHEM");
        h.Until(() => Listed(h) is ["Organic Chemistry Essentials: Not Activated"], "the search result");
        h.Type("SearchEntry", "zoology");
        h.UntilShows("Nothing in your courses matches “zoology”. Try a different search term.");
        h.Tap("SearchClearButton");
        h.Until(() => Cards(h).Length == 5, "every card again");

        // With no network, reopening the section must still show all five cards from the earlier
        // online load, under the offline banner.
        h.Offline();
        h.Open<CoursesSection>("CoursesNavItem");
        h.Until(() => h.Find<Border>("OfflineBanner").IsVisible && Cards(h).Length == 5, "the saved list under the offline banner");
    }

    [Fact]
    public void Activating_an_assigned_course_makes_it_active_and_reloads_the_list()
    {
        var h = MyCourses();
        h.Tap(Card(h, "Organic Chemistry Essentials").FindByName<Button>("ActivateButton"));
        Assert.Equal("[alert] Course activated: This course is now active. Tap “View Course” to open the lessons. [ | OK]", Alert(h));
        // Activation moves one course from NotActivated to Active, so 1, 0 becomes 2, 0 across
        // those two buckets, while Total and Expired stay the same.
        Assert.Equal(["5", "2", "0", "1"], Counts(h));
        Assert.True(Card(h, "Organic Chemistry Essentials").FindByName<Button>("ViewCourseButton").IsVisible);
    }

    [Fact]
    public void Revoked_suspended_and_expired_courses_say_why_and_a_refused_activation_shows_the_server_message()
    {
        var h = MyCourses();
        foreach (var (title, why) in new[]
        {
            ("Modern World History", "This course's access has been revoked: Refunded on your request."),
            ("English Grammar Basics", "This course's access is currently suspended: Fee payment pending."),
            ("Physics: Mechanics", "This course's validity period has expired."),
        })
        {
            // Tapping the card body of an unusable course, rather than a button, shows the reason
            // in an alert.
            h.Tap(Card(h, title).FindByName<Border>("CardBorder"));
            Assert.Equal($"[alert] Course unavailable: {why} [ | OK]", Alert(h));
        }

        // Activating access 1002 directly through the API, with this app's token and device, makes
        // the later tap on the still-listed card get the server's refusal, and the alert repeats
        // that message.
        Driver.StandIn(HttpMethod.Post, "api/UserAccess/activate/1002", @as: h);
        h.Tap(Card(h, "Organic Chemistry Essentials").FindByName<Border>("CardBorder"));
        Assert.Equal("[alert] Couldn't activate course: This course is already active. [ | OK]", Alert(h));
    }

    [Fact]
    public void The_device_check_restricts_an_unregistered_an_over_the_limit_and_a_deactivated_device()
    {
        const string email = "limit@example.com";
        var h = Driver.StartSignedIn(email);
        // This account's device starts unregistered, so the first load shows the sign-in-again
        // message instead of cards.
        h.UntilShows("This device isn't registered on your account. Please sign in again.");

        // Raising the account's device limit to 2 lets this device register, and the account's
        // single course is then listed.
        Driver.StandIn(HttpMethod.Post, $"_test/users/{email}/max-devices/2");
        h.Open<CoursesSection>("CoursesNavItem");
        h.Until(() => Cards(h).Length == 1, "the course list");

        // Lowering the limit to 1 makes the next load report that the maximum is reached.
        Driver.StandIn(HttpMethod.Post, $"_test/users/{email}/max-devices/1");
        h.Open<CoursesSection>("CoursesNavItem");
        h.UntilShows("You've reached the maximum of 1 registered devices. Please contact your admin or faculty to remove a device and continue.");

        // Deactivates this device by the id the app stored in Preferences, so the next load
        // reports the deactivation.
        Driver.StandIn(HttpMethod.Post, $"_test/users/{email}/devices/{h.Preferences.Get(Driver.DeviceIdKey, "")}/deactivate");
        h.Open<CoursesSection>("CoursesNavItem");
        h.UntilShows("This device has been deactivated. Please contact support or use a different device.");
    }
}
