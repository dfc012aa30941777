using System.Security.Cryptography;
using Headless;
using Microsoft.Maui.Controls.Internals;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Pages.Sections;
using WelriNix.Maui.Student.Services.Offline;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

/// Jobs J15 (download content for offline, and remove it) and J16 (the Downloads library and offline playback).
public class DownloadsTests
{
    const string Algebra = "Foundations of Algebra", Welcome = "Welcome to algebra", Audio = "Equations explained (audio)",
        Handbook = "Course handbook", Scorm = "Balance the scale (interactive)", TwoStep = "Two-step equations";

    /// The app signed in (the stand-in at its seed, then before), the course open, no downloads left from other tests.
    static HeadlessHost OpenCourse(string email = Driver.StudentEmail, string password = Driver.StudentPassword, string title = Algebra, Action<HeadlessHost>? before = null)
    {
        var h = Driver.StartSignedIn(email, password, before);
        h.Until(() => h.Card(title) is not null, $"the {title} card");
        Clean(h);
        return h.OpenCourse(title);
    }

    static Guid User => Services.Api.ActiveUserTracker.CurrentUserId!.Value;
    static List<OfflineDownloadRecord> Records(HeadlessHost h) => h.Loop.Wait(OfflineDownloadIndex.LoadAllForUserAsync(User));
    static OfflineDownloadRecord? Record(HeadlessHost h, string title) => Records(h).SingleOrDefault(r => r.Title == title);
    static string Folder(HeadlessHost h, int ccid) => Path.Combine(h.FileSystem.AppDataDirectory, "offline", User.ToString(), ccid.ToString());
    static string ScormFolder(HeadlessHost h) => Path.Combine(h.FileSystem.AppDataDirectory, "scorm_offline", "1203");

    static void Clean(HeadlessHost h)
    {
        foreach (var r in Records(h)) h.Loop.Wait(new OfflineDownloadManager().DeleteAsync(User, r.CourseContentId));
        if (Directory.Exists(ScormFolder(h))) Directory.Delete(ScormFolder(h), true);
    }

    static Label Glyph(HeadlessHost h, string lesson)
    {
        Element row = h.WithText(lesson, h.Find<Element>("ContentListContainer"))!;
        while (row is not Border) row = row.Parent;
        return ((IVisualTreeElement)row).GetVisualTreeDescendants().OfType<Label>().Single(l => l.Text is "↓" or "🗑" or "…");
    }

    static void Download(HeadlessHost h, string lesson, string? quality = null)
    {
        h.Tap(Glyph(h, lesson));
        if (quality is not null) h.Answer(quality);
        h.Until(() => Glyph(h, lesson).Text == "🗑", $"{lesson} downloaded");
    }

    /// The device holding the course's download lock, as My Courses tells the app.
    static string? LockHolder(HeadlessHost h, long access = 1001) =>
        (string?)Driver.StandIn(HttpMethod.Get, "https://learning-api.example/api/UserAccess/my-courses", @as: h)!
            .AsArray().Single(a => (long)a!["id"]! == access)!["downloadLockDeviceId"];

    static void Downloads(HeadlessHost h)
    {
        if (h.CurrentPage is not Layout.MainLayout) h.Tap(h.CurrentPage is CoursePlayerPage ? "‹  Back" : "←");
        h.Tap("DashboardNavItem");
        h.Tap("DownloadsNavItem");
        h.Until(() => !h.Find<VisualElement>("LoadingView").IsVisible, "the downloads");
    }

    /// Play (or Delete) on the row of that title in Downloads.
    static void Play(HeadlessHost h, string title, string button = "Play")
    {
        Element row = h.WithText(title, h.Find<Element>("DownloadsListContainer"))!;
        while (row is not Border) row = row.Parent;
        h.Tap(h.WithText(button, row)!);
    }

    static void Delete(HeadlessHost h, string title) => Play(h, title, "Delete");

    static int Revalidations() => File.ReadAllText(Environment.GetEnvironmentVariable("BACKEND_LOG")!).Split("200 POST api.student-app.example/api/playback/offline/revalidate").Length;

