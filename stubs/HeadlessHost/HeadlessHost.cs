// Stand-in for the platform's part of the app (what UIKit does for src/Program.cs on iOS): starts the
// app on plain net10.0 with no MAUI workload. It gives MAUI a UI loop (dispatcher, timers, animation
// ticker), do-nothing handlers on Application/Window/Page, in-memory Essentials, captured dialogs and
// a recorded launcher/share/pickers, and lets a script or test drive the screens by x:Name.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Web;
using Microsoft.Maui.Animations;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Media;
using WelriNix.Maui.Student.Services.Zoom;

namespace Headless;

/// The UI thread: whoever creates it. Work posted from anywhere runs when the host pumps.
public sealed class UiLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _pending = new();
    readonly int _thread = Environment.CurrentManagedThreadId;
    public readonly List<UiTimer> Timers = new();
    public UiLoop() => SetSynchronizationContext(this);
    public override void Post(SendOrPostCallback d, object? s) => _pending.Add(() => d(s));
    public override void Send(SendOrPostCallback d, object? s) { if (IsDispatchRequired) Post(d, s); else d(s); }
    public bool IsDispatchRequired => Environment.CurrentManagedThreadId != _thread;
    public bool Dispatch(Action a) { _pending.Add(a); return true; }
    public bool DispatchDelayed(TimeSpan t, Action a) { Task.Delay(t).ContinueWith(_ => _pending.Add(a)); return true; }
    public IDispatcherTimer CreateTimer() { var t = new UiTimer(this); Timers.Add(t); return t; }
    public IDispatcher GetForCurrentThread() => this;
    public void RunUntilIdle() { while (_pending.TryTake(out var a)) a(); }
    public bool RunUntil(Func<bool> done, int timeoutMs = 10_000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (!done()) { if (Environment.TickCount64 > end) return false; if (_pending.TryTake(out var a, 20)) a(); }
        RunUntilIdle(); return true;
    }
    /// Pumps until nothing has been posted for quietMs (network replies come back as posts), at most maxMs.
    public void Settle(int quietMs = 300, int maxMs = 15_000)
    {
        var end = Environment.TickCount64 + maxMs;
        var quietUntil = Environment.TickCount64 + quietMs;
        while (Environment.TickCount64 < end && Environment.TickCount64 < quietUntil)
            if (_pending.TryTake(out var a, 10)) { a(); quietUntil = Environment.TickCount64 + quietMs; }
    }
    public void Pump(int ms) { var end = Environment.TickCount64 + ms; while (Environment.TickCount64 < end) if (_pending.TryTake(out var a, 10)) a(); }
    public T Wait<T>(Task<T> t, int timeoutMs = 15_000) => RunUntil(() => t.IsCompleted, timeoutMs) ? t.GetAwaiter().GetResult() : throw new TimeoutException();
    public void Wait(Task t, int timeoutMs = 15_000) { if (!RunUntil(() => t.IsCompleted, timeoutMs)) throw new TimeoutException(); t.GetAwaiter().GetResult(); }
}

/// Real-time dispatcher timer ticking on the UI loop; Fire() ticks a started timer at once.
public sealed class UiTimer(UiLoop loop) : IDispatcherTimer
{
    Timer? _timer;
    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer != null;
    public event EventHandler? Tick;
    public void Start() { Stop(); var p = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1); _timer = new Timer(_ => loop.Dispatch(Fire), null, p, IsRepeating ? p : Timeout.InfiniteTimeSpan); }
    public void Stop() { _timer?.Dispose(); _timer = null; }
    public void Fire() { if (_timer == null) return; if (!IsRepeating) Stop(); Tick?.Invoke(this, EventArgs.Empty); }
}

/// Animation clock on the UI loop; animations jump to their end, as no frame is ever drawn.
public sealed class UiTicker(UiLoop loop) : ITicker
{
    UiTimer? _timer;
    public bool SystemEnabled => false;
    public bool IsRunning => _timer?.IsRunning == true;
    public int MaxFps { get; set; } = 60;
    public Action? Fire { get; set; }
    public void Start() { if (_timer != null) return; _timer = new UiTimer(loop) { Interval = TimeSpan.FromMilliseconds(1000.0 / MaxFps) }; _timer.Tick += (_, _) => Fire?.Invoke(); _timer.Start(); }
    public void Stop() { _timer?.Stop(); _timer = null; }
}

