/*
 * Sends the checkout, gateway-order and payment-verification requests and defines the data types
 * they exchange, plus the purchase-history row type. Each call loads the saved bearer token first,
 * then posts and decodes the reply with the default System.Net.Http.Json web settings. Success
 * means a 2xx status and non-null Data; the body's own success flag is not consulted. Any
 * exception, including a reply that isn't JSON, is logged through CrashLogger with the call's name
 * and returned as a failure message rather than thrown.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

// Checkout-screen payment flow — places the order, creates the Razorpay order, and verifies the
// payment with the server afterwards. Kept separate from PurchaseHistoryApiService (which only reads
// past orders); this one is the write side of buying.

public class CheckoutRequest
{
    public string? CouponCode { get; set; }

    // Optional overrides for this one checkout. Null = server falls back to its defaults.
    public string? BillingState { get; set; }
    public string? Gstin { get; set; }
    public string? ShippingAddressLine { get; set; }
    public string? ShippingCity { get; set; }
    public string? ShippingState { get; set; }
    public string? ShippingCountry { get; set; }
    public string? ShippingPinCode { get; set; }
    /// <summary>
    /// Defaults to the gateway this service's endpoints serve, so callers that never set it still
    /// send a value.
    /// </summary>
    public string PaymentGateway { get; set; } = "Razorpay";
}

/// <summary>
/// Order data from checkout; the numeric totals read as 0 when the reply omits them.
/// </summary>
public class OrderListDto
{
    public string? Id { get; set; }
    public decimal Total { get; set; }
    public decimal DisplayTotal { get; set; }
    public string? Currency { get; set; }
    public string? CurrencySymbol { get; set; }
    public string? PaymentStatus { get; set; }
    public string? OrderStatus { get; set; }
}

/// <summary>
/// Holds what the client needs to open the gateway's checkout. String members default to empty
/// rather than null. AmountPaise is a whole number of paise, e.g. 49900 for 499.00.
/// </summary>
public class RazorpayOrderDto
{
    public string RazorpayOrderId { get; set; } = "";
    public string KeyId { get; set; } = "";
    public long AmountPaise { get; set; }
    public string Currency { get; set; } = "INR";
    public string OurOrderId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerEmail { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string BusinessName { get; set; } = "ObroZa 10";
    public string? LogoUrl { get; set; }
}

/// <summary>
/// Ties this app's order id to the gateway order id, payment id and signature for server-side
/// verification.
/// </summary>
public class RazorpayVerifyRequest
{
    public string OurOrderId { get; set; } = "";
    public string RazorpayOrderId { get; set; } = "";
    public string RazorpayPaymentId { get; set; } = "";
    public string RazorpaySignature { get; set; } = "";
}

public class PaymentResultDto
{
    public string? OrderId { get; set; }
    public string? Status { get; set; }
    public string? TransactionId { get; set; }
    public int AccessesGranted { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Case-insensitive match on three status words: paid or COMPLETED give true, while Pending or
    /// a null Status give false.
    /// </summary>
    public bool IsPaid => string.Equals(Status, "Paid", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(Status, "Success", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(Status, "Completed", StringComparison.OrdinalIgnoreCase);
}

public class PurchaseHistoryRowDto
{
    public string? OrderId { get; set; }
    public string? ProductName { get; set; }
    public decimal Amount { get; set; }
    public decimal DisplayAmount { get; set; }
    public string? CurrencySymbol { get; set; }
    public string? Status { get; set; }
    public string? PaymentStatus { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Falls back to the rupee sign when the symbol is null or empty.
    /// </summary>
    public string Symbol => string.IsNullOrEmpty(CurrencySymbol) ? "₹" : CurrencySymbol;

    /// <summary>
    /// Format 0.## drops trailing zeros and keeps at most two decimals, using the current culture's
    /// separator: 499.50 shows as ₹499.5 and 1200 as ₹1200.
    /// </summary>
    public string AmountText => $"{Symbol}{DisplayAmount:0.##}";
}

public class PaymentApiService
{
    private readonly HttpClient _httpClient;

    public PaymentApiService()
    {
        // Each service instance gets its own client with a 30-second timeout, and requests pass
        // through ApiLoggingHandler.
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://api.student-app.example/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public async Task<(bool success, string message, OrderListDto? order)> CheckoutAsync(CheckoutRequest req)
    {
        try
        {
            if (!await AuthOkAsync()) return (false, "Please sign in to check out.", null);
            // Default web settings write null members, so the unset overrides in CheckoutRequest
            // are sent as JSON nulls.
            var res = await _httpClient.PostAsJsonAsync("api/cart/checkout", req);
            // A non-JSON error body throws here and is caught below, so it is logged and shown as
            // a connection problem.
            var body = await res.Content.ReadFromJsonAsync<ApiResponse<OrderListDto>>();
            // Success hinges on Data, not on the body's success flag; the server's message takes
            // priority over the fallback.
            if (!res.IsSuccessStatusCode || body?.Data == null)
                return (false, body?.Message ?? "Checkout failed.", null);
            return (true, null, body.Data);
        }
        catch (Exception ex) { CrashLogger.Log(ex, "PaymentApiService.Checkout"); return (false, "Couldn't start checkout. Check your connection.", null); }
    }

    public async Task<(bool success, string message, RazorpayOrderDto? data)> CreateRazorpayOrderAsync(string orderId)
    {
        try
        {
            if (!await AuthOkAsync()) return (false, "Please sign in.", null);
            // There is no request body; the order id goes into the path as given, e.g. A1 posts to
            // api/payment/razorpay/create-order/A1.
            var res = await _httpClient.PostAsync($"api/payment/razorpay/create-order/{orderId}", null);
            var body = await res.Content.ReadFromJsonAsync<ApiResponse<RazorpayOrderDto>>();
            if (!res.IsSuccessStatusCode || body?.Data == null)
                return (false, body?.Message ?? "Couldn't start payment.", null);
            return (true, null, body.Data);
        }
        catch (Exception ex) { CrashLogger.Log(ex, "PaymentApiService.CreateRazorpayOrder"); return (false, "Couldn't start payment. Check your connection.", null); }
    }

    public async Task<(bool success, string message, PaymentResultDto? result)> VerifyRazorpayAsync(RazorpayVerifyRequest req)
    {
        try
        {
            if (!await AuthOkAsync()) return (false, "Please sign in.", null);
            var res = await _httpClient.PostAsJsonAsync("api/payment/razorpay/verify", req);
            var body = await res.Content.ReadFromJsonAsync<ApiResponse<PaymentResultDto>>();
            // A successful reply only means Data came back. The payment status itself is in
            // PaymentResultDto, where IsPaid reads it.
            if (!res.IsSuccessStatusCode || body?.Data == null)
                return (false, body?.Message ?? "Payment verification failed.", null);
            return (true, null, body.Data);
        }
        catch (Exception ex) { CrashLogger.Log(ex, "PaymentApiService.VerifyRazorpay"); return (false, "Couldn't verify payment.", null); }
    }

    private async Task<bool> AuthOkAsync()
    {
        // The token is read fresh on each call. If it is missing, no request is sent.
        var token = await new SecureTokenStorageService().GetTokenAsync();
        if (string.IsNullOrWhiteSpace(token)) return false;
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return true;
    }
}
