using WelriNix.Maui.Student.Pages.Sections;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

public class NavigationTests
{
    static readonly string CrashLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsatroPlay10", "crash.log");

    [Fact]
    public void Every_nav_item_and_footer_link_opens_its_section()
    {
        var crashLogBefore = File.Exists(CrashLog) ? new FileInfo(CrashLog).Length : 0;
        var h = Driver.StartSignedIn();
        var host = h.Find<ContentView>("SectionHost");

        foreach (var (item, section) in new (string, Type)[]
        {
            ("DashboardNavItem", typeof(DashboardSection)), ("CoursesNavItem", typeof(CoursesSection)),
            ("DownloadsNavItem", typeof(DownloadsSection)), ("ExamReportsNavItem", typeof(ExamReportSection)),
            ("ScheduleNavItem", typeof(ScheduleSection)), ("SettingsNavItem", typeof(SettingsSection)),
            ("SupportNavItem", typeof(SupportSection)),
        })
        {
            h.Tap(item);
            h.Until(() => host.Content?.GetType() == section, section.Name);
        }

        h.Tap("DownloadsNavItem");                       // the footer shows beside Downloads
        var footer = h.Find<Element>("AppFooterView");
        foreach (var (link, section) in new (string, Type)[]
        {
            ("My Courses", typeof(CoursesSection)), ("Schedule", typeof(ScheduleSection)), ("Support", typeof(SupportSection)),
            ("Dashboard", typeof(DashboardSection)),
        })
        {
            h.Tap("DownloadsNavItem");
            h.Tap(h.WithText(link == "Support" ? "Technical Support" : link, footer)!);
            h.Until(() => host.Content?.GetType() == section, $"footer {link}");
        }

        h.Tap("DownloadsNavItem");
        h.Tap(h.WithText("Privacy Policy", footer)!);
        h.Until(() => h.Recorder.Calls.OfType<Uri>().Any(u => u.AbsoluteUri.Contains("privacy-policy")), "the privacy page in the browser");

        Assert.False(h.Find<Element>("StoreNavItem") is VisualElement { IsVisible: true });
        // The app logs some diagnostics there on purpose; an unhandled or unobserved exception is a crash.
        var added = File.Exists(CrashLog) ? System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(CrashLog)[(int)crashLogBefore..]) : "";
        Assert.DoesNotContain("[UnhandledException]", added);
        Assert.DoesNotContain("[UnobservedTaskException]", added);
    }
}