/// Do-nothing handlers: give Application/Window/pages a MauiContext and finish navigation requests at once.
public sealed class PageHandler() : ViewHandler<IView, object>(new PropertyMapper<IView>())
{
    protected override object CreatePlatformView() => new();
    public override void Invoke(string command, object? args)
    { if (args is NavigationRequest r && VirtualView is IStackNavigation s) s.NavigationFinished(r.NavigationStack); }
}
public sealed class ElementHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement>())
{
    protected override object CreatePlatformElement() => new();
}

// ---- Essentials stand-ins (registered in DI; MauiAppBuilder.Build copies them into the static facades) ----
/// In memory; given a file (HEADLESS_DATA), also kept there after each change and read back at the next start.
public sealed class MemPreferences : IPreferences
{
    readonly ConcurrentDictionary<(string?, string), object> _values = new();
    readonly string? _file;
    public MemPreferences(string? file = null)
    {
        _file = file;
        if (File.Exists(file))
            foreach (var (shared, key, type, value) in JsonSerializer.Deserialize<List<(string?, string, string, string)>>(File.ReadAllText(file), Stored)!)
                _values[(shared, key)] = JsonSerializer.Deserialize(value, Type.GetType(type)!)!;
    }
    static readonly JsonSerializerOptions Stored = new() { IncludeFields = true };
    void Save() { if (_file != null) File.WriteAllText(_file, JsonSerializer.Serialize(_values.Select(p => (p.Key.Item1, p.Key.Item2, p.Value.GetType().FullName!, JsonSerializer.Serialize(p.Value))).ToList(), Stored)); }
    public bool ContainsKey(string key, string? shared = null) => _values.ContainsKey((shared, key));
    public void Remove(string key, string? shared = null) { _values.TryRemove((shared, key), out _); Save(); }
    public void Clear(string? shared = null) { foreach (var k in _values.Keys.Where(k => k.Item1 == shared)) _values.TryRemove(k, out _); Save(); }
    public void Set<T>(string key, T value, string? shared = null) { if (value is null) Remove(key, shared); else { _values[(shared, key)] = value; Save(); } }
    public T Get<T>(string key, T defaultValue, string? shared = null) => _values.TryGetValue((shared, key), out var v) && v is T t ? t : defaultValue;
}
/// In memory; given a file (HEADLESS_DATA), also kept there in plain text, as the device's keychain would keep it.
public sealed class MemSecureStorage(string? file = null) : ISecureStorage
{
    public readonly ConcurrentDictionary<string, string> Values = File.Exists(file) ? JsonSerializer.Deserialize<ConcurrentDictionary<string, string>>(File.ReadAllText(file))! : new();
    void Save() { if (file != null) File.WriteAllText(file, JsonSerializer.Serialize(Values)); }
    public Task<string?> GetAsync(string key) => Task.FromResult(Values.TryGetValue(key, out var v) ? v : null);
    public Task SetAsync(string key, string value) { Values[key] = value; Save(); return Task.CompletedTask; }
    public bool Remove(string key) { var removed = Values.TryRemove(key, out _); Save(); return removed; }
    public void RemoveAll() { Values.Clear(); Save(); }
}
public sealed class DirFileSystem(string root) : IFileSystem
{
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "cache")).FullName;
    public string PackageDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Raw");
    public Task<Stream> OpenAppPackageFileAsync(string f) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(PackageDirectory, f)));
    public Task<bool> AppPackageFileExistsAsync(string f) => Task.FromResult(File.Exists(Path.Combine(PackageDirectory, f)));
}
public sealed class FakeConnectivity : IConnectivity
{
    /// The process's HttpClient.DefaultProxy: while the running app is offline, requests to any host but
    /// localhost (the stand-in's own /_test routes aside) go to a proxy that refuses them, as with the network off.
    internal static FakeConnectivity? Current;
    internal static readonly System.Net.IWebProxy Proxy = new OfflineProxy(HttpClient.DefaultProxy);
    sealed class OfflineProxy(System.Net.IWebProxy env) : System.Net.IWebProxy
    {
        static bool Online(Uri d) => Current?.NetworkAccess is null or NetworkAccess.Internet || d.IsLoopback || d.AbsolutePath.StartsWith("/_test/");
        public Uri? GetProxy(Uri d) => Online(d) ? env.GetProxy(d) : new Uri("http://127.0.0.1:9");
        public bool IsBypassed(Uri d) => Online(d) && env.IsBypassed(d);
        public System.Net.ICredentials? Credentials { get => env.Credentials; set => env.Credentials = value; }
    }
    NetworkAccess _a = NetworkAccess.Internet;
    public NetworkAccess NetworkAccess { get => _a; set { _a = value; ConnectivityChanged?.Invoke(this, new(value, ConnectionProfiles)); } }
    public IEnumerable<ConnectionProfile> ConnectionProfiles { get; set; } = [ConnectionProfile.WiFi];
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
}
/// Device identity: HEADLESS_PLATFORM (maccatalyst, ios, android, windows; default maccatalyst, the
/// platform src/Program.cs starts) and HEADLESS_IDIOM (desktop, phone, tablet).
public sealed class FakeDeviceInfo : IDeviceInfo
{
    public string Model { get; set; } = "Headless"; public string Manufacturer { get; set; } = "Headless";
    public string Name { get; set; } = "headless"; public string VersionString { get; set; } = "15.0";
    public Version Version => Version.Parse(VersionString);
    public DevicePlatform Platform { get; set; } = DevicePlatform.Create(Env("HEADLESS_PLATFORM", "MacCatalyst") switch
    { var p when p.Equals("ios", StringComparison.OrdinalIgnoreCase) => "iOS", var p when p.Equals("maccatalyst", StringComparison.OrdinalIgnoreCase) => "MacCatalyst", var p => char.ToUpperInvariant(p[0]) + p[1..].ToLowerInvariant() });
    public DeviceIdiom Idiom { get; set; } = new[] { DeviceIdiom.Phone, DeviceIdiom.Tablet, DeviceIdiom.Desktop, DeviceIdiom.TV, DeviceIdiom.Watch }
        .FirstOrDefault(i => i.ToString().Equals(Env("HEADLESS_IDIOM", "Desktop"), StringComparison.OrdinalIgnoreCase), DeviceIdiom.Create(Env("HEADLESS_IDIOM", "Desktop")));
    public DeviceType DeviceType { get; set; } = DeviceType.Virtual;
    static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
}
public sealed class FakeDeviceDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo { get; set; } = new(1440, 900, 2, DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}
public sealed class FakeAppInfo : IAppInfo
{
    public string PackageName => "com.welrinix.student"; public string Name => "Student"; public string VersionString => "7.0";
    public Version Version => new(7, 0); public string BuildString => "1"; public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged; public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    public void ShowSettingsUI() { }
}

