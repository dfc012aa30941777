using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages;

/// <summary>
/// Hosts Razorpay Checkout (Standard, hosted) inside a WebView. On success we
/// read Razorpay IDs via a custom callback URL scheme, then VERIFY entirely on
/// the server.
/// </summary>
public partial class PaymentWebViewPage : ContentPage
{
    private readonly RazorpayOrderDto _rzp;
    private readonly PaymentApiService _payment = new();
    private bool _handled;

    public PaymentWebViewPage(RazorpayOrderDto rzp)
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);
        _rzp = rzp;
        PayWebView.Navigating += OnNavigating;
        PayWebView.Source = new HtmlWebViewSource { Html = BuildHtml(rzp), BaseUrl = "https://checkout.razorpay.com/" };
    }

    private static string BuildHtml(RazorpayOrderDto r)
    {
        // Each string field passes through Esc because it sits inside a double-quoted JS literal,
        // while AmountPaise is inserted bare as a number; doubled braces are literal braces in the
        // interpolated string.
        return $@"<!DOCTYPE html><html><head>
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<script src=""https://checkout.razorpay.com/v1/checkout.js""></script>
<style>html,body{{margin:0;height:100%;background:#fff;}}</style>
</head><body>
<script>
  var options = {{
    key: ""{Esc(r.KeyId)}"",
    amount: {r.AmountPaise},
    currency: ""{Esc(r.Currency)}"",
    order_id: ""{Esc(r.RazorpayOrderId)}"",
    name: ""{Esc(r.BusinessName)}"",
    image: ""{Esc(r.LogoUrl)}"",
    prefill: {{ name: ""{Esc(r.CustomerName)}"", email: ""{Esc(r.CustomerEmail)}"", contact: ""{Esc(r.CustomerPhone)}"" }},
    theme: {{ color: ""#B8912E"" }},
    handler: function (resp) {{
      window.location.href = ""rzpresult://success?pid="" + encodeURIComponent(resp.razorpay_payment_id)
        + ""&oid="" + encodeURIComponent(resp.razorpay_order_id)
        + ""&sig="" + encodeURIComponent(resp.razorpay_signature);
    }},
    modal: {{ escape: false, ondismiss: function () {{ window.location.href = ""rzpresult://cancel""; }} }}
  }};
  var rzp = new Razorpay(options);
  rzp.on('payment.failed', function (resp) {{
    var d = (resp && resp.error && resp.error.description) ? resp.error.description : ""Payment failed"";
    window.location.href = ""rzpresult://failed?desc="" + encodeURIComponent(d);
  }});
  rzp.open();
</script>
</body></html>";
    }

    private void OnNavigating(object? s, WebNavigatingEventArgs e)
    {
        var u = e.Url ?? string.Empty;
        // Ordinary navigations, such as the checkout script's own pages, pass through untouched.
        if (!u.StartsWith("rzpresult://", StringComparison.OrdinalIgnoreCase)) return;
        // Cancelled so the WebView does not try to load the custom scheme.
        e.Cancel = true;
        if (_handled) return;
        _handled = true;

        if (u.StartsWith("rzpresult://success", StringComparison.OrdinalIgnoreCase))
        {
            var q = ParseQuery(u);
            // Missing keys come through as null; VerifyAsync then uses the stored Razorpay order
            // id for oid and empty strings for pid and sig.
            VerifyAsync(q.GetValueOrDefault("pid"), q.GetValueOrDefault("oid"), q.GetValueOrDefault("sig"));
        }
        else if (u.StartsWith("rzpresult://failed", StringComparison.OrdinalIgnoreCase))
        {
            var q = ParseQuery(u);
            Dispatcher.Dispatch(async () =>
            {
                // The page encoded desc with encodeURIComponent, so it is decoded here; if the key
                // is absent, a default text is shown.
                await DisplayAlert("Payment failed", Uri.UnescapeDataString(q.GetValueOrDefault("desc") ?? "Payment failed."), "OK");
                await Navigation.PopAsync();
            });
        }
        else
        {
            Dispatcher.Dispatch(async () => await Navigation.PopAsync());
        }
    }

    private async Task VerifyAsync(string? pid, string? oid, string? sig)
    {
        // UI updates go through the Dispatcher because this code runs from the Navigating handler
        // and continues after an await.
        Dispatcher.Dispatch(() => { BusyLabel.Text = "Verifying payment…"; BusyOverlay.IsVisible = true; });
        var (ok, msg, result) = await _payment.VerifyRazorpayAsync(new RazorpayVerifyRequest
        {
            OurOrderId = _rzp.OurOrderId,
            RazorpayOrderId = oid ?? _rzp.RazorpayOrderId,
            RazorpayPaymentId = pid ?? string.Empty,
            RazorpaySignature = sig ?? string.Empty,
        });

        Dispatcher.Dispatch(async () =>
        {
            // Success needs both a successful call and the server's IsPaid flag; otherwise the
            // alert text falls back from msg to result.Message to a fixed message.
            if (ok && result?.IsPaid == true)
            {
                await Navigation.PushAsync(new OrderSuccessPage(result));
                RemoveIntermediatePages();
            }
            else
            {
                await DisplayAlert("Payment", msg ?? result?.Message ?? "We couldn't confirm your payment.", "OK");
                await Navigation.PopAsync();
            }
        });
    }

    private void RemoveIntermediatePages()
    {
        try
        {
            var stack = Navigation.NavigationStack;
            // Starts at Count - 2 to skip the top page, which is now OrderSuccessPage, and walks
            // downward so each removal doesn't shift indexes still to be visited.
            for (var i = stack.Count - 2; i >= 0; i--)
            {
                var p = stack[i];
                if (p is PaymentWebViewPage || p is CheckoutPage)
                    Navigation.RemovePage(p);
            }
        }
        catch { }
    }

    private static Dictionary<string, string> ParseQuery(string url)
    {
        var d = new Dictionary<string, string>();
        var q = url.IndexOf('?');
        if (q < 0) return d;
        foreach (var kv in url[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of 2 keeps any later '=' in the value. A key without '=' maps to empty,
            // and a repeated key keeps its last value; for example, ?pid=a&oid=b gives pid→a and
            // oid→b, with values left percent-encoded.
            var parts = kv.Split('=', 2);
            d[parts[0]] = parts.Length > 1 ? parts[1] : string.Empty;
        }
        return d;
    }

    // Escape for safe embedding inside double-quoted JS strings.
    internal static string Esc(string s)
        => (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"")
            .Replace("\r", "\\r").Replace("\n", "\\n").Replace("<", "\\u003C");

    private async void OnCancelClicked(object? sender, EventArgs e) => await Navigation.PopAsync();
}
