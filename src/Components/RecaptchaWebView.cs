namespace WelriNix.Maui.Student.Components;

/// <summary>
/// reCAPTCHA v2 checkbox in a WebView, on the page served by <see cref="RecaptchaLocalServer"/>.
/// <see cref="GetTokenAsync"/> loads the widget for a site key and completes with the token once
/// the user has solved it; <see cref="Reset"/> abandons that wait, which then completes with null.
/// <see cref="ChallengeStateChanged"/> reports the image challenge opening (true) and closing
/// (false) so the host can resize the widget's slot.
/// </summary>
public class RecaptchaWebView : WebView
{
    private static readonly TimeSpan TokenPollInterval = TimeSpan.FromMilliseconds(500);
    private CancellationTokenSource _wait = new();

    public event Action<bool>? ChallengeStateChanged;

    public RecaptchaWebView()
    {
        Navigating += OnNavigating;
    }

    public void Reset()
    {
        _wait.Cancel();
        _wait = new CancellationTokenSource();
    }

    public async Task<string?> GetTokenAsync(string siteKey)
    {
        CancellationToken cancel = _wait.Token;
        // A new source object reloads the page, so the widget starts unticked.
        Source = new UrlWebViewSource { Url = await RecaptchaLocalServer.EnsureRecaptchaUrlAsync(siteKey) };
        try
        {
            while (true)
            {
                await Task.Delay(TokenPollInterval, cancel);
                string? token = await EvaluateJavaScriptAsync("welsatroRecaptchaToken()");
                if (!string.IsNullOrEmpty(token)) return token;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>The page reports the challenge popup as rcbridge://challenge/1 (open) or /0 (closed).</summary>
    private void OnNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (e.Url?.StartsWith("rcbridge:", StringComparison.OrdinalIgnoreCase) != true) return;
        e.Cancel = true;
        ChallengeStateChanged?.Invoke(e.Url.EndsWith('1'));
    }
}