/// Launcher, share and pickers record what was asked and answer with the file the user names
/// (NextFile); the web authenticator follows the start URL's redirects until the callback URL.
public sealed class Recorder : ILauncher, IShare, IMediaPicker, IFilePicker, IWebAuthenticator
{
    public readonly List<object> Calls = new();
    public FileResult? NextFile { get; set; }
    /// Set false to answer a sign-in as cancelled by the user.
    public bool CompleteSignIn { get; set; } = true;
    // Essentials' net10.0 build throws from FileBase.PlatformOpenReadAsync; the platforms open FullPath.
    static Recorder() => new HarmonyLib.Harmony("headless").Patch(HarmonyLib.AccessTools.Method(typeof(FileBase), "PlatformOpenReadAsync"), prefix: new(typeof(Recorder), nameof(OpenRead)));
    static bool OpenRead(FileBase __instance, ref Task<Stream> __result) { __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath)); return false; }
    Task<T> R<T>(object call, T result) { Calls.Add(call); return Task.FromResult(result); }
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => R(uri, true);
    public Task<bool> OpenAsync(OpenFileRequest r) => R(r, true);
    public Task<bool> TryOpenAsync(Uri uri) => R(uri, true);
    public Task RequestAsync(ShareTextRequest r) => R(r, 0);
    public Task RequestAsync(ShareFileRequest r) => R(r, 0);
    public Task RequestAsync(ShareMultipleFilesRequest r) => R(r, 0);
    public bool IsCaptureSupported => true;
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? o = null) => R("PickPhoto", NextFile);
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? o = null) => R("PickPhotos", NextFile is null ? new List<FileResult>() : [NextFile]);
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? o = null) => R("CapturePhoto", NextFile);
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? o = null) => R("PickVideo", NextFile);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? o = null) => R("PickVideos", NextFile is null ? new List<FileResult>() : [NextFile]);
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? o = null) => R("CaptureVideo", NextFile);
    /// Reads the file types of the device's platform first, as the platform pickers do: a platform missing from them throws.
    public Task<FileResult?> PickAsync(PickOptions? o = null) { _ = o?.FileTypes?.Value; return R("PickFile", NextFile); }
    public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? o = null) => R("PickFiles", (IEnumerable<FileResult>?)(NextFile is null ? null : new[] { NextFile }));
    public Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions o) => AuthenticateAsync(o, CancellationToken.None);
    public async Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions o, CancellationToken ct)
    {
        Calls.Add(o);
        if (!CompleteSignIn) throw new TaskCanceledException("sign-in cancelled");
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var url = o.Url!;
        for (var hop = 0; hop < 10; hop++)
        {
            if (url.Scheme == o.CallbackUrl!.Scheme && !url.Scheme.StartsWith("http"))
            {
                var q = HttpUtility.ParseQueryString(url.Query);
                return new WebAuthenticatorResult(q.AllKeys.Where(k => k != null).ToDictionary(k => k!, k => q[k]!));
            }
            using var resp = await http.GetAsync(url, ct);
            url = resp.Headers.Location is { } next ? new Uri(url, next) : throw new TaskCanceledException($"sign-in stopped at {url}");
        }
        throw new TaskCanceledException("too many redirects");
    }
}