    static string Src(WebView web) => System.Web.HttpUtility.ParseQueryString(new Uri(((UrlWebViewSource)web.Source).Url).Query)["src"]!;

    [Fact]
    public void Download_video_in_a_chosen_quality_audio_pdf_and_scorm_keeps_them_encrypted_on_this_device()
    {
        var h = OpenCourse();
        var status = new List<string>();
        h.Find<Label>("RightStatusLabel").PropertyChanged += (s, e) => { if (e.PropertyName == "Text") status.Add(((Label)s!).Text); };
        h.Tap(Glyph(h, Welcome));
        var sheet = h.OpenDialogs.OfType<ActionSheetArguments>().Single();
        Assert.Equal("Download quality: 720p, 480p", $"{sheet.Title}: {string.Join(", ", sheet.Buttons)}");
        h.Answer("480p");
        h.Until(() => Glyph(h, Welcome).Text == "🗑", "the video downloaded");
        Assert.Equal(["Requesting license…", "Preparing download…"], status.Take(2));
        Assert.Equal("Downloading… 100% (20/20 segments)", status.Last());
        Assert.Equal(h.Preferences.Get(Driver.DeviceIdKey, ""), LockHolder(h));

        var video = Record(h, Welcome)!;
        Assert.Equal(("video", "480p", 20, "61825da5-7b4c-444d-b8ef-ad6db1a589ea"), (video.ContentType, video.DefaultQuality, video.SegmentCount, video.CourseId));
        var key = h.Loop.Wait(DeviceKeyService.UnwrapKeyAsync(video.WrappedKey!))!;
        using var aes = Aes.Create();
        aes.Key = key;
        var stored = File.ReadAllBytes(Path.Combine(Folder(h, 1101), "480p", "segment_7.ts.enc"));
        var plain = Driver.GetBytes("https://media.example/_test/hls/1101/480p/7");
        Assert.NotEqual(plain, stored);
        Assert.Equal(plain, aes.DecryptCbc(stored, Convert.FromHexString(video.IvHex!)));

        Download(h, Audio);
        Assert.Equal((50, "default"), (Record(h, Audio)!.SegmentCount, Record(h, Audio)!.DefaultQuality));
        Download(h, Handbook);
        Assert.StartsWith("%PDF-1.4", File.ReadAllText(Record(h, Handbook)!.LocalPath));
        Download(h, Scorm);
        h.UntilShows("SCORM package saved for offline use.");
        Assert.True(File.Exists(Path.Combine(ScormFolder(h), "package.riopack")));
        Assert.Equal(4, Records(h).Count);
        Clean(h);
    }

    [Fact]
    public void Removing_a_download_asks_first_deletes_files_and_record_and_frees_the_lock_with_the_last_one()
    {
        var h = OpenCourse();
        Download(h, Welcome, "720p");
        Download(h, Handbook);
        Download(h, Scorm);
        h.Tap(Glyph(h, Welcome));
        h.Alert("Remove download?", "Cancel");
        Assert.Equal("🗑", Glyph(h, Welcome).Text);
        h.Tap(Glyph(h, Welcome));
        h.Alert("Remove download?", "Remove");
        h.Until(() => Glyph(h, Welcome).Text == "↓", "the video removed");
        Assert.False(Directory.Exists(Folder(h, 1101)));
        Assert.Null(Record(h, Welcome));
        Assert.NotNull(LockHolder(h));

        Downloads(h);
        Delete(h, Scorm);
        h.Alert("Delete download", "Delete");
        h.Until(() => h.WithText(Scorm, h.Find<Element>("DownloadsListContainer")) is null, "the SCORM row gone");
        Assert.False(Directory.Exists(ScormFolder(h)));
        Assert.NotNull(LockHolder(h));

        Delete(h, Handbook);
        h.Alert("Delete download", "Delete");
        h.UntilShows("No downloads yet");
        Assert.Empty(Records(h));
        Assert.False(Directory.Exists(Folder(h, 1102)));
        h.Until(() => LockHolder(h) is null, "the lock released");
    }

