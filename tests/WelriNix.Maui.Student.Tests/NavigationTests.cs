/*
 * Checks the main shell's navigation. Each sidebar item and footer link must swap the section held
 * by SectionHost and draw only that item bold. The footer's legal and social links must hand eight
 * fixed URLs to the recorder, the store items must stay hidden, and the crash log must gain no
 * unhandled-exception entries during the run. A second test runs as a phone and checks that the
 * hamburger opens the drawer and that a choice or the backdrop closes it.
 */
using Headless;
using WelriNix.Maui.Student.Pages.Sections;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

public class NavigationTests
{
    /// <summary>
    /// The crash log lives in the app's local data folder and may not exist yet, hence the
    /// existence checks.
    /// </summary>
    static readonly string CrashLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsatroPlay10", "crash.log");
    /// <summary>
    /// Store and PurchaseHistory are listed so that Active would notice them if they were ever
    /// drawn bold, even though they are hidden.
    /// </summary>
    static readonly string[] NavItems = ["Dashboard", "Courses", "Downloads", "ExamReports", "Store", "Schedule", "Settings", "PurchaseHistory", "Support"];

    /// The nav items drawn as active (bold label).
    static string[] Active(HeadlessHost h) => [.. NavItems.Where(n => h.Find<Label>(n + "NavLabel").FontAttributes == FontAttributes.Bold)];

    [Fact]
    public void Every_nav_item_and_footer_link_opens_its_section()
    {
        // Only bytes appended after this length are examined, so entries from earlier runs can't
        // fail the test.
        var crashLogBefore = File.Exists(CrashLog) ? new FileInfo(CrashLog).Length : 0;
        var h = Driver.StartSignedIn();
        var host = h.Find<ContentView>("SectionHost");
        // Courses is the section the app lands on after sign-in.
        h.Until(() => Active(h) is ["Courses"], "My Courses marked active");
        Assert.Equal(("Asha Verma", "AV"), (h.Find<Label>("UserNameLabel").Text, h.Find<Label>("UserInitialsLabel").Text));

        foreach (var (item, section) in new (string, Type)[]
        {
            ("Dashboard", typeof(DashboardSection)), ("Courses", typeof(CoursesSection)),
            ("Downloads", typeof(DownloadsSection)), ("ExamReports", typeof(ExamReportSection)),
            ("Schedule", typeof(ScheduleSection)), ("Settings", typeof(SettingsSection)),
            ("Support", typeof(SupportSection)),
        })
        {
            h.Tap(item + "NavItem");
            h.Until(() => host.Content?.GetType() == section, section.Name);
            // Exactly one item is bold: the one just tapped.
            Assert.Equal([item], Active(h));
        }

        h.Tap("DashboardNavItem");
        // Tapping the user's name in the sidebar opens Settings and marks it active.
        h.Tap("UserNameLabel");
        h.Until(() => host.Content is SettingsSection && Active(h) is ["Settings"], "settings from the profile");

        h.Tap("DownloadsNavItem");                       // the footer shows beside Downloads
        var footer = h.Find<Element>("AppFooterView");
        foreach (var (link, section) in new (string, Type)[]
        {
            ("My Courses", typeof(CoursesSection)), ("Schedule", typeof(ScheduleSection)), ("Support", typeof(SupportSection)),
            ("Dashboard", typeof(DashboardSection)),
        })
        {
            // Downloads is reopened before each link because the previous link navigated to
            // another section.
            h.Tap("DownloadsNavItem");
            // The footer labels its support link "Technical Support".
            h.Tap(h.WithText(link == "Support" ? "Technical Support" : link, footer)!);
            h.Until(() => host.Content?.GetType() == section, $"footer {link}");
            // The "My Courses" link activates the item named Courses; every other link shares its
            // item's name.
            Assert.Equal([section == typeof(CoursesSection) ? "Courses" : link], Active(h));
        }

        h.Tap("DownloadsNavItem");
        foreach (var link in new[] { "Terms of Use", "Privacy Policy", "Refund Policy" }) h.Tap(h.WithText(link, footer)!);
        // The social icons are the footer's tappable borders.
        foreach (var social in ((IVisualTreeElement)footer).GetVisualTreeDescendants().OfType<Border>().Where(b => b.GestureRecognizers.Count > 0)) h.Tap(social);
        // Three legal pages plus five social icons make eight recorded URIs.
        h.Until(() => h.Recorder.Calls.OfType<Uri>().Count() == 8, "the footer's site and social pages in the browser");
        Assert.Equal(["https://portal.example/terms-of-use", "https://portal.example/privacy-policy", "https://portal.example/refund-policy",
            "https://www.instagram.com/exampleacademy", "https://www.facebook.com/exampleacademy/", "https://www.youtube.com/exampleacademy",
            "https://www.linkedin.com/company/exampleacademy", "https://t.me/exampleacademy"], h.Recorder.Calls.OfType<Uri>().Select(u => u.ToString()));

        Assert.False(h.Find<Element>("StoreNavItem") is VisualElement { IsVisible: true });
        Assert.False(h.Find<Element>("PurchaseHistoryNavItem") is VisualElement { IsVisible: true });
        Assert.Null(h.WithText("Store", footer));
        // The app logs some diagnostics there on purpose; an unhandled or unobserved exception is a crash.
        var added = File.Exists(CrashLog) ? System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(CrashLog)[(int)crashLogBefore..]) : "";
        Assert.DoesNotContain("[UnhandledException]", added);
        Assert.DoesNotContain("[UnobservedTaskException]", added);
    }

    [Fact]
    public void On_a_phone_the_hamburger_opens_the_drawer_and_a_choice_or_the_backdrop_closes_it()
    {
        // The idiom is set before the app starts, so the shell lays itself out as a phone.
        var h = Driver.StartSignedIn(before: p => p.DeviceInfo.Idiom = DeviceIdiom.Phone);
        bool Drawer() => h.Find<Grid>("SidebarPanel").IsVisible && h.Find<BoxView>("DrawerBackdrop").IsVisible;
        // On a phone the drawer starts closed and the footer isn't shown.
        Assert.False(Drawer() || h.Find<Element>("AppFooterView") is VisualElement { IsVisible: true });

        h.Tap("☰");
        Assert.True(Drawer());
        h.Tap("DashboardNavItem");
        h.Until(() => h.Find<ContentView>("SectionHost").Content is DashboardSection, "the dashboard");
        // Choosing a section closes the drawer as well as switching the content.
        Assert.False(Drawer());

        h.Tap("☰");
        h.Tap("DrawerBackdrop");
        Assert.False(Drawer());
    }
}