/// Stand-in for the native Zoom meeting SDK: records the join and answers success; EndMeeting
/// raises MeetingEnded as the SDK does when the meeting ends.
public sealed class ZoomStandIn : IZoomService
{
    public readonly List<(string MeetingNumber, string? Password, string DisplayName)> Joins = new();
    public bool IsInitialized { get; private set; }
    public event Action? MeetingEnded;
    public Task<ZoomResult> InitAsync(string sdkKey, string sdkJwt) { IsInitialized = true; return Task.FromResult(new ZoomResult { Success = true, Outcome = ZoomJoinOutcome.Success }); }
    /// What the next joins answer; a test sets a failure (e.g. NetworkError), as the SDK reports one.
    public ZoomJoinOutcome JoinOutcome = ZoomJoinOutcome.Success;
    public Task<ZoomResult> JoinMeetingAsync(string meetingNumber, string? password, string displayName, string? joinUrl, bool allowSecondScreen)
    { Joins.Add((meetingNumber, password, displayName)); return Task.FromResult(new ZoomResult { Success = JoinOutcome == ZoomJoinOutcome.Success, Outcome = JoinOutcome }); }
    public void StopMeeting() => EndMeeting();
    public void EndMeeting() => MeetingEnded?.Invoke();
    public void NavigateAfterMeeting(string url, Action<string> navigate) => navigate(url);
}

/// Also the platform application (IPlatformApplication.Current), as the iOS app delegate is.
public sealed class HeadlessHost : IPlatformApplication
{
    public readonly UiLoop Loop = new();
    public readonly UiTicker Ticker;
    public readonly MemPreferences Preferences;
    public readonly MemSecureStorage SecureStorage;
    public readonly DirFileSystem FileSystem;
    public readonly FakeConnectivity Connectivity = new();
    public readonly FakeDeviceInfo DeviceInfo = new();
    public readonly Recorder Recorder = new();
    public readonly ZoomStandIn Zoom = new();
    /// Dialogs shown, oldest first: AlertArguments / ActionSheetArguments / PromptArguments.
    public readonly List<(Page Page, object Args)> Dialogs = new();
    /// Answers WebView.EvaluateJavaScriptAsync (a WebView renders nothing here).
    public Func<string, string?> EvaluateJavaScript { get; set; } = _ => null;
    public MauiApp MauiApp { get; private set; } = null!;
    IServiceProvider IPlatformApplication.Services => MauiApp.Services;
    IApplication IPlatformApplication.Application => App;
    public IMauiContext Context { get; private set; } = null!;
    public Application App { get; private set; } = null!;
    public Window Window { get; private set; } = null!;
    readonly System.Runtime.CompilerServices.ConditionalWeakTable<Element, object> _seen = new();

