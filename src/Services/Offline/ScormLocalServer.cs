using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelriNix.Maui.Student.Services.Offline;

/// <summary>
/// Minimal HTTP server bound to localhost that plays one encrypted SCORM package: it decrypts the
/// ".riopack" in memory, serves its files at <c>http://localhost:{port}/{path in the zip}</c>, and
/// injects a SCORM API bridge into every HTML page it serves.
/// <para>
/// .riopack format: the first 16 bytes are the IV, the rest is the SCORM package's ZIP archive
/// encrypted with AES-CBC/PKCS7 under the key handed out with it (<c>ScormPlaybackDto.KeyHex</c>,
/// hex, optional "0x"; 32 hex digits = AES-128, 64 = AES-256).
/// </para>
/// <para>
/// Bridge: the injected script defines <c>window.API</c> (SCORM 1.2) and <c>window.API_1484_11</c>
/// (SCORM 2004) and posts to <c>/__scorm/set</c> (body: JSON <c>[key, value]</c>),
/// <c>/__scorm/commit</c> and <c>/__scorm/finish</c>, which raise <see cref="ScormValueSet"/>,
/// <see cref="ScormCommit"/> and <see cref="ScormFinish"/> (on a worker thread).
/// </para>
/// One instance serves one package; <see cref="DisposeAsync"/> stops it.
/// </summary>
public sealed class ScormLocalServer : IAsyncDisposable
{
    // Synchronous posts keep the calls in order and deliver LMSFinish before the page unloads.
    // GetValue answers from the values this page has set.
    private const string ApiShim = "<script>(function(){var d={};"
        + "function p(a,b){try{var x=new XMLHttpRequest();x.open('POST','/__scorm/'+a,false);x.send(b||'');}catch(e){}}"
        + "function s(k,v){d[k]=String(v);p('set',JSON.stringify([String(k),String(v)]));return 'true';}"
        + "function g(k){return d.hasOwnProperty(k)?d[k]:'';}"
        + "function c(){p('commit');return 'true';}function f(){p('finish');return 'true';}"
        + "function t(){return 'true';}function z(){return '0';}function n(){return '';}"
        + "window.API={LMSInitialize:t,LMSFinish:f,LMSGetValue:g,LMSSetValue:s,LMSCommit:c,LMSGetLastError:z,LMSGetErrorString:n,LMSGetDiagnostic:n};"
        + "window.API_1484_11={Initialize:t,Terminate:f,GetValue:g,SetValue:s,Commit:c,GetLastError:z,GetErrorString:n,GetDiagnostic:n};"
        + "})();</script>";

    private readonly Dictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);
    private HttpListener? _listener;

    public event Action<string, string>? ScormValueSet;
    public event Action? ScormCommit;
    public event Action? ScormFinish;

    /// <summary>Decrypts and unpacks the package, starts serving it and returns the entry page's URL.</summary>
    public Task<string> StartAsync(byte[] package, string keyHex, string entryPoint) => Task.Run(() =>
    {
        byte[] key = Convert.FromHexString(OfflineContentDownloader.NormalizeHex(keyHex.Trim()));
        byte[] zip = OfflineContentDownloader.DecryptAes128Cbc(package[16..], key, package[..16]);
        using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
        {
            foreach (var entry in archive.Entries)
            {
                if (entry.Name.Length == 0) continue; // folder entry
                using var source = entry.Open();
                var bytes = new MemoryStream();
                source.CopyTo(bytes);
                _files[entry.FullName] = bytes.ToArray();
            }
        }

        _listener = LocalHttpListener.Start(HandleRequestAsync, out int port);
        return $"http://localhost:{port}/{entryPoint.TrimStart('/')}";
    });

    public ValueTask DisposeAsync()
    {
        var listener = _listener;
        _listener = null;
        try { listener?.Close(); } catch (Exception) { }
        return ValueTask.CompletedTask;
    }

    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        string path = Uri.UnescapeDataString((context.Request.Url?.AbsolutePath ?? string.Empty).TrimStart('/'));
        if (path.StartsWith("__scorm/", StringComparison.Ordinal) && context.Request.HttpMethod == "POST")
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            string body = await reader.ReadToEndAsync();
            switch (path["__scorm/".Length..])
            {
                case "set":
                    if (JsonSerializer.Deserialize<string[]>(body) is { Length: 2 } pair)
                        ScormValueSet?.Invoke(pair[0], pair[1]);
                    break;
                case "commit":
                    ScormCommit?.Invoke();
                    break;
                case "finish":
                    ScormFinish?.Invoke();
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }
            return;
        }

        if (!_files.TryGetValue(path, out byte[]? bytes))
        {
            context.Response.StatusCode = 404;
            return;
        }

        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".html" or ".htm")
        {
            string html = Encoding.UTF8.GetString(bytes);
            Match head = Regex.Match(html, @"<head\b[^>]*>", RegexOptions.IgnoreCase);
            bytes = Encoding.UTF8.GetBytes(html.Insert(head.Success ? head.Index + head.Length : 0, ApiShim));
        }
        context.Response.ContentType = ext switch
        {
            ".html" or ".htm" => "text/html; charset=utf-8",
            ".js" => "application/javascript",
            ".css" => "text/css",
            ".json" => "application/json",
            ".xml" => "application/xml",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".mp4" => "video/mp4",
            ".mp3" => "audio/mpeg",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            _ => "application/octet-stream",
        };
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    }
}
