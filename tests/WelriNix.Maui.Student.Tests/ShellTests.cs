/*
 * Checks the dashboard: stat cards, live classes, continue learning, the exam summary and a
 * web-view promo banner, and that its tiles link to Schedule and My Courses. The second test
 * covers the load error with retry, then offline reuse of the last loaded dashboard under an
 * offline banner.
 */
using Headless;
using WelriNix.Maui.Student.Pages.Sections;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

/// The main shell's screens from the seed's state.
public class ShellTests
{
    [Fact]
    public void Dashboard_shows_stats_live_classes_continue_learning_exams_and_the_promo_banner()
    {
        var h = Driver.StartSignedIn();
        h.Open<DashboardSection>("DashboardNavItem");
        // Waits for the exam results to fill in before reading the cards.
        h.Until(() => h.Find<Label>("ExamsTakenLabel").Text == "2", "the exam results");

        Assert.Equal(["Active Courses: 1", "Total Watch Time: 42.5h", "Day Learning Streak: 4", "Avg. Exam Score: 70%, 2 taken"], h.Described("StatCardsGrid"));
        Assert.Contains("Quadratic Equations Live", h.Screen());
        // Only one of the live classes is expected on the dashboard.
        Assert.DoesNotContain("Reaction Mechanisms Live", h.Screen());
        Assert.Contains("Foundations of Algebra, 35 percent complete", h.Described("ContinueLearningContainer"));
        Assert.Equal(("70%", "1"), (h.Find<Label>("ExamAveragePercentLabel").Text, h.Find<Label>("ExamsPassedLabel").Text));
        h.Until(() => h.Find<Border>("PromoBannerContainer") is { IsVisible: true, Content: WebView { Source: HtmlWebViewSource s } } && s.Html.Contains("Board exam crash course"), "the promo banner");

        h.Tap("Quadratic Equations Live");
        h.Until(() => h.Find<ContentView>("SectionHost").Content is ScheduleSection, "the schedule");
        h.Open<DashboardSection>("DashboardNavItem");
        h.Tap(h.Find<Element>("Foundations of Algebra"));
        h.Until(() => h.Find<ContentView>("SectionHost").Content is CoursesSection, "my courses");
    }

    [Fact]
    public void Dashboard_error_offers_retry_and_offline_the_last_dashboard_shows_with_the_banner()
    {
        var h = Driver.StartSignedIn("limit@example.com");
        h.Offline();
        h.Open<DashboardSection>("DashboardNavItem");
        h.UntilShows("Couldn't reach the server. Check your connection.");

        h.Offline(false);
        h.Tap("Try again");
        // The first stat card shows that the retry loaded the dashboard.
        h.Until(() => h.Described("StatCardsGrid").FirstOrDefault() == "Active Courses: 1", "the dashboard");
        Assert.False(h.Find<Border>("OfflineBanner").IsVisible);
        Assert.Contains("Quadratic Equations Live", h.Screen());

        h.Offline();
        h.Open<DashboardSection>("DashboardNavItem");
        h.Until(() => h.Find<Border>("OfflineBanner").IsVisible, "the offline banner");
        Assert.Equal("Active Courses: 1", h.Described("StatCardsGrid")[0]);
        // The offline copy shows the stats but not the live classes.
        Assert.DoesNotContain("Quadratic Equations Live", h.Screen());
    }
}