    /// previous: a host whose stored preferences, secure storage and files carry over, as on a device
    /// between two starts of the app.
    /// HEADLESS_DATA=DIR keeps them in DIR, where the next start finds them; unset, each start begins empty.
    HeadlessHost(HeadlessHost? previous)
    {
        Ticker = new(Loop);
        var data = Environment.GetEnvironmentVariable("HEADLESS_DATA") is { Length: > 0 } dir ? Directory.CreateDirectory(dir).FullName : null;
        Preferences = previous?.Preferences ?? new(data is null ? null : Path.Combine(data, "preferences.json"));
        SecureStorage = previous?.SecureStorage ?? new(data is null ? null : Path.Combine(data, "secure-storage.json"));
        FileSystem = previous?.FileSystem ?? new(data ?? Directory.CreateTempSubdirectory("headless-").FullName);
    }

    /// createMauiApp = the app's MauiProgram.CreateMauiApp, given a hook that it calls just before builder.Build().
    public static HeadlessHost Start(Func<Action<MauiAppBuilder>?, MauiApp> createMauiApp, HeadlessHost? previous = null, Action<HeadlessHost>? beforeStart = null)
    {
        var h = new HeadlessHost(previous);
        beforeStart?.Invoke(h);
        DispatcherProvider.SetCurrent(h.Loop);
        (FakeConnectivity.Current, HttpClient.DefaultProxy) = (h.Connectivity, FakeConnectivity.Proxy);
        h.MauiApp = createMauiApp(h.Configure);
        h.Context = new MauiContext(h.MauiApp.Services);
        h.App = (Application)h.MauiApp.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = h;
        h.App.DescendantAdded += (_, e) => h.Attach(e.Element);
        h.Attach(h.App);
        h.Window = (Window)((IApplication)h.App).CreateWindow(new ActivationState(h.Context));
        ((IWindow)h.Window).Created();
        ((IWindow)h.Window).Activated();
        h.Loop.Settle();
        return h;
    }

