/*
 * Exercises downloads inside a course and from the Downloads section. OpenCourse signs in from the
 * seed, deletes whatever Downloads still lists, and opens the course. Glyph reads each lesson
 * row's status symbol (↓ to download, 🗑 when downloaded, … while in progress or queued), and
 * Download taps that symbol and waits for 🗑. The Downloads helper moves between the course and the
 * Downloads list. Tests change server state with Driver.StandIn, act as a second device through
 * Driver.OtherDevice, and switch connectivity with Offline. LockHolder reads the course's
 * download-lock device from My Courses, so tests can check when the lock is taken and freed.
 */
using Headless;
using Microsoft.Maui.Controls.Internals;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Pages.Sections;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

/// Download content for offline and remove it; the Downloads library and offline playback.
public class DownloadsTests
{
    /// <summary>
    /// Titles exactly as the app shows them; each one except Algebra is an item in that course's
    /// contents.
    /// </summary>
    const string Algebra = "Foundations of Algebra", Welcome = "Welcome to algebra", Audio = "Equations explained (audio)",
        Handbook = "Course handbook", Scorm = "Balance the scale (interactive)", TwoStep = "Two-step equations";

    /// The app signed in (the stand-in at its seed, then before), what other tests left in Downloads deleted there, the course open.
    static HeadlessHost OpenCourse(string email = Driver.StudentEmail, string password = Driver.StudentPassword, string title = Algebra, Action<HeadlessHost>? before = null)
    {
        var h = Driver.StartSignedIn(email, password, before);
        Downloads(h);
        // Deletes one row per pass until the list container hides. Each pass waits for the loading
        // view to close and the row count to drop, so a delete that never completes makes Until
        // time out instead of looping forever.
        for (var list = h.Find<Microsoft.Maui.Controls.Layout>("DownloadsListContainer"); list.IsVisible;)
        {
            // The row count is taken before the tap so the wait below can tell that the delete has
            // landed.
            var rows = list.Children.Count;
            h.Tap(h.WithText("Delete", list)!);
            h.Alert("Delete download", "Delete");
            h.Until(() => !h.Find<VisualElement>("LoadingView").IsVisible && (!list.IsVisible || list.Children.Count < rows), "the download deleted");
        }
        h.Tap("CoursesNavItem");
        return h.OpenCourse(title);
    }

    static Label Glyph(HeadlessHost h, string lesson)
    {
        // Walks up from the title to its enclosing Border, which is the lesson's row, then takes
        // the row's one status label. Single fails if the row shows none of the three glyphs or
        // more than one.
        Element row = h.WithText(lesson, h.Find<Element>("ContentListContainer"))!;
        while (row is not Border) row = row.Parent;
        return ((IVisualTreeElement)row).GetVisualTreeDescendants().OfType<Label>().Single(l => l.Text is "↓" or "🗑" or "…");
    }

    static void Download(HeadlessHost h, string lesson, string? quality = null)
    {
        h.Tap(Glyph(h, lesson));
        // Only video asks for a quality through an action sheet; for other items, pass no quality.
        if (quality is not null) h.Answer(quality);
        h.Until(() => Glyph(h, lesson).Text == "🗑", $"{lesson} downloaded");
    }

    /// The device holding the course's download lock, as My Courses tells the app.
    static string? LockHolder(HeadlessHost h, long access = 1001) =>
        (string?)Driver.StandIn(HttpMethod.Get, "https://learning-api.example/api/UserAccess/my-courses", @as: h)!
            .AsArray().Single(a => (long)a!["id"]! == access)!["downloadLockDeviceId"];

    static void Downloads(HeadlessHost h)
    {
        // The back control reads "‹  Back" on the course player page and "←" on other pages.
        if (h.CurrentPage is not Layout.MainLayout) h.Tap(h.CurrentPage is CoursePlayerPage ? "‹  Back" : "←");
        h.Tap("DashboardNavItem");
        h.Tap("DownloadsNavItem");
        // The list is read only after the loading view hides, so lookups don't see a list that is
        // still filling.
        h.Until(() => !h.Find<VisualElement>("LoadingView").IsVisible, "the downloads");
    }

