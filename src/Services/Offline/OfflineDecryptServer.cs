/*
 * Runs a loopback HTTP server that lets an HLS player treat offline encrypted downloads and online
 * streams as ordinary URLs. EnsureStartedAsync starts one HttpListener on a free port together
 * with a background accept loop, and HandleRequestAsync routes each request by path to the player
 * page, the bundled hls.js, the online proxy, or the offline playlist and segment handlers.
 * Offline segments are found through OfflineDownloadIndex, read from disk and decrypted with a key
 * that DeviceKeyService unwraps and that is cached per user and content. Online responses come
 * through one shared HttpClient, and HLS playlists are rewritten so that their URIs return through
 * /proxy. The URL builders call EnsureStartedAsync first, so the port is fixed before any URL is
 * handed out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace WelriNix.Maui.Student.Services.Offline;

/// <summary>
/// Minimal HTTP server bound to localhost that transparently decrypts AES-128-CBC
/// encrypted HLS segments on the fly so a stock HLS player (MediaElement / WebView+hls.js)
/// can play an encrypted offline download exactly like a normal stream URL.
/// Only one server instance is created per process (see <see cref="EnsureStartedAsync"/>).
/// </summary>
public static class OfflineDecryptServer
{
    /// <summary>
    /// Set only inside EnsureStartedAsync, and only after Start has succeeded, so a non-null value
    /// always means a running listener whose port is in _port.
    /// </summary>
    private static HttpListener? _listener;
    /// <summary>
    /// Loopback port chosen once by FindFreePort; every URL built by this class embeds it.
    /// </summary>
    private static int _port;
    /// <summary>
    /// Serializes first-time startup so that concurrent callers cannot create two listeners.
    /// </summary>
    private static readonly SemaphoreSlim StartLock = new(1, 1);
    /// <summary>
    /// Shared by all proxy requests so pooled connections are reused across segments. The 30-second
    /// timeout bounds each SendAsync call, and with ResponseHeadersRead that covers only the wait
    /// for headers, not the body copy that follows.
    /// </summary>
    private static readonly HttpClient ProxyHttp = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
        MaxConnectionsPerServer = 8,
        // Forward the upstream Content-Encoding to the player as-is rather than silently decompressing it here.
        AutomaticDecompression = DecompressionMethods.None,
    })
    { Timeout = TimeSpan.FromSeconds(30) };

    // Unwrapped AES keys are cached in memory so the key isn't unwrapped again on every served segment.
    private static readonly Dictionary<(Guid UserId, int CourseContentId), byte[]> UnwrappedKeyCache = new();
    /// <summary>
    /// Requests are handled concurrently on thread-pool tasks and Dictionary is not thread-safe, so
    /// every read and write of UnwrappedKeyCache takes this lock.
    /// </summary>
    private static readonly SemaphoreSlim KeyCacheLock = new(1, 1);

    public static async Task<int> EnsureStartedAsync()
    {
        // Fast path that skips the lock once the server is running.
        if (_listener is not null) return _port;
        await StartLock.WaitAsync();
        try
        {
            // Re-checked under the lock because another caller may have finished startup while
            // this one waited.
            if (_listener is not null) return _port;
            _port = FindFreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{_port}/");
            listener.Start();
            // Published only after Start, so fast-path readers never see a listener that is not
            // yet listening.
            _listener = listener;
            // The accept loop runs without being awaited; startup returns as soon as the listener
            // is accepting.
            _ = Task.Run(ServeLoopAsync);
            return _port;
        }
        finally
        {
            StartLock.Release();
        }
    }

    /// <summary>
    /// Quality is escaped so that values holding '/' or spaces stay one path segment;
    /// HandleRequestAsync unescapes parts[3] to get it back.
    /// </summary>
    public static async Task<string> GetPlaylistUrlAsync(Guid userId, int courseContentId, string quality)
    {
        int port = await EnsureStartedAsync();
        return $"http://localhost:{port}/offline/{userId}/{courseContentId}/{Uri.EscapeDataString(quality)}/playlist.m3u8";
    }

    /// <summary>
    /// Builds every playback URL a completed download needs: a local-loopback URL per downloaded
    /// video quality (so the quality picker swaps them instantly even offline), plus the URL of the
    /// selected quality. Falls back to a single "default" URL when no qualities are recorded.
    /// </summary>
    public static async Task<(string Url, Dictionary<string, string>? QualityUrls)> BuildPlaybackUrlsAsync(OfflineDownloadRecord record)
    {
        // Each quality gets its own loopback URL; an empty ledger yields one URL under the quality
        // name "default".
        var qualities = OfflineQualityInfoJson.Deserialize(record.QualitiesJson);
        if (qualities.Count == 0)
        {
            // "default" is not a key in the empty ledger, so ResolveContentDirectory will map this
            // URL to the flat folder.
            string fallbackUrl = await GetPlaylistUrlAsync(record.UserId, record.CourseContentId, "default");
            return (fallbackUrl, null);
        }

        var qualityUrls = new Dictionary<string, string>();
        foreach (string q in qualities.Keys)
        {
            // Each call awaits EnsureStartedAsync, which returns at once after the first start.
            qualityUrls[q] = await GetPlaylistUrlAsync(record.UserId, record.CourseContentId, q);
        }
        // Example: with ledger keys 720p and 480p and a stored default of 1080p, 1080p has no URL,
        // so the first key of qualityUrls is used instead.
        string selectedQuality = !string.IsNullOrWhiteSpace(record.DefaultQuality) && qualityUrls.ContainsKey(record.DefaultQuality)
            ? record.DefaultQuality
            : System.Linq.Enumerable.First(qualityUrls.Keys);
        return (qualityUrls[selectedQuality], qualityUrls);
    }

    /// <summary>
    /// Binding port 0 makes the OS assign an unused loopback port; the probe is stopped so
    /// HttpListener can bind that same number.
    /// </summary>
    private static int FindFreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Serves the player page with request parameters substituted for its placeholders.
    /// </summary>
    private static async Task ServePlayerHtmlAsync(HttpListenerContext context)
    {
        string html;
        try
        {
            await using var stream = await FileSystem.OpenAppPackageFileAsync("welsatro_player.html");
            using var reader = new StreamReader(stream);
            html = await reader.ReadToEndAsync();
        }
        catch (Exception)
        {
            // Any failure to load or read the packaged page falls back to the inline copy, which
            // uses the same placeholders.
            html = MinimalFallbackPlayerHtml();
        }

        var q = context.Request.QueryString;
        string apiHost = "https://media.example/"
            .Replace("https://", "", StringComparison.OrdinalIgnoreCase)
            .Replace("http://", "", StringComparison.OrdinalIgnoreCase)
            .TrimEnd('/');
        // src is URL-escaped before insertion; the page decodes it with decodeURIComponent.
        string src = q["src"] ?? string.Empty;
        // resume and speed are inserted into script without quotes, so they are reduced to a plain
        // number or a fixed fallback.
        string resume = FormatNumberParameter(q["resume"], "0");
        string speed = FormatNumberParameter(q["speed"], "1");
        // Only "0" switches autohide off; any other value or a missing one gives "1".
        string autohide = q["autohide"] == "0" ? "0" : "1";

        string resolved = html
            .Replace("__API_HOST__", apiHost)
            .Replace("__SRC__", Uri.EscapeDataString(src))
            .Replace("__RESUME__", resume)
            .Replace("__SPEED__", speed)
            .Replace("__AUTOHIDE__", autohide);

        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(resolved);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.OutputStream.Close();
    }

    /// <summary>
    /// Parses with the invariant culture and writes the number back in round-trip form. Examples:
    /// "12.5" gives "12.5", "1e3" gives "1000", "NaN" parses but is not finite so it gives the
    /// fallback, and null or "abc" also gives the fallback.
    /// </summary>
    private static string FormatNumberParameter(string? value, string fallback)
    {
        if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number)
            && double.IsFinite(number))
        {
            return number.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
        return fallback;
    }

    /// <summary>Extremely small inline fallback in case the Raw asset can't be loaded.</summary>
    private static string MinimalFallbackPlayerHtml() => @"<!DOCTYPE html><html><head><meta name=""viewport"" content=""width=device-width,initial-scale=1""><style>*{margin:0;padding:0}html,body{width:100%;height:100%;background:#000}video{width:100%;height:100%;object-fit:contain}</style></head><body><video id=""v"" controls playsinline webkit-playsinline></video><script>var _apiHost='__API_HOST__';var _src=decodeURIComponent('__SRC__');var _resume=__RESUME__;var _speed=__SPEED__;</script><script src=""/hls.js"" onerror=""var s=document.createElement('script');s.src='https://cdn.jsdelivr.net/npm/hls.js@1.5.13/dist/hls.min.js';document.head.appendChild(s)""></script><script>(function(){var v=document.getElementById('v'),hls=null;function notify(p){try{window.location.href='riobridge://'+p;}catch(e){}}function go(){if(typeof Hls!=='undefined'&&Hls.isSupported()){hls=new Hls({enableWorker:false});hls.loadSource(_src);hls.attachMedia(v);hls.on(Hls.Events.MANIFEST_PARSED,function(){if(_resume>0)v.currentTime=_resume;v.play().catch(function(){});});}else if(v.canPlayType('application/vnd.apple.mpegurl')){v.src=_src;v.onloadedmetadata=function(){if(_resume>0)v.currentTime=_resume;v.play().catch(function(){});};}}var a=0;function w(){if(typeof Hls!=='undefined'||v.canPlayType('application/vnd.apple.mpegurl'))go();else if(a++<120)setTimeout(w,100);}w();v.addEventListener('timeupdate',function(){notify('progress/'+v.currentTime.toFixed(2)+'/'+(isFinite(v.duration)?v.duration.toFixed(2):'0')+'/'+(v.playbackRate||1).toFixed(2));});v.onplay=function(){notify('state/playing');};v.onpause=function(){if(!v.ended)notify('state/paused');};v.onended=function(){notify('state/ended');};window.welsatroSetSpeed=function(r){if(v)v.playbackRate=r;};window.welsatroPlay=function(){if(v)v.play();};window.welsatroPause=function(){if(v)v.pause();};window.welsatroStop=function(){if(v){v.pause();v.src='';}if(hls)hls.destroy();};window.welsatroSeekTo=function(s){if(v)v.currentTime=s;};window.welsatroSwitchSource=function(u,p){if(hls)hls.destroy();go();};})();</script></body></html>";

    /// <summary>
    /// The script is copied into memory first so that ContentLength64 can be set before the body is
    /// written.
    /// </summary>
    private static async Task ServeHlsJsAsync(HttpListenerContext context)
    {
        try
        {
            await using var stream = await FileSystem.OpenAppPackageFileAsync("hls.min.js");
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            byte[] bytes = ms.ToArray();
            context.Response.ContentType = "application/javascript";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.OutputStream.Close();
        }
        catch (Exception)
        {
            // A missing or unreadable asset yields 404.
            context.Response.StatusCode = 404;
            context.Response.OutputStream.Close();
        }
    }

    /// <summary>
    /// Transparent proxy for ONLINE video playback (no disk cache). The player's request headers are
    /// forwarded here, so the <c>Authorization</c> header reaches the stream endpoint; redirects are
    /// followed by HttpClient, and any HLS playlist is rewritten so its segment/key URLs route back
    /// through this proxy.
    /// </summary>
    private static async Task ServeOnlineProxyAsync(HttpListenerContext context)
    {
        // Request with no url parameter is rejected with 400 before any upstream call.
        string? target = context.Request.QueryString["url"];
        if (string.IsNullOrWhiteSpace(target))
        {
            context.Response.StatusCode = 400;
            context.Response.OutputStream.Close();
            return;
        }
        // Unescaped again because rewritten playlists pass the upstream address escaped inside the
        // url parameter.
        string url = Uri.UnescapeDataString(target);

        // Stored playback URLs may still use the old domain; point them at the current API host.
        const string ApiBase = "https://media.example/";
        string apiHost = ApiBase
            .Replace("https://", "", StringComparison.OrdinalIgnoreCase)
            .Replace("http://", "", StringComparison.OrdinalIgnoreCase)
            .TrimEnd('/');
        // Occurrences of the stored host name anywhere in the URL are replaced with the current
        // API host.
        if (url.Contains("www.legacy.example", StringComparison.OrdinalIgnoreCase))
        {
            url = url.Replace("www.legacy.example", apiHost, StringComparison.OrdinalIgnoreCase);
        }

        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, url);
            string? authorization = context.Request.Headers["Authorization"];
            // The player's Authorization header is attached only when the target is HTTPS, its
            // host equals the API host, and the path contains the playback stream route; other
            // targets are fetched without it.
            if (!string.IsNullOrWhiteSpace(authorization)
                && Uri.TryCreate(url, UriKind.Absolute, out Uri? authTarget)
                && authTarget.Scheme == Uri.UriSchemeHttps
                && string.Equals(authTarget.Host, apiHost, StringComparison.OrdinalIgnoreCase)
                && url.Contains("/api/playback/stream/", StringComparison.OrdinalIgnoreCase))
            {
                msg.Headers.TryAddWithoutValidation("Authorization", authorization);
            }

            // ResponseHeadersRead returns once headers arrive, so segments can be streamed to the
            // player without buffering the whole body.
            HttpResponseMessage response = await ProxyHttp.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead);
            // The upstream status is passed through, including error codes.
            context.Response.StatusCode = (int)response.StatusCode;
            string contentType = response.Content.Headers.ContentType?.ToString()
                ?? "application/octet-stream";

            // A playlist is recognised by its URL or its content type; it must be buffered in full
            // because each URI line is rewritten before sending.
            if (url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
                || contentType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase))
            {
                string manifest = await response.Content.ReadAsStringAsync();
                // The final URL, after the host rewrite, is the base for resolving relative URIs
                // in the playlist.
                var baseUri = new Uri(url);
                string rewritten = RewriteManifestUrls(manifest, baseUri);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(rewritten);
                context.Response.ContentType = "application/vnd.apple.mpegurl";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.OutputStream.Close();
                return;
            }

            // Anything that is not a playlist is streamed unchanged under the upstream content
            // type.
            context.Response.ContentType = contentType;
            await using Stream upstream = await response.Content.ReadAsStreamAsync();
            await upstream.CopyToAsync(context.Response.OutputStream);
            context.Response.OutputStream.Close();
        }
        catch (Exception)
        {
            // Any exception in the upstream fetch or the copy becomes 502. If the body had already
            // started, setting the status can throw, and HandleRequestAsync's handler then takes
            // over.
            context.Response.StatusCode = 502;
            context.Response.OutputStream.Close();
        }
    }

    /// <summary>
    /// Rewrites a fetched HLS playlist so every segment / variant / KEY URI points back to this
    /// local proxy, resolving relative URIs against the manifest's own URL.
    /// </summary>
    private static string RewriteManifestUrls(string manifest, Uri baseUri)
    {
        // CRLF is normalised first so that no '\r' is left on a line. A trailing newline produces
        // a final empty element, which is written back as '\n'.
        string[] lines = manifest.Replace("\r\n", "\n").Split('\n');
        var sb = new System.Text.StringBuilder();
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            // Blank lines are kept so the playlist layout is unchanged.
            if (line.Length == 0)
            {
                sb.Append('\n');
                continue;
            }

            // Any tag with a URI attribute, e.g. #EXT-X-KEY:METHOD=AES-128,URI="key-uri"[,IV=...], #EXT-X-MAP, #EXT-X-MEDIA
            if (line.StartsWith('#') && line.Contains("URI=\"", StringComparison.OrdinalIgnoreCase))
            {
                // The +5 skips the five characters of URI=" so that start points at the first
                // character of the value. Only the first URI attribute on a line is rewritten.
                int start = line.IndexOf("URI=\"", StringComparison.OrdinalIgnoreCase) + 5;
                int end = line.IndexOf('"', start);
                // Unterminated or empty values fall through and the line is copied unchanged by
                // the branch below.
                if (end > start)
                {
                    string resolved = ResolveUrl(line.Substring(start, end - start), baseUri);
                    string proxied = "/proxy?url=" + Uri.EscapeDataString(resolved);
                    sb.Append(line.Substring(0, start))
                      .Append(proxied)
                      .Append(line.Substring(end))
                      .Append('\n');
                    continue;
                }
            }

            if (line.StartsWith('#'))
            {
                // Tags without a URI are written from raw, keeping their original spacing.
                sb.Append(raw).Append('\n');
                continue;
            }

            // Variant/segment URI
            string absolute = ResolveUrl(line, baseUri);
            // Every non-tag, non-blank line is treated as a variant or segment URI and sent
            // through the proxy.
            sb.Append("/proxy?url=").Append(Uri.EscapeDataString(absolute)).Append('\n');
        }
        return sb.ToString();
    }

    private static string ResolveUrl(string url, Uri baseUri)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? abs)) return abs.AbsoluteUri;
        return Uri.TryCreate(baseUri, url, out Uri? rel) ? rel.AbsoluteUri : url;
    }

    private static async Task ServeLoopAsync()
    {
        while (true)
        {
            // _listener is read again on each pass, so the loop ends once the listener is no
            // longer present or listening.
            var listener = _listener;
            if (listener is null || !listener.IsListening) break;
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                // GetContextAsync throws once the listener is stopped or closed, and that ends the
                // loop.
                break;
            }

            // Each request runs on its own task, so a slow decrypt or upstream fetch does not hold
            // up accepting the next request.
            _ = Task.Run(() => HandleRequestAsync(context));
        }
    }

    private static async Task HandleRequestAsync(HttpListenerContext context)
    {
        // AbsolutePath keeps percent-escapes, which is why the quality segment is unescaped below.
        string path = context.Request.Url?.AbsolutePath ?? string.Empty;
        // Added before routing so that every response, error responses included, carries the
        // header.
        context.Response.AddHeader("Access-Control-Allow-Origin", "*");
        try
        {
            if (string.Equals(path, "/player", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/player.html", StringComparison.OrdinalIgnoreCase))
            {
                await ServePlayerHtmlAsync(context);
                return;
            }

            if (string.Equals(path, "/hls.js", StringComparison.OrdinalIgnoreCase))
            {
                await ServeHlsJsAsync(context);
                return;
            }

            if (string.Equals(path, "/proxy", StringComparison.OrdinalIgnoreCase))
            {
                await ServeOnlineProxyAsync(context);
                return;
            }

            // Expected: /offline/{userId}/{courseContentId}/{quality}/playlist.m3u8
            //        or /offline/{userId}/{courseContentId}/{quality}/segment/{index}.ts
            string[] parts = path.Trim('/').Split('/');
            // Playlist example: /offline/{guid}/42/720p/playlist.m3u8 splits into five parts with
            // quality "720p". A GUID or number that does not parse falls through to 404.
            if (parts.Length == 5 && string.Equals(parts[0], "offline", StringComparison.OrdinalIgnoreCase)
                && Guid.TryParse(parts[1], out Guid userId)
                && int.TryParse(parts[2], out int courseContentId)
                && string.Equals(parts[4], "playlist.m3u8", StringComparison.OrdinalIgnoreCase))
            {
                await ServePlaylistAsync(context, userId, courseContentId, Uri.UnescapeDataString(parts[3]));
                return;
            }
            // Segment example: /offline/{guid}/42/720p/segment/7.ts gives six parts; "7.ts" minus
            // its last three characters is "7", so segmentIndex is 7.
            if (parts.Length == 6 && string.Equals(parts[0], "offline", StringComparison.OrdinalIgnoreCase)
                && Guid.TryParse(parts[1], out Guid segmentUserId)
                && int.TryParse(parts[2], out int segmentContentId)
                && string.Equals(parts[4], "segment", StringComparison.OrdinalIgnoreCase)
                && parts[5].EndsWith(".ts", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(parts[5].Substring(0, parts[5].Length - 3), out int segmentIndex))
            {
                await ServeSegmentAsync(context, segmentUserId, segmentContentId, Uri.UnescapeDataString(parts[3]), segmentIndex);
                return;
            }

            context.Response.StatusCode = 404;
            context.Response.OutputStream.Close();
        }
        catch (Exception)
        {
            // Setting the status can itself throw if headers were already sent, so this is guarded
            // and any failure is ignored.
            try
            {
                context.Response.StatusCode = 500;
                context.Response.OutputStream.Close();
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Resolves the folder holding a given quality's files. Offline downloads are kept
    /// per-quality under <c>{userId}/{courseContentId}/{quality}/</c>; records without that
    /// quality in their ledger live flat at <c>{userId}/{courseContentId}/</c>.
    /// </summary>
    private static string ResolveContentDirectory(OfflineDownloadRecord? record, Guid userId, int courseContentId, string quality)
    {
        // The per-quality folder is used only when the ledger lists this quality. Otherwise,
        // including for "default" or a missing record, the flat folder is used.
        if (record is not null && !string.IsNullOrWhiteSpace(record.QualitiesJson)
            && OfflineQualityInfoJson.Deserialize(record.QualitiesJson).ContainsKey(quality))
        {
            return OfflineContentDownloader.ContentDirectory(userId, courseContentId, quality);
        }
        return OfflineContentDownloader.ContentDirectory(userId, courseContentId);
    }

    /// <summary>Per-quality IV when the record was downloaded per-quality, else the record-level IV.</summary>
    private static string? ResolveIvHex(OfflineDownloadRecord record, string quality)
    {
        // Example: a ledger entry for 720p with its own IvHex uses that value, while a quality
        // that is absent or has a blank IV falls back to record.IvHex, which may itself be null.
        if (!string.IsNullOrWhiteSpace(record.QualitiesJson))
        {
            var qualities = OfflineQualityInfoJson.Deserialize(record.QualitiesJson);
            if (qualities.TryGetValue(quality, out var info) && !string.IsNullOrWhiteSpace(info.IvHex))
            {
                return info.IvHex;
            }
        }
        return record.IvHex;
    }

    private static async Task ServePlaylistAsync(HttpListenerContext context, Guid userId, int courseContentId, string quality)
    {
        // A missing record is not rejected here; the flat folder is tried and the existence check
        // decides between 404 and serving the file.
        var record = await OfflineDownloadIndex.FindAsync(userId, courseContentId);
        string playlistPath = Path.Combine(ResolveContentDirectory(record, userId, courseContentId, quality), "playlist.m3u8");
        if (!File.Exists(playlistPath))
        {
            context.Response.StatusCode = 404;
            context.Response.OutputStream.Close();
            return;
        }
        // The stored playlist is returned unchanged; it is plain text and needs no decryption.
        byte[] bytes = await File.ReadAllBytesAsync(playlistPath);
        context.Response.ContentType = "application/x-mpegURL";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.OutputStream.Close();
    }

    private static async Task ServeSegmentAsync(HttpListenerContext context, Guid userId, int courseContentId, string quality, int segmentIndex)
    {
        var record = await OfflineDownloadIndex.FindAsync(userId, courseContentId);
        // A missing record, wrapped key or IV means the segment cannot be decrypted, so all three
        // cases give 404.
        string? ivHex = record is null ? null : ResolveIvHex(record, quality);
        if (record is null || string.IsNullOrWhiteSpace(record.WrappedKey) || string.IsNullOrWhiteSpace(ivHex))
        {
            context.Response.StatusCode = 404;
            context.Response.OutputStream.Close();
            return;
        }

        // Index 7 maps to segment_7.ts.enc in the folder chosen for this quality.
        string segmentName = $"segment_{segmentIndex}.ts.enc";
        string segmentPath = Path.Combine(ResolveContentDirectory(record, userId, courseContentId, quality), segmentName);
        if (!File.Exists(segmentPath))
        {
            context.Response.StatusCode = 404;
            context.Response.OutputStream.Close();
            return;
        }

        // Runs only after the file is known to exist, so requests for missing segments never
        // unwrap a key. A null result gives 403.
        byte[]? aesKey = await GetOrUnwrapKeyAsync(userId, courseContentId, record.WrappedKey);
        if (aesKey is null)
        {
            context.Response.StatusCode = 403;
            context.Response.OutputStream.Close();
            return;
        }

        byte[] decrypted;
        try
        {
            // The whole segment is read and decrypted in memory before anything is sent, so any
            // read, hex or decrypt error can still become a clean 500.
            byte[] encrypted = await File.ReadAllBytesAsync(segmentPath);
            byte[] iv = Convert.FromHexString(OfflineContentDownloader.NormalizeHex(ivHex)!);
            decrypted = OfflineContentDownloader.DecryptAes128Cbc(encrypted, aesKey, iv);
        }
        catch (Exception)
        {
            context.Response.StatusCode = 500;
            context.Response.OutputStream.Close();
            return;
        }

        context.Response.ContentType = "video/mp2t";
        // The length is known up front because the decrypted bytes are already in memory.
        context.Response.ContentLength64 = decrypted.Length;
        await context.Response.OutputStream.WriteAsync(decrypted);
        context.Response.OutputStream.Close();
    }

    /// <summary>
    /// Returns the cached AES key for this user and content, or unwraps the stored key and caches
    /// the result.
    /// </summary>
    private static async Task<byte[]?> GetOrUnwrapKeyAsync(Guid userId, int courseContentId, string wrappedKeyBase64)
    {
        var cacheKey = (userId, courseContentId);
        await KeyCacheLock.WaitAsync();
        try
        {
            // The lock is released before unwrapping, so two concurrent misses may both unwrap;
            // the later write simply replaces the earlier entry under the same key.
            if (UnwrappedKeyCache.TryGetValue(cacheKey, out byte[]? cached)) return cached;
        }
        finally
        {
            KeyCacheLock.Release();
        }

        byte[]? unwrapped = await DeviceKeyService.UnwrapKeyAsync(wrappedKeyBase64);
        // A failed unwrap is not cached, so the next segment request tries again.
        if (unwrapped is null) return null;

        await KeyCacheLock.WaitAsync();
        try
        {
            UnwrappedKeyCache[cacheKey] = unwrapped;
        }
        finally
        {
            KeyCacheLock.Release();
        }
        return unwrapped;
    }
}
