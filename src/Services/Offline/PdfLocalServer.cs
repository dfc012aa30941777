using System.Collections.Concurrent;
using System.Net;

namespace WelriNix.Maui.Student.Services.Offline;

/// <summary>
/// Minimal HTTP server bound to localhost that serves local PDF files to the PDF WebView.
/// Each file gets its own unguessable URL <c>http://localhost:{port}/pdf/{id}.pdf</c>
/// (<see cref="GetUrlAsync"/>) that stays served until <see cref="Release"/>; any other path is 404.
/// Only one server instance is created per process.
/// </summary>
public static class PdfLocalServer
{
    private static readonly Lazy<int> Port = LocalHttpListener.OnFirstUse(HandleRequestAsync);
    private static readonly ConcurrentDictionary<string, string> ServedFiles = new();

    public static Task<string> GetUrlAsync(string localPath)
    {
        int port = Port.Value;
        string id = Guid.NewGuid().ToString("N");
        ServedFiles[id] = localPath;
        return Task.FromResult($"http://localhost:{port}/pdf/{id}.pdf");
    }

    /// <summary>Stops serving the file behind a URL returned by <see cref="GetUrlAsync"/>.</summary>
    public static void Release(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            ServedFiles.TryRemove(Path.GetFileNameWithoutExtension(uri.AbsolutePath), out _);
        }
    }

    private static async Task HandleRequestAsync(HttpListenerContext context)
    {
        // Expected: /pdf/{id}.pdf
        string[] parts = (context.Request.Url?.AbsolutePath ?? string.Empty).Trim('/').Split('/');
        if (parts.Length == 2 && parts[0] == "pdf"
            && ServedFiles.TryGetValue(Path.GetFileNameWithoutExtension(parts[1]), out string? path)
            && File.Exists(path))
        {
            await using var file = File.OpenRead(path);
            context.Response.ContentType = "application/pdf";
            context.Response.ContentLength64 = file.Length;
            await file.CopyToAsync(context.Response.OutputStream);
        }
        else
        {
            context.Response.StatusCode = 404;
        }
    }
}