    /// Play (or Delete) on the row of that title in Downloads.
    static void Play(HeadlessHost h, string title, string button = "Play")
    {
        // Same walk up to the row's Border as in Glyph, so the button is found within that title's
        // row.
        Element row = h.WithText(title, h.Find<Element>("DownloadsListContainer"))!;
        while (row is not Border) row = row.Parent;
        h.Tap(h.WithText(button, row)!);
    }

    static void Delete(HeadlessHost h, string title)
    {
        Play(h, title, "Delete");
        h.Alert("Delete download", "Delete");
        // Deletion is confirmed only once the title no longer appears anywhere in the list.
        h.Until(() => h.WithText(title, h.Find<Element>("DownloadsListContainer")) is null, $"{title} gone from Downloads");
    }

    /// The video player playing this device's decrypted copy through the app's local server.
    const string OfflinePlayer = @"web: http://localhost:(\d+)/player\?src=http%3A%2F%2Flocalhost%3A\1%2Foffline%2F";

    [Fact]
    public void Download_video_in_a_chosen_quality_audio_pdf_and_scorm_then_remove_them_asking_first_and_free_the_lock_with_the_last()
    {
        var h = OpenCourse();
        var status = new List<string>();
        // Records every Text the status label takes, so the short-lived license and preparation
        // messages can be checked after the download has finished.
        h.Find<Label>("RightStatusLabel").PropertyChanged += (s, e) => { if (e.PropertyName == "Text") status.Add(((Label)s!).Text); };
        h.Tap(Glyph(h, Welcome));
        // The quality sheet must be the only open action sheet; Single fails otherwise.
        var sheet = h.OpenDialogs.OfType<ActionSheetArguments>().Single();
        Assert.Equal("Download quality: 720p, 480p", $"{sheet.Title}: {string.Join(", ", sheet.Buttons)}");
        h.Answer("480p");
        h.Until(() => Glyph(h, Welcome).Text == "🗑", "the video downloaded");
        Assert.Equal(["Requesting license…", "Preparing download…"], status.Take(2));
        // The \1 backreference requires the number of completed segments to equal the total, for
        // example "(42/42 segments)".
        Assert.Matches(@"^Downloading… 100% \((\d+)/\1 segments\)$", status.Last());
        // The first download takes the course's download lock for this device, identified by its
        // stored id.
        Assert.Equal(h.Preferences.Get(Driver.DeviceIdKey, ""), LockHolder(h));
        Download(h, Audio);
        Download(h, Handbook);
        Download(h, Scorm);
        h.UntilShows("SCORM package saved for offline use.");

        h.Tap(Glyph(h, Welcome));
        // Cancelling the confirmation leaves the copy in place, as the 🗑 check below shows.
        h.Alert("Remove download?", "Cancel");
        Assert.Equal("🗑", Glyph(h, Welcome).Text);
        h.Tap(Glyph(h, Welcome));
        h.Alert("Remove download?", "Remove");
        h.Until(() => Glyph(h, Welcome).Text == "↓", "the video removed");

        Downloads(h);
        // Downloads lists each remaining item with its course, today's date and an expiry 29 days
        // out; the removed video must be absent.
        foreach (var text in new[] { Audio, Handbook, Scorm, Algebra, $"Downloaded {DateTimeOffset.Now:dd MMM yyyy}", "Expires in 29 days" })
            Assert.Contains(text, h.Screen());
        Assert.Null(h.WithText(Welcome, h.Find<Element>("DownloadsListContainer")));
        Delete(h, Scorm);
        Delete(h, Audio);
        // The lock stays while any download remains. It is freed only after the last deletion, and
        // not at once, so the final check waits with Until.
        Assert.NotNull(LockHolder(h));
        Delete(h, Handbook);
        h.UntilShows("No downloads yet");
        h.Until(() => LockHolder(h) is null, "the lock released");
    }

