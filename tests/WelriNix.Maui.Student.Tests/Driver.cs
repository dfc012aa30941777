using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Headless;
using Microsoft.Maui.Controls.Internals;
using WelriNix.Maui.Student;
using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Pages.Sections;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelriNix.Maui.Student.Tests;

/// Starts the app as the start command does and drives it like a user, by x:Name or visible text.
public static class Driver
{
    public const string StudentEmail = "student@example.com", StudentPassword = "Student@123";
    public const string LearnerEmail = "learner@example.com", LearnerPassword = "Learner@123";
    public const string TokenKey = "welrinix_auth_token", DeviceIdKey = "welrinix_device_id";

    /// Straight to the stand-in's proxy (HTTPS_PROXY) and to localhost: the process's default proxy, which the host
    /// sets, refuses the app's routes while the running app is offline.
    public static readonly HttpClient Http = new(new HttpClientHandler { Proxy = new System.Net.WebProxy(Environment.GetEnvironmentVariable("HTTPS_PROXY"), true) })
    { BaseAddress = new("https://api.learning.example/") };

    /// A route of the stand-in: its _test/… ones or the app's (a path, or the URL of another of its hosts). as: the app whose
    /// token and device the call carries. Checks the status and returns the envelope's data.
    public static JsonNode? StandIn(HttpMethod method, string path, object? body = null, HeadlessHost? @as = null, int status = 200) =>
        Send(method, path, body, @as?.SecureStorage.Values[TokenKey], @as?.Preferences.Get(DeviceIdKey, ""), null, status);

    static JsonNode? Send(HttpMethod method, string path, object? body, string? token, string? device, string? deviceName, int status)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        if (device is not null) request.Headers.Add("X-Device-Id", device);
        if (deviceName is not null) request.Headers.Add("X-Device-Name", deviceName);
        using var response = Task.Run(() => Http.SendAsync(request)).Result;
        var text = Task.Run(() => response.Content.ReadAsStringAsync()).Result;
        if ((int)response.StatusCode != status) throw new XunitException($"{method} {path}: {(int)response.StatusCode}, not {status}: {text}");
        return JsonNode.Parse(text)?["data"];
    }

    /// The stand-in back at its seed (issued access tokens stay valid).
    public static void Reset() => StandIn(HttpMethod.Post, "_test/reset");

    public static string Get(string url) => Task.Run(() => Http.GetStringAsync(url)).Result;

    public static byte[] GetBytes(string url) => Task.Run(() => Http.GetByteArrayAsync(url)).Result;

    /// Another device ("Pixel 8") of an account, calling the stand-in as its app would.
    public sealed class OtherDevice(string email = StudentEmail, string password = StudentPassword)
    {
        readonly string _token = (string)StandIn(HttpMethod.Post, "api/auth/login", new { email, password })!["token"]!;
        public readonly string Id = Guid.NewGuid().ToString();

        /// GET, or POST with a body.
        public JsonNode? Send(string path, object? body = null, int status = 200) =>
            Driver.Send(body is null ? HttpMethod.Get : HttpMethod.Post, path, body, _token, Id, "Pixel 8", status);
    }

    /// A first start (no previous) begins from the stand-in's seed, unless reset is false (another install in the same test).
    /// before: runs then, before the app starts (the host's device or network, the stand-in's state).
    public static HeadlessHost Start(HeadlessHost? previous = null, Action<HeadlessHost>? before = null, bool reset = true)
    {
        if (previous is null && reset) Reset();
        return HeadlessHost.Start(MauiProgram.CreateMauiApp, previous, before);
    }

    public static HeadlessHost StartSignedIn(string email = StudentEmail, string password = StudentPassword, Action<HeadlessHost>? before = null, bool reset = true) =>
        Start(before: before, reset: reset).SignIn(email, password).UntilMain();

    public static string Screen(this HeadlessHost h) => Headless.Screen.Render(h);

    /// Pumps the UI loop until the condition holds; fails with the screen as it is.
    public static void Until(this HeadlessHost h, Func<bool> condition, string what, int ms = 20_000)
    {
        if (!h.Loop.RunUntil(condition, ms))
            throw new XunitException($"Timed out waiting for {what}. Screen:\n{h.Screen()}");
    }

    public static void UntilShows(this HeadlessHost h, string text, int ms = 20_000)
        => h.Until(() => h.Screen().Contains(text), $"'{text}'", ms);

    public static HeadlessHost UntilMain(this HeadlessHost h, string what = "the main layout")
    {
        h.Until(() => h.CurrentPage is Layout.MainLayout, what);
        return h;
    }

    public static HeadlessHost SignIn(this HeadlessHost h, string email = StudentEmail, string password = StudentPassword)
    {
        h.Type("EmailEntry", email);
        h.Type("PasswordEntry", password);
        h.Tap("LoginSubmitButtonBorder");
        return h;
    }

    /// The first open dialog, described, once there is one.
    public static string Dialog(this HeadlessHost h)
    {
        h.Until(() => h.OpenDialogs.Any(), "a dialog");
        return HeadlessHost.Describe(h.OpenDialogs.First());
    }

    public static void Alert(this HeadlessHost h, string title, string button = "OK")
    {
        h.Until(() => h.OpenDialogs.OfType<AlertArguments>().Any(a => a.Title == title), $"the alert '{title}'");
        h.Answer(button);
    }

    public static void Open<T>(this HeadlessHost h, string navItem) where T : View
    {
        h.Tap(navItem);
        h.Until(() => h.Find<ContentView>("SectionHost").Content is T, typeof(T).Name);
    }

    public static void Offline(this HeadlessHost h, bool offline = true)
    {
        h.Connectivity.NetworkAccess = offline ? NetworkAccess.None : NetworkAccess.Internet;
        h.Loop.Settle();
    }

    /// What a screen reader says for each child of a container.
    public static string[] Described(this HeadlessHost h, string container) =>
        [.. h.Find<Microsoft.Maui.Controls.Layout>(container).Children.OfType<BindableObject>().Select(SemanticProperties.GetDescription)];

    /// The course's card in My Courses.
    public static CourseCard? Card(this HeadlessHost h, string title) =>
        ((IVisualTreeElement)h.CurrentPage).GetVisualTreeDescendants().OfType<CourseCard>().FirstOrDefault(c => h.WithText(title, c) is not null);

    /// "View Course" on the course's card in My Courses, until its contents are listed.
    public static HeadlessHost OpenCourse(this HeadlessHost h, string title = "Foundations of Algebra")
    {
        h.Until(() => h.CurrentPage is Layout.MainLayout && h.Card(title) is not null, $"the {title} card");
        h.Tap(h.Find<Button>("ViewCourseButton", h.Card(title)));
        h.Until(() => h.CurrentPage is CoursePlayerPage && !h.Find<VisualElement>("ListLoadingView").IsVisible, "the course");
        return h;
    }

    /// An item of the open course's contents.
    public static void OpenItem(this HeadlessHost h, string title) => h.Tap(h.WithText(title, h.Find<Element>("ContentListContainer"))!);
}
