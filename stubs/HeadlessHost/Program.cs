// Screen and touch stand-in on the console: starts the app headless, prints the current page (top
// modal first) as its visible elements with x:Name and text, and any open dialog, then reads commands
// from standard input: type NAME TEXT | tap NAME (or the text of a link or button; TEXT#N: the Nth shown with that text) | answer TEXT | wait MS | offline | online | pick PATH TYPE (the file the next picker returns, with the type the OS reports) | navigate URL (the page's web view goes there, as its script would) | displays N | sharing on|off | capture on|off (what the OS reports of displays, screen sharing and screen capture) | quit (closes the window, as the OS does when the user closes the app).
// What the launcher opened is printed after the screen as [launcher] ADDRESS.
using System.Text;
using WelriNix.Maui.Student;
using WelriNix.Maui.Student.Services.Vision;

namespace Headless;

public static class Program
{
    public static int Main()
    {
        var h = HeadlessHost.Start(MauiProgram.CreateMauiApp);
        var launched = 0;
        void Show()
        {
            Console.Write(Screen.Render(h));
            foreach (var call in h.Recorder.Calls.Skip(launched))
                if (call is Uri or OpenFileRequest) Console.WriteLine($"[launcher] {(call as OpenFileRequest)?.File?.FullPath ?? call}");
            launched = h.Recorder.Calls.Count;
            Console.WriteLine();
        }
        Show();
        while (Console.ReadLine() is { } line && line.Trim() != "quit")
        {
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            try
            {
                switch (parts[0])
                {
                    case "type": h.Type(parts[1], parts.Length > 2 ? parts[2] : ""); break;
                    case "tap" when System.Text.RegularExpressions.Regex.Match(line.Trim(), @"^tap (.+)#(\d+)$") is { Success: true } nth:
                        h.Tap(h.AllWithText(nth.Groups[1].Value).ElementAt(int.Parse(nth.Groups[2].Value) - 1)); break;
                    case "tap": h.Tap(line.Trim()[4..].Trim()); break;
                    case "answer": h.Answer(line.Trim()[7..]); break;
                    case "wait": h.Loop.Pump(int.Parse(parts[1])); break;
                    case "pick": h.Recorder.NextFile = new FileResult(parts[1], parts[2]); break;
                    case "navigate": ((IWebViewController)((IVisualTreeElement)h.CurrentPage).GetVisualTreeDescendants().OfType<WebView>().First()).SendNavigating(new(WebNavigationEvent.NewPage, null, parts[1])); h.Loop.Settle(); break;
                    case "offline": h.Connectivity.NetworkAccess = NetworkAccess.None; h.Loop.Settle(); break;
                    case "online": h.Connectivity.NetworkAccess = NetworkAccess.Internet; h.Loop.Settle(); break;
                    case "displays": SecondScreenDetection.DisplayCount = int.Parse(parts[1]); h.Loop.Settle(); break;
                    case "sharing": ScreenShareDetection.SharingActive = parts[1] == "on"; h.Loop.Settle(); break;
                    case "capture": ScreenCaptureProtection.SetCaptureActive(parts[1] == "on"); h.Loop.Settle(); break;
                    default: Console.WriteLine($"? unknown command '{parts[0]}'"); continue;
                }
            }
            catch (Exception ex) { Console.WriteLine($"! {ex.GetType().Name}: {ex.Message}"); }
            Show();
        }
        ((IWindow)h.Window).Destroying();
        h.Loop.Settle();
        return 0;
    }
}

public static class Screen
{
    /// The visible elements of the current page that carry a name or text, indented by depth.
    public static string Render(HeadlessHost h)
    {
        var sb = new StringBuilder();
        var page = h.CurrentPage;
        sb.AppendLine($"=== {page.GetType().Name} {page.Title}".TrimEnd());
        Walk(page, 0, sb, HeadlessHost.Names(page));
        foreach (var d in h.OpenDialogs) sb.AppendLine(HeadlessHost.Describe(d));
        return sb.ToString();
    }

    /// All the text the user can see on the current page, one line per element.
    public static IEnumerable<string> VisibleTexts(HeadlessHost h) => Render(h).Split('\n').Select(l => l.Trim());

    static void Walk(Element e, int depth, StringBuilder sb, Dictionary<Element, string> names)
    {
        // Hidden elements, and the drawn parts of icons and shapes, are not shown.
        if (e is VisualElement { IsVisible: false } or BoxView or Microsoft.Maui.Controls.Shapes.Shape) return;
        var text = e switch
        {
            Label l => l.Text ?? string.Concat(l.FormattedText?.Spans.Select(s => s.Text) ?? []),
            Button b => b.Text,
            Entry en => string.IsNullOrEmpty(en.Text) ? $"({en.Placeholder})" : en.IsPassword ? "••••" : en.Text,
            Editor ed => string.IsNullOrEmpty(ed.Text) ? $"({ed.Placeholder})" : ed.Text,
            SearchBar s => s.Text,
            Picker p => p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : $"({p.Title})",
            DatePicker d => d.Date?.ToString(d.Format),
            CheckBox c => c.IsChecked ? "[x]" : "[ ]",
            Switch s => s.IsToggled ? "[on]" : "[off]",
            ProgressBar pb => $"{pb.Progress:P0}",
            WebView w => $"web: {(w.Source as UrlWebViewSource)?.Url}",
            _ => null,
        };
        var name = names.GetValueOrDefault(e) ?? (string.IsNullOrEmpty(e.StyleId) || e.StyleId == e.GetType().FullName ? null : e.StyleId);
        var named = name != null || !string.IsNullOrWhiteSpace(text);
        if (named)
            sb.Append(' ', depth * 2).Append(name is null ? "" : $"#{name} ").Append(name is null && text is not null ? "" : $"<{e.GetType().Name}> ").AppendLine(text?.Replace('\n', ' '));
        if (e is WelriNix.Maui.Student.Components.Shared.ITintableIcon) return;
        if (e is ItemsView { ItemTemplate: { } row, ItemsSource: { } items })   // a list shows each item in its template
            foreach (var item in items)
                if (row.CreateContent() is Element shown) { shown.BindingContext = item; Walk(shown, named ? depth + 1 : depth, sb, names); }
        foreach (var c in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>())
            Walk(c, named ? depth + 1 : depth, sb, names);
    }
}