    [Fact]
    public void Downloads_play_from_disk_in_the_course_and_from_the_list_online_and_offline()
    {
        var h = OpenCourse();
        Download(h, Welcome, "480p");
        Download(h, Handbook);
        Download(h, Scorm);
        // Going offline before opening the lesson forces the local copy. OfflinePlayer matches a
        // localhost player whose src points to the same port's offline path.
        h.Offline();
        h.OpenItem(Welcome);
        h.Until(() => h.Find<ContentView>("PlayerHost") is { IsVisible: true, Content: VideoPlayerView }, "the player");
        Assert.Matches(OfflinePlayer, h.Screen());
        h.Offline(false);

        Downloads(h);
        Play(h, Welcome);
        // Playing from the list opens a separate page, and even online its web view must load the
        // local copy.
        h.Until(() => h.CurrentPage is DownloadedContentPlayerPage && h.TryFind<WebView>("PlayerWebView") is not null, "the offline player");
        Assert.Matches(OfflinePlayer, h.Screen());

        h.Offline();
        Downloads(h);
        Play(h, Handbook);
        // Offline, the PDF and the SCORM package are also served by the app's local server.
        h.Until(() => h.TryFind<WebView>("PdfWebView") is { Source: UrlWebViewSource }, "the PDF");
        Assert.Matches(@"#PdfWebView <WebView> web: http://localhost:\d+/pdf/", h.Screen());
        Downloads(h);
        Play(h, Scorm);
        h.Until(() => h.TryFind<WebView>("ScormWebView") is { Source: UrlWebViewSource }, "the SCORM package");
        Assert.Matches(@"#ScormWebView <WebView> web: http://localhost:\d+/index.html", h.Screen());
        h.Offline(false);
    }

    [Fact]
    public void Download_refuses_on_cancel_device_limit_lock_elsewhere_no_key_and_no_iv_and_after_watch_time()
    {
        // Created before OpenCourse resets the server; its login token stays valid through that
        // reset.
        var other = new Driver.OtherDevice();
        var h = OpenCourse();
        h.Tap(Glyph(h, Welcome));
        // Cancelling the quality sheet starts nothing: the glyph stays ↓ and no lock is taken.
        h.Answer("Cancel");
        Assert.Equal("↓", Glyph(h, Welcome).Text);
        Assert.Null(LockHolder(h));

        // The other device's playback lease makes this device's download hit the device limit;
        // checking the lease back in lifts it.
        var lease = (long)other.Send("https://learning-api.example/api/playback/vod/1204", new { })!["leaseId"]!;
        h.Tap(Glyph(h, Welcome));
        h.Alert("Device limit reached");
        other.Send("https://api.student-app.example/api/playback-lease/checkin", new { leaseId = lease });

        // The lock or unlock request for the course, as the other device sends it.
        object Lock(string action) => new { courseId = "61825da5-7b4c-444d-b8ef-ad6db1a589ea", deviceName = "Pixel 8", deviceId = "pixel-8", action };
        other.Send("https://api.student-app.example/api/playback/download-lock", Lock("lock"));
        h.Tap(Glyph(h, Handbook));
        // While pixel-8 holds the lock, downloads here are refused, and My Courses names pixel-8
        // as the holder.
        h.Alert("Course locked to another device");
        Assert.Equal("pixel-8", LockHolder(h));
        other.Send("https://api.student-app.example/api/playback/download-lock", Lock("unlock"));

        // With the key for content 1101 withheld, the video fails after the quality choice;
        // withholding the IV for 1202 fails the audio.
        Driver.StandIn(HttpMethod.Post, "_test/offline/contents/1101/withhold/key");
        h.Tap(Glyph(h, Welcome));
        h.Answer("720p");
        h.UntilShows("This content can't be downloaded (no encryption key available).");
        Driver.StandIn(HttpMethod.Post, "_test/offline/contents/1202/withhold/iv");
        h.Tap(Glyph(h, Audio));
        h.UntilShows("Download failed — couldn't determine the decryption IV for this content.");
        // Both failures leave their items undownloaded, and the lock taken for them is released.
        Assert.Equal(("↓", "↓"), (Glyph(h, Welcome).Text, Glyph(h, Audio).Text));
        h.Until(() => LockHolder(h) is null, "the lock released");

        // A second account's Physics course, with downloads enabled for access 2002 before the app
        // starts. Its watch time is used up, so the download is refused and no lock is taken.
        h = OpenCourse(Driver.LearnerEmail, Driver.LearnerPassword, "Physics: Mechanics", _ => Driver.StandIn(HttpMethod.Post, "_test/accesses/2002/downloads/true"));
        h.Tap(Glyph(h, "Motion in one dimension"));
        h.Alert("Watch time over");
        Assert.Null(LockHolder(h, 2002));
    }

