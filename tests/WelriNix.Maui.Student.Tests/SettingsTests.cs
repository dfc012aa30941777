using Headless;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Pages.Sections;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

public class SettingsTests
{
    static T Tab<T>(HeadlessHost h, string tabItem) where T : View
    {
        if (h.Find<ContentView>("SectionHost").Content is not SettingsSection) h.Open<SettingsSection>("SettingsNavItem");
        h.Tap(tabItem);
        h.Until(() => h.Find<ContentView>("TabContentHost").Content is T, typeof(T).Name);
        return (T)h.Find<ContentView>("TabContentHost").Content;
    }

    static T[] All<T>(Element root) => [.. ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<T>()];

    [Fact]
    public void Profile_shows_the_signed_in_user_and_saves_the_changes()
    {
        var h = Driver.StartSignedIn();
        var profile = Tab<SettingsProfileTab>(h, "ProfileTabItem");
        Assert.Equal(["Asha Verma", Driver.StudentEmail, "+919876543210"], All<Entry>(profile).Select(e => e.Text));
        Assert.Equal("Class 11 student who loves algebra.", All<Editor>(profile)[0].Text);
        Assert.Equal(new DateTime(2007, 8, 14), All<DatePicker>(profile)[0].Date);
        Assert.Equal("Non-binary", All<Picker>(profile)[0].SelectedItem);
        Assert.Contains("Verified · can't be changed here", h.Screen());

        h.Type(All<Entry>(profile)[0], "Asha Sharma");
        h.Type(All<Editor>(profile)[0], "Preparing for the board exams.");
        h.Type(All<Picker>(profile)[0], "Female");
        h.Tap("Save Change");
        h.UntilShows("Your changes have been saved.");
        var me = Driver.StandIn(HttpMethod.Get, "api/auth/me", @as: h)!;
        Assert.Equal(("Asha Sharma", "Preparing for the board exams.", 1), ((string?)me["fullName"], (string?)me["bio"], (int)me["gender"]!));
    }

    [Fact]
    public void Profile_bio_stops_at_200_characters_a_refused_save_shows_the_server_message_and_cancel_restores()
    {
        var h = Driver.StartSignedIn();
        var profile = Tab<SettingsProfileTab>(h, "ProfileTabItem");
        var (name, phone, bio) = (All<Entry>(profile)[0], All<Entry>(profile)[2], All<Editor>(profile)[0]);
        h.Type(bio, new string('x', 250));
        Assert.Equal((200, "200/200"), (bio.Text.Length, h.Find<Label>("200/200").Text));

        h.Type(name, " ");
        h.Tap("Save Change");
        h.UntilShows("Full name is required.");
        h.Type(name, "Asha Verma");
        h.Type(phone, "98-76");
        h.Tap("Save Change");
        h.UntilShows("Enter a valid phone number, e.g. +919876543210.");

        h.Tap("Cancel");
        Assert.Equal(("+919876543210", "Class 11 student who loves algebra."), (phone.Text, bio.Text));
    }

    [Fact]
    public void Devices_mark_this_device_about_shows_the_app_and_device_and_the_placeholders_say_what_is_missing()
    {
        var h = Driver.StartSignedIn("limit@example.com", before: _ => Driver.StandIn(HttpMethod.Post, "_test/users/limit@example.com/max-devices/2"));
        h.Offline();
        Tab<DevicesTab>(h, "DevicesTabItem");
        h.UntilShows("Couldn't load your devices");
        h.Offline(false);
        h.Tap("Try again");
        h.UntilShows("2 of 2 used");
        Assert.Equal(["Pixel 7. Registered. android 14, v7.0", "Headless. This device. maccatalyst 15.0, v7.0"], h.Described("DeviceListContainer"));

        Tab<AboutTab>(h, "AboutTabItem");
        Assert.Equal(["7.0", "macOS", "15.0", "Headless", "headless"],
            new[] { "AppVersionValue", "PlatformValue", "OsVersionValue", "DeviceModelValue", "DeviceNameValue" }.Select(n => h.Find<Label>(n).Text));

        foreach (var (item, says) in new[] { ("NotificationsTabItem", "Notification preferences aren't available yet."),
            ("LinkedAccountTabItem", "Linking a Google"), ("DangerZoneTabItem", "Account deletion") })
        {
            Tab<BlankSettingsTab>(h, item);
            h.UntilShows(says);
        }
    }

    [Fact]
    public void Content_view_choice_is_kept_and_the_course_player_opens_in_it()
    {
        var h = Driver.StartSignedIn();
        Tab<CourseContentViewTab>(h, "CourseContentViewTabItem");
        h.UntilShows("Content is grouped by the sections set up for the course.");
        h.Tap("TreeOption");
        h.UntilShows("Content is grouped by its subject and topic classification.");

        var next = Driver.Start(h).UntilMain();
        Tab<CourseContentViewTab>(next, "CourseContentViewTabItem");
        next.UntilShows("Content is grouped by its subject and topic classification.");

        next.Open<CoursesSection>("CoursesNavItem");
        next.Until(() => next.WithText("View Course") is not null, "the active course");
        next.Tap(next.WithText("View Course")!);
        next.Until(() => next.CurrentPage is CoursePlayerPage, "the course player");
        next.UntilShows("1 subject · 2 topics · 4 lessons");
    }
}