    [Fact]
    public void Downloads_list_plays_online_after_revalidating_and_offline_from_disk()
    {
        var h = OpenCourse();
        Download(h, Welcome, "480p");
        Download(h, Handbook);
        Download(h, Scorm);
        h.Connectivity.NetworkAccess = NetworkAccess.None;
        h.OpenItem(Welcome);
        h.Until(() => h.Find<ContentView>("PlayerHost") is { IsVisible: true, Content: VideoPlayerView }, "the player");
        Assert.Contains("/offline/", Src(h.Find<WebView>("PlayerWebView")));
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;

        Downloads(h);
        foreach (var text in new[] { Welcome, Handbook, Scorm, Algebra, $"Downloaded {DateTimeOffset.Now:dd MMM yyyy}", "Expires in 29 days" })
            Assert.Contains(text, h.Screen());
        var revalidations = Revalidations();
        Play(h, Welcome);
        h.Until(() => h.CurrentPage is DownloadedContentPlayerPage && h.TryFind<WebView>("PlayerWebView") is not null, "the offline player");
        var src = Src(h.Find<WebView>("PlayerWebView"));
        Assert.StartsWith("http://localhost:", src);
        Assert.Equal(20, Driver.Get(src).Split('\n').Count(l => l.StartsWith("segment/")));
        Assert.Equal(Driver.GetBytes("https://media.example/_test/hls/1101/480p/3"), Driver.GetBytes(new Uri(new Uri(src), "segment/3.ts").AbsoluteUri));
        Assert.Equal(revalidations + 1, Revalidations());

        h.Connectivity.NetworkAccess = NetworkAccess.None;
        Downloads(h);
        Play(h, Welcome);
        h.Until(() => h.TryFind<WebView>("PlayerWebView") is not null, "the player offline");
        Assert.Equal(revalidations + 1, Revalidations());
        Downloads(h);
        Play(h, Handbook);
        h.Until(() => h.TryFind<WebView>("PdfWebView") is { Source: UrlWebViewSource }, "the PDF");
        Assert.StartsWith("%PDF-1.4", Driver.Get(((UrlWebViewSource)h.Find<WebView>("PdfWebView").Source).Url));
        Downloads(h);
        Play(h, Scorm);
        h.Until(() => h.TryFind<WebView>("ScormWebView") is { Source: UrlWebViewSource }, "the SCORM package");
        Assert.Contains("cmi.core.lesson_status", Driver.Get(new Uri(new Uri(((UrlWebViewSource)h.Find<WebView>("ScormWebView").Source).Url), "lesson.js").AbsoluteUri));
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;
        h.Loop.Settle();
        Clean(h);
    }

    [Fact]
    public void Download_refuses_on_cancel_device_limit_lock_elsewhere_no_key_and_no_iv_and_after_watch_time()
    {
        var other = new Driver.OtherDevice();
        var h = OpenCourse();
        h.Tap(Glyph(h, Welcome));
        h.Answer("Cancel");
        Assert.Equal("↓", Glyph(h, Welcome).Text);
        Assert.Null(LockHolder(h));

        var lease = (long)other.Send("https://learning-api.example/api/playback/vod/1204", new { })!["leaseId"]!;
        h.Tap(Glyph(h, Welcome));
        h.Alert("Device limit reached");
        other.Send("https://api.student-app.example/api/playback-lease/checkin", new { leaseId = lease });

        object Lock(string action) => new { courseId = "61825da5-7b4c-444d-b8ef-ad6db1a589ea", deviceName = "Pixel 8", deviceId = "pixel-8", action };
        other.Send("https://api.student-app.example/api/playback/download-lock", Lock("lock"));
        h.Tap(Glyph(h, Handbook));
        h.Alert("Course locked to another device");
        Assert.Equal("pixel-8", LockHolder(h));
        other.Send("https://api.student-app.example/api/playback/download-lock", Lock("unlock"));

        Driver.StandIn(HttpMethod.Post, "_test/offline/contents/1101/withhold/key");
        h.Tap(Glyph(h, Welcome));
        h.Answer("720p");
        h.UntilShows("This content can't be downloaded (no encryption key available).");
        Driver.StandIn(HttpMethod.Post, "_test/offline/contents/1202/withhold/iv");
        h.Tap(Glyph(h, Audio));
        h.UntilShows("Download failed — couldn't determine the decryption IV for this content.");
        Assert.Equal(("↓", "↓"), (Glyph(h, Welcome).Text, Glyph(h, Audio).Text));
        Assert.Empty(Records(h));
        h.Until(() => LockHolder(h) is null, "the lock released");

        h = OpenCourse(Driver.LearnerEmail, Driver.LearnerPassword, "Physics: Mechanics", _ => Driver.StandIn(HttpMethod.Post, "_test/accesses/2002/downloads/true"));
        h.Tap(Glyph(h, "Motion in one dimension"));
        h.Alert("Watch time over");
        Assert.Null(LockHolder(h, 2002));
    }

