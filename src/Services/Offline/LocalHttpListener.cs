using System.Net;

namespace WelriNix.Maui.Student.Services.Offline;

/// <summary>
/// The localhost listener behind <see cref="PdfLocalServer"/>, <see cref="ScormLocalServer"/> and
/// <c>RecaptchaLocalServer</c>, on the pattern of <see cref="OfflineDecryptServer"/>: a free port,
/// one task per request, 500 when the handler throws, and the response closed after it.
/// </summary>
internal static class LocalHttpListener
{
    public static HttpListener Start(Func<HttpListenerContext, Task> handleRequest, out int port)
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        _ = Task.Run(() => ServeLoopAsync(listener, handleRequest));
        return listener;
    }

    /// <summary>A listener started once, on first use, for a server that lives as long as the app: its port.</summary>
    public static Lazy<int> OnFirstUse(Func<HttpListenerContext, Task> handleRequest) =>
        new(() => { Start(handleRequest, out int port); return port; });

    private static async Task ServeLoopAsync(HttpListener listener, Func<HttpListenerContext, Task> handleRequest)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                break;
            }
            _ = Task.Run(() => HandleAsync(context, handleRequest));
        }
    }

    private static async Task HandleAsync(HttpListenerContext context, Func<HttpListenerContext, Task> handleRequest)
    {
        try
        {
            await handleRequest(context);
        }
        catch (Exception)
        {
            try { context.Response.StatusCode = 500; } catch (Exception) { }
        }
        finally
        {
            try { context.Response.OutputStream.Close(); } catch (Exception) { }
        }
    }
}
