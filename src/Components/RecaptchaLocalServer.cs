using System.Net;
using System.Text;
using System.Text.Json;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Components;

/// <summary>
/// Minimal HTTP server bound to localhost that serves the pages embedding Google's widgets, which
/// need a real http origin (not file:// or an HTML string):
/// <list type="bullet">
/// <item><c>/recaptcha?k={siteKey}</c>: the reCAPTCHA v2 checkbox for <see cref="RecaptchaWebView"/>. JS
/// <c>welsatroRecaptchaToken()</c> returns the current token ("" until solved or after expiry); the
/// challenge popup opening/closing navigates to <c>rcbridge://challenge/1</c> / <c>/0</c>.</item>
/// <item><c>/live?v={videoId}</c>: the YouTube IFrame player for a live class. JS <c>welsatroStopPlayer()</c>
/// stops it; a player error navigates to <c>ytbridge://error/{code}</c>.</item>
/// </list>
/// Only one server instance is created per process.
/// </summary>
public static class RecaptchaLocalServer
{
    private static readonly Lazy<int> Port = LocalHttpListener.OnFirstUse(HandleRequestAsync);

    public static Task<string> EnsureLivePlayerUrlAsync(string videoId)
    {
        return Task.FromResult($"http://localhost:{Port.Value}/live?v={Uri.EscapeDataString(videoId)}");
    }

    public static Task<string> EnsureRecaptchaUrlAsync(string siteKey)
    {
        return Task.FromResult($"http://localhost:{Port.Value}/recaptcha?k={Uri.EscapeDataString(siteKey)}");
    }

    private static async Task HandleRequestAsync(HttpListenerContext context)
    {
        var q = context.Request.QueryString;
        // Values reach the script as JSON strings, which also escapes any "<" in them.
        string? html = context.Request.Url?.AbsolutePath switch
        {
            "/live" when !string.IsNullOrEmpty(q["v"]) => LivePlayerHtml.Replace("__VIDEO_ID__", JsonSerializer.Serialize(q["v"])),
            "/recaptcha" when !string.IsNullOrEmpty(q["k"]) => RecaptchaHtml.Replace("__SITE_KEY__", JsonSerializer.Serialize(q["k"])),
            _ => null,
        };
        if (html is null)
        {
            context.Response.StatusCode = 404;
            return;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(html);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    private const string LivePlayerHtml = @"<!DOCTYPE html><html><head><meta name=""viewport"" content=""width=device-width,initial-scale=1""><style>html,body{margin:0;width:100%;height:100%;background:#000;overflow:hidden}#p{width:100%;height:100%}</style></head><body><div id=""p""></div><script>
var player;
function onYouTubeIframeAPIReady(){player=new YT.Player('p',{width:'100%',height:'100%',videoId:__VIDEO_ID__,
 playerVars:{autoplay:1,playsinline:1,rel:0,modestbranding:1,origin:location.origin},
 events:{onReady:function(e){e.target.playVideo();},onError:function(e){location.href='ytbridge://error/'+e.data;}}});}
function welsatroStopPlayer(){try{player.stopVideo();}catch(e){}}
</script><script src=""https://www.youtube.com/iframe_api""></script></body></html>";

    // The challenge popup is the bframe iframe; its outer container's visibility flips when it opens.
    private const string RecaptchaHtml = @"<!DOCTYPE html><html><head><meta name=""viewport"" content=""width=device-width,initial-scale=1""></head><body style=""margin:0;background:transparent""><div id=""c""></div><script>
var token='',shown=false;
function welsatroRecaptchaToken(){return token;}
function welsatroOnLoad(){
 grecaptcha.render('c',{sitekey:__SITE_KEY__,callback:function(t){token=t;},'expired-callback':function(){token='';}});
 new MutationObserver(function(){var f=document.querySelector('iframe[src*=""bframe""]');
  var o=!!f&&getComputedStyle(f.parentNode.parentNode).visibility==='visible';
  if(o!==shown){shown=o;location.href='rcbridge://challenge/'+(o?1:0);}}).observe(document.body,{attributes:true,childList:true,subtree:true});}
</script><script src=""https://www.google.com/recaptcha/api.js?onload=welsatroOnLoad&render=explicit"" async defer></script></body></html>";
}