    [Fact]
    public void A_second_download_is_queued_until_the_first_finishes()
    {
        var h = OpenCourse();
        Driver.StandIn(HttpMethod.Post, "_test/offline/hold/true");
        h.Tap(Glyph(h, Welcome));
        h.Answer("480p");
        h.UntilShows("Requesting license…");
        h.Tap(Glyph(h, Handbook));
        h.Alert("Download queued");
        Assert.Equal(("…", "…"), (Glyph(h, Welcome).Text, Glyph(h, Handbook).Text));
        Driver.StandIn(HttpMethod.Post, "_test/offline/hold/false");
        h.Until(() => Glyph(h, Welcome).Text == "🗑" && Glyph(h, Handbook).Text == "🗑", "both downloaded");
        Assert.Equal(2, Records(h).Count);
        Clean(h);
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
        h.Preferences.Set(Driver.DeviceIdKey, Guid.NewGuid().ToString());
        Play(h, Welcome);
        h.UntilShows("This download belongs to another device. Delete it from Downloads and download it again here to watch it on this device.");
        h.Preferences.Set(Driver.DeviceIdKey, device);

        Driver.StandIn(HttpMethod.Post, $"_test/offline/licences/elapse?email={Driver.StudentEmail}&days=31");
        Downloads(h);
        Play(h, Audio);
        h.UntilShows("This download has expired. Delete it from Downloads and download it again to keep watching offline.");

        Driver.StandIn(HttpMethod.Post, $"_test/offline/licences/revoke?email={Driver.StudentEmail}");
        Downloads(h);
        Play(h, TwoStep);
        h.UntilShows("This download is no longer authorised on this device (it was cleared or moved to another device). Delete it from Downloads and download it again here to keep watching.");
        Assert.Empty(Records(h));
        Assert.All(new[] { 1101, 1202, 1204 }, c => Assert.False(Directory.Exists(Folder(h, c))));
    }

    [Fact]
    public void Opening_a_download_checks_the_device_limit_its_file_its_expiry_and_the_device_key()
    {
        var other = new Driver.OtherDevice();
        var h = OpenCourse();
        Download(h, Welcome, "480p");
        Download(h, Audio);
        Download(h, TwoStep, "480p");
        var lease = (long)other.Send("https://learning-api.example/api/playback/vod/1201", new { })!["leaseId"]!;
        Downloads(h);
        Play(h, Welcome);
        h.Alert("Device limit reached");
        h.UntilMain("back in Downloads");
        other.Send("https://api.student-app.example/api/playback-lease/checkin", new { leaseId = lease });

        Directory.Delete(Folder(h, 1101), true);
        Play(h, Welcome);
        h.UntilShows("This downloaded file is missing from local storage. Try deleting and re-downloading it from Downloads.");

        var audio = Record(h, Audio)!;
        audio.ExpiresAt = DateTimeOffset.Now.AddMinutes(-1);
        h.Loop.Wait(OfflineDownloadIndex.SaveOrUpdateAsync(audio));
        Downloads(h);
        Assert.Contains("Expired", h.Screen());
        Play(h, Audio);
        h.UntilShows("This download has expired. Delete it from Downloads and download it again to keep watching offline.");

        h.SecureStorage.Remove("welrinix_device_rsa_private_key");
        Downloads(h);
        Play(h, TwoStep);
        h.UntilShows("This download can't be played on this device. Downloads are tied to the device they were downloaded on — delete it from Downloads and download it again here to watch it on this device.");
        Clean(h);
    }
}