    [Fact]
    public void A_second_download_is_queued_until_the_first_finishes()
    {
        var h = OpenCourse();
        // Holding the offline responses keeps the first download at "Requesting license…", so the
        // second tap arrives while it is still running. Releasing the hold lets both downloads
        // finish.
        Driver.StandIn(HttpMethod.Post, "_test/offline/hold/true");
        h.Tap(Glyph(h, Welcome));
        h.Answer("480p");
        h.UntilShows("Requesting license…");
        h.Tap(Glyph(h, Handbook));
        h.Alert("Download queued");
        Assert.Equal(("…", "…"), (Glyph(h, Welcome).Text, Glyph(h, Handbook).Text));
        Driver.StandIn(HttpMethod.Post, "_test/offline/hold/false");
        h.Until(() => Glyph(h, Welcome).Text == "🗑" && Glyph(h, Handbook).Text == "🗑", "both downloaded");
    }

    [Fact]
    public void Revalidation_deletes_a_copy_moved_to_another_device_expired_or_revoked_with_its_message()
    {
        var h = OpenCourse();
        Download(h, Welcome, "480p");
        Download(h, Audio);
        Download(h, TwoStep, "720p");
        Downloads(h);
        var device = h.Preferences.Get(Driver.DeviceIdKey, "");
        // A new device id makes the stored copy look like another device's. The original id is put
        // back afterwards, so the later checks run as the device that downloaded.
        h.Preferences.Set(Driver.DeviceIdKey, Guid.NewGuid().ToString());
        Play(h, Welcome);
        h.UntilShows("This download belongs to another device. Delete it from Downloads and download it again here to watch it on this device.");
        h.Preferences.Set(Driver.DeviceIdKey, device);

        // Advancing the licences 31 days, past the expiry the list shows, makes playback report
        // that the copy has expired.
        Driver.StandIn(HttpMethod.Post, $"_test/offline/licences/elapse?email={Driver.StudentEmail}&days=31");
        Downloads(h);
        Play(h, Audio);
        h.UntilShows("This download has expired. Delete it from Downloads and download it again to keep watching offline.");

        Driver.StandIn(HttpMethod.Post, $"_test/offline/licences/revoke?email={Driver.StudentEmail}");
        Downloads(h);
        Play(h, TwoStep);
        h.UntilShows("This download is no longer authorised on this device (it was cleared or moved to another device). Delete it from Downloads and download it again here to keep watching.");
        // Each failed revalidation has deleted its copy, so the list ends empty.
        Downloads(h);
        h.UntilShows("No downloads yet");
    }

    [Fact]
    public void Opening_a_download_checks_the_device_limit_its_file_and_the_device_key()
    {
        var other = new Driver.OtherDevice();
        var h = OpenCourse();
        Download(h, Welcome, "480p");
        Download(h, TwoStep, "480p");
        // The other device's lease on content 1201 counts against the limit, even though Welcome's
        // own content is 1101; opening Welcome is refused and returns to Downloads.
        var lease = (long)other.Send("https://learning-api.example/api/playback/vod/1201", new { })!["leaseId"]!;
        Downloads(h);
        Play(h, Welcome);
        h.Alert("Device limit reached");
        h.UntilMain("back in Downloads");
        other.Send("https://api.student-app.example/api/playback-lease/checkin", new { leaseId = lease });

        // The copy's files gone from the device's storage (offline/{user}/{content}).
        Directory.Delete(Directory.GetDirectories(Path.Combine(h.FileSystem.AppDataDirectory, "offline"), "1101", SearchOption.AllDirectories).Single(), true);
        Play(h, Welcome);
        h.UntilShows("This downloaded file is missing from local storage. Try deleting and re-downloading it from Downloads.");

        // Removing the device's private key from secure storage makes playback report that the
        // copy is tied to another device.
        h.SecureStorage.Remove("welrinix_device_rsa_private_key");
        Downloads(h);
        Play(h, TwoStep);
        h.UntilShows("This download can't be played on this device. Downloads are tied to the device they were downloaded on — delete it from Downloads and download it again here to watch it on this device.");
    }
}
