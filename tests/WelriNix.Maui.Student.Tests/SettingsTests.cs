/*
 * Exercises the Settings section tab by tab. Tab opens Settings if another section is showing,
 * taps the tab and waits until the tab host holds the expected view type, so tests can switch tabs
 * in any order. Profile tests check what the form shows, then read api/auth/me back from the
 * server to confirm what a save stored. The other tests cover the device list's error and limit,
 * the About values, the placeholder tabs and the content view choice surviving an app restart.
 */
using Headless;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Pages.Sections;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

public class SettingsTests
{
    static T Tab<T>(HeadlessHost h, string tabItem) where T : View
    {
        // Skips reopening Settings when it is already showing, so switching tabs doesn't reload
        // the section.
        if (h.Find<ContentView>("SectionHost").Content is not SettingsSection) h.Open<SettingsSection>("SettingsNavItem");
        h.Tap(tabItem);
        // The host is read again after the wait because its content is replaced for each tab.
        h.Until(() => h.Find<ContentView>("TabContentHost").Content is T, typeof(T).Name);
        return (T)h.Find<ContentView>("TabContentHost").Content;
    }

    [Fact]
    public void Profile_shows_the_signed_in_user_and_saves_the_changes()
    {
        var h = Driver.StartSignedIn();
        Tab<SettingsProfileTab>(h, "ProfileTabItem");
        // Each string is how Screen() lists a named input: the name, the control type, then its
        // value.
        foreach (var shown in new[] { "#FullNameEntry <Entry> Asha Verma", "#PhoneEntry <Entry> +919876543210", "#BioEditor <Editor> Class 11 student who loves algebra.",
            "#BirthDatePicker <DatePicker> 14-08-2007", "#GenderPicker <Picker> Non-binary", "Verified · can't be changed here" })
            h.UntilShows(shown);

        h.Type("FullNameEntry", "Asha Sharma");
        h.Type("BioEditor", "Preparing for the board exams.");
        h.Type("GenderPicker", "Female");
        h.Tap("SaveButton");
        h.UntilShows("Your changes have been saved.");
        var me = Driver.StandIn(HttpMethod.Get, "api/auth/me", @as: h)!;
        // The server stores the gender choice as a number; Female comes back as 1.
        Assert.Equal(("Asha Sharma", "Preparing for the board exams.", 1), ((string?)me["fullName"], (string?)me["bio"], (int)me["gender"]!));
    }

    [Fact]
    public void Profile_saved_without_a_birth_date_leaves_it_unset()
    {
        // A different account, whose profile is saved without a birth date being set.
        var h = Driver.StartSignedIn("learner@example.com", "Learner@123");
        Tab<SettingsProfileTab>(h, "ProfileTabItem");
        h.Type("BioEditor", "Preparing for the board exams.");
        h.Tap("SaveButton");
        h.UntilShows("Your changes have been saved.");
        Assert.Null(Driver.StandIn(HttpMethod.Get, "api/auth/me", @as: h)!["birthDate"]);
    }

    [Fact]
    public void Profile_bio_stops_at_200_characters_a_refused_save_shows_the_server_message_and_cancel_restores()
    {
        var h = Driver.StartSignedIn();
        Tab<SettingsProfileTab>(h, "ProfileTabItem");
        // 250 characters are typed, but the editor keeps only the first 200.
        h.Type("BioEditor", new string('x', 250));
        // The trailing newline ends the Screen() line, so a longer value wouldn't match.
        h.UntilShows($"#BioEditor <Editor> {new string('x', 200)}\n");
        h.UntilShows("#BioCounterLabel <Label> 200/200");

        // A blank name is refused, and the server's message is shown.
        h.Type("FullNameEntry", " ");
        h.Tap("SaveButton");
        h.UntilShows("Full name is required.");
        h.Type("FullNameEntry", "Asha Verma");
        // With the name fixed, a malformed phone is refused the same way.
        h.Type("PhoneEntry", "98-76");
        h.Tap("SaveButton");
        h.UntilShows("Enter a valid phone number, e.g. +919876543210.");

        // Cancel brings back the saved profile and drops both unsaved edits.
        h.Tap("CancelButton");
        h.UntilShows("#PhoneEntry <Entry> +919876543210");
        h.UntilShows("#BioEditor <Editor> Class 11 student who loves algebra.");
    }

    [Fact]
    public void Devices_mark_this_device_about_shows_the_app_and_device_and_the_placeholders_say_what_is_missing()
    {
        // Caps the account at two devices before sign-in, so this device fills the last slot.
        var h = Driver.StartSignedIn("limit@example.com", before: _ => Driver.StandIn(HttpMethod.Post, "_test/users/limit@example.com/max-devices/2"));
        // Going offline first shows the device list's load error and its retry.
        h.Offline();
        Tab<DevicesTab>(h, "DevicesTabItem");
        h.UntilShows("Couldn't load your devices");
        h.Offline(false);
        h.Tap("Try again");
        h.UntilShows("2 of 2 used");
        // Described gives each device's accessible description; the current device is marked as
        // this device.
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

        // Starts the app again from h, so the choice must come from what was persisted, not from
        // memory.
        var next = Driver.Start(h).UntilMain();
        Tab<CourseContentViewTab>(next, "CourseContentViewTabItem");
        next.UntilShows("Content is grouped by its subject and topic classification.");

        next.Open<CoursesSection>("CoursesNavItem");
        next.Until(() => next.WithText("View Course") is not null, "the active course");
        next.Tap(next.WithText("View Course")!);
        next.Until(() => next.CurrentPage is CoursePlayerPage, "the course player");
        // The summary counts subjects and topics, which matches the tree grouping chosen above.
        next.UntilShows("1 subject · 2 topics · 4 lessons");
    }
}