    void Configure(MauiAppBuilder b) => b.Services
        .AddSingleton<IPreferences>(Preferences).AddSingleton<ISecureStorage>(SecureStorage).AddSingleton<IFileSystem>(FileSystem)
        .AddSingleton<IConnectivity>(Connectivity).AddSingleton<IDeviceInfo>(DeviceInfo).AddSingleton<IDeviceDisplay>(new FakeDeviceDisplay())
        .AddSingleton<IAppInfo>(new FakeAppInfo()).AddSingleton<ILauncher>(Recorder).AddSingleton<IShare>(Recorder)
        .AddSingleton<IMediaPicker>(Recorder).AddSingleton<IFilePicker>(Recorder).AddSingleton<IWebAuthenticator>(Recorder)
        .AddSingleton<ITicker>(Ticker).AddSingleton<IZoomService>(Zoom)
        // Window.AlertManager looks these keyed delegates up (the keys are MAUI's own constants).
        .AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (_, _) => (p, a) => Shown(p, a, a.Result.Task))
        .AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet", (_, _) => (p, a) => Shown(p, a, a.Result.Task))
        .AddKeyedSingleton<Func<Page, PromptArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayPrompt", (_, _) => (p, a) => Shown(p, a, a.Result.Task));
    Task<T> Shown<T>(Page p, object args, Task<T> answer) { Dialogs.Add((p, args)); return answer; }

    void Attach(Element e)
    {
        if (e is Application or Microsoft.Maui.Controls.Window or Page && ((IElement)e).Handler is null)
        {
            IElementHandler h = e is Page ? new PageHandler() : new ElementHandler();
            h.SetMauiContext(Context);
            ((IElement)e).Handler = h;
        }
        if (_seen.TryAdd(e, e))
        {
            if (e is WebView w) ((IWebViewController)w).EvaluateJavaScriptRequested += js => Task.FromResult(EvaluateJavaScript(js)!);
            if (e is ScrollView sv) sv.ScrollToRequested += (_, a) => Loop.Dispatch(() => { sv.SetScrolledPosition(a.ScrollX, a.ScrollY); sv.SendScrollFinished(); });
        }
        foreach (var c in ((IElementController)e).LogicalChildren.ToArray()) Attach(c);
    }

    // ---- driving like a user ----
    public Page CurrentPage
    {
        get
        {
            Page p = Window.Navigation.ModalStack.LastOrDefault() ?? Window.Page!;
            while (p is NavigationPage or FlyoutPage or TabbedPage or Shell)
                p = p switch { NavigationPage n => n.CurrentPage, FlyoutPage f => f.Detail, TabbedPage t => t.CurrentPage, Shell s => s.CurrentPage, _ => p };
            return p;
        }
    }

    /// By x:Name: the page's name scope, else a visible descendant named so (Names).
    public T Find<T>(string name, Element? root = null) where T : Element
        => TryFind<T>(name, root) ?? (WithText(name, root) as T) ?? throw new KeyNotFoundException($"{typeof(T).Name} '{name}' on {(root ?? CurrentPage).GetType().Name}");
    public T? TryFind<T>(string name, Element? root = null) where T : Element
    {
        root ??= CurrentPage;
        var all = Names(root).Where(n => n.Value == name).Select(n => n.Key).OfType<T>().ToList();
        return all.FirstOrDefault(IsShown) ?? root.FindByName<T>(name) ?? all.FirstOrDefault();
    }

    /// The named elements under root, in tree order: by StyleId (= x:Name), else by the field or property
    /// of the app's page or view that holds the element (what x:Name gives XAML, for views built in code).
    public static Dictionary<Element, string> Names(Element root)
    {
        var tree = ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<Element>().ToList();
        var held = new Dictionary<Element, string>();
        foreach (var owner in tree)
            foreach (var m in HeldMembers(owner.GetType()))
            {
                object? value;
                try { value = m is FieldInfo f ? f.GetValue(owner) : ((PropertyInfo)m).GetValue(owner); } catch { continue; }
                if (value is Element e) held.TryAdd(e, m.Name);
            }
        var names = new Dictionary<Element, string>();
        foreach (var e in tree)
            if (!string.IsNullOrEmpty(e.StyleId) && e.StyleId != e.GetType().FullName) names[e] = e.StyleId;
            else if (held.TryGetValue(e, out var name)) names[e] = name;
        return names;
    }
    static readonly ConcurrentDictionary<Type, MemberInfo[]> Held = new();
    static MemberInfo[] HeldMembers(Type type) => Held.GetOrAdd(type, t =>
    {
        const BindingFlags Own = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        var members = new List<MemberInfo>();
        for (; t != null && t.Assembly != typeof(Element).Assembly; t = t.BaseType)
            members.AddRange(t.GetFields(Own).Where(f => typeof(Element).IsAssignableFrom(f.FieldType) && !f.Name.Contains('<')));
        for (t = type; t != null && t.Assembly != typeof(Element).Assembly; t = t.BaseType)
            members.AddRange(t.GetProperties(Own).Where(p => typeof(Element).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0 && p.CanRead));
        return [.. members];
    });

    /// A visible label or button that shows this text (for links that carry no x:Name).
    public Element? WithText(string text, Element? root = null) => AllWithText(text, root).FirstOrDefault();
    public IEnumerable<Element> AllWithText(string text, Element? root = null)
        => ((IVisualTreeElement)(root ?? CurrentPage)).GetVisualTreeDescendants().OfType<Element>()
            .Where(e => IsShown(e) && ((e as Label)?.Text == text || (e as Button)?.Text == text));
    public static bool IsShown(Element e)
    {
        for (Element? p = e; p != null; p = p.Parent)
            if (p is VisualElement v && !v.IsVisible) return false;
        return true;
    }

    /// Types into an Entry/Editor/SearchBar (Text), a one-time-code control (Code), a Picker or a
    /// list (selects the item whose text matches) or a DatePicker (a date). Past a field's MaxLength
    /// nothing more is typed, as on a device.
    public void Type(string name, string text) => Type(Find<Element>(name), text);
    public void Type(Element e, string text)
    {
        if (e is VisualElement { IsEnabled: false }) return;
        if (e is InputView field && text.Length > field.MaxLength) text = text[..field.MaxLength];
        switch (e)
        {
            case Picker p: p.SelectedIndex = Enumerable.Range(0, p.Items.Count).First(i => p.Items[i] == text); break;
            case SelectableItemsView v: v.SelectedItem = v.ItemsSource.Cast<object>().First(i => i.GetType().GetProperties().Any(q => q.PropertyType == typeof(string) && (string?)q.GetValue(i) == text)); break;
            case DatePicker d: d.Date = DateTime.Parse(text); break;
            default:
                var prop = e.GetType().GetProperty("Text") is { CanWrite: true } t ? t : e.GetType().GetProperty("Code");
                if (prop is { CanWrite: true }) prop.SetValue(e, text);
                else
                {   // a container with one field types into it; a control made of boxes fills its entries one character each
                    var boxes = ((IVisualTreeElement)e).GetVisualTreeDescendants().OfType<InputView>().Where(IsShown).ToList();
                    if (boxes.Count == 1) boxes[0].Text = text;
                    else for (var i = 0; i < boxes.Count; i++) boxes[i].Text = i < text.Length ? text[i].ToString() : "";
                }
                break;
        }
        Loop.Settle();
    }

    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!;
    /// Taps: a button clicks, a check box toggles, anything else raises the tap gesture of the element
    /// or of its nearest ancestor that has one.
    public void Tap(string name) => Tap(Find<Element>(name));
    public void Tap(Element e)
    {
        switch (e)
        {
            case Button b: b.SendClicked(); break;
            case ImageButton ib: ib.SendClicked(); break;
            case CheckBox c: c.IsChecked = !c.IsChecked; break;
            default:
                for (Element? p = e; p != null; p = p.Parent)
                    if (p is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().ToArray() is { Length: > 0 } taps)
                    {
                        if (!v.IsEnabled) break;
                        foreach (var g in taps) SendTapped.Invoke(g, [v, null]);
                        break;
                    }
                break;
        }
        Loop.Settle();
    }

    public IEnumerable<object> OpenDialogs => Dialogs.Select(d => d.Args).Where(a => a switch
    {
        AlertArguments x => !x.Result.Task.IsCompleted,
        ActionSheetArguments x => !x.Result.Task.IsCompleted,
        PromptArguments x => !x.Result.Task.IsCompleted,
        _ => false,
    });

    /// Answers the oldest open dialog: an alert by its button text (accept → true), an action sheet by
    /// the choice, a prompt with the text typed.
    public void Answer(string text)
    {
        switch (OpenDialogs.FirstOrDefault() ?? throw new InvalidOperationException("no open dialog"))
        {
            case AlertArguments x: x.SetResult(x.Accept == text || (x.Cancel != text && text is "true" or "yes" or "ok")); break;
            case ActionSheetArguments x: x.SetResult(text); break;
            case PromptArguments x: x.SetResult(text); break;
        }
        Loop.Settle();
    }

    /// The text of a dialog, as the screen shows it.
    public static string Describe(object dialog) => dialog switch
    {
        AlertArguments a => $"[alert] {a.Title}: {a.Message} [{a.Accept}{(a.Cancel is null ? "" : " | " + a.Cancel)}]",
        ActionSheetArguments s => $"[choose] {s.Title}: {string.Join(" | ", s.Buttons ?? [])}{(s.Cancel is null ? "" : " | " + s.Cancel)}",
        PromptArguments p => $"[prompt] {p.Title}: {p.Message}",
        _ => dialog.ToString() ?? "",
    };
}
