using System.Net.Http.Headers;
using System.Net.Http.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Store catalogue data path — GET api/products with the tab-specific filter
/// (onlyCombos / onlyFree / onlyWebinars / excludeCombo).
/// Uses the raw HttpClient pattern + the ApiResponse envelope
/// (Success / Message / Data.Items) the rest of the service layer
/// follows, with the SecureTokenStorageService JWT attached.
/// </summary>
public class ProductsApiService
{
    /// <summary>
    /// One client per service instance; the Authorization default header is rewritten before each
    /// call, so concurrent calls on the same instance share whichever token was set last.
    /// </summary>
    private readonly HttpClient _httpClient;

    public ProductsApiService()
    {
        // The logging handler records every request in the in-app API Log.
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri(ApiConfig.BaseUrl),
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    public async Task<(bool Success, string? Message, List<ProductListDto> Items, int TotalPages, int TotalCount)>
        GetProductsAsync(StoreTab tab, string? search = null, int page = 1, int pageSize = 12)
    {
        try
        {
            await AttachAuthAsync();
            // Exactly one filter flag is sent per tab; any tab not listed falls back to the All
            // tab's excludeCombo filter.
            string filter = tab switch
            {
                StoreTab.Combo => "onlyCombos=true",
                StoreTab.Demo => "onlyFree=true",
                StoreTab.Webinars => "onlyWebinars=true",
                _ => "excludeCombo=true", // All tab
            };
            // page and pageSize go through unchecked, so a zero or negative page reaches the
            // server as given.
            var url = $"api/products?page={page}&pageSize={pageSize}&{filter}";
            if (!string.IsNullOrWhiteSpace(search))
                url += $"&search={Uri.EscapeDataString(search.Trim())}";

            // GetFromJsonAsync throws on a non-success status, so HTTP errors land in the catch
            // below rather than in the null check.
            var response = await _httpClient.GetFromJsonAsync<ApiResponse<PagedResult<ProductListDto>>>(url);
            var data = response?.Data;
            if (response == null || data?.Items == null)
                return (false, response?.Message ?? "Couldn't load products.", new List<ProductListDto>(), 0, 0);

            // Missing paging fields fall back to one page and the count of the returned items,
            // e.g. 7 items with no totals gives TotalPages 1, TotalCount 7.
            return (true, null, data.Items, data.TotalPages ?? 1, data.TotalCount ?? data.Items.Count);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "ProductsApiService.GetProducts");
            return (false, "Couldn't load products. Please check your connection.", new List<ProductListDto>(), 0, 0);
        }
    }

    /// <summary>
    /// Reads the full product for the mobile product-detail screen.
    /// Every failure returns a human-readable message — the screen shows it
    /// verbatim, never a raw exception.
    /// </summary>
    public async Task<(bool Success, string? Message, ProductDetailDto? Data)> GetProductDetailAsync(Guid id)
    {
        try
        {
            // A blank token clears the header instead of failing, so the request goes out
            // anonymously.
            await AttachAuthAsync(); // optional — signed-out viewers still load

            using var response = await _httpClient.GetAsync($"api/products/{id}");
            var raw = await response.Content.ReadAsStringAsync();
            var json = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };

            if (!response.IsSuccessStatusCode)
            {
                // The backend's human reason (ApiResponse.Message) is what the
                // customer should see, never the raw HTTP reason. Fall back to a
                // friendly line by status code only when the body carries no message.
                string? serverMsg = null;
                // The error body is parsed only for its Message; an empty or whitespace message
                // counts as absent.
                try { serverMsg = System.Text.Json.JsonSerializer.Deserialize<ApiResponse<ProductDetailDto>>(raw, json)?.Message; }
                catch { /* non-JSON body (e.g. proxy error page) — fall through */ }

                // 401 and 403 share one sign-in message, and every 5xx maps to the retry message.
                var friendly = (int)response.StatusCode switch
                {
                    404 => "This product isn't available right now.",
                    401 or 403 => "Please sign in to view this product.",
                    >= 500 => "The store couldn't load this product right now. Please try again shortly.",
                    _ => "Couldn't load this product.",
                };
                // Diagnostic keeps the server body so the crash log still shows WHY.
                CrashLogger.Log(new Exception(
                    $"GetProductDetail HTTP {(int)response.StatusCode} id={id} serverMsg={serverMsg} body={Trunc(raw)}"),
                    "ProductsApiService.GetProductDetail.Http");
                return (false, string.IsNullOrWhiteSpace(serverMsg) ? friendly : serverMsg, null);
            }

            ApiResponse<ProductDetailDto>? body;
            try
            {
                body = System.Text.Json.JsonSerializer.Deserialize<ApiResponse<ProductDetailDto>>(raw, json);
            }
            catch (Exception parseEx)
            {
                // A 200 with an undeserialisable body is a backend contract bug — log
                // the detail and never hand the customer a raw exception string on screen.
                CrashLogger.Log(parseEx, $"ProductsApiService.GetProductDetail.Parse id={id} body={Trunc(raw)}");
                return (false, "This product's details couldn't be read. Please contact support.", null);
            }
            // A 200 whose envelope has no Data is treated as not found, preferring the server's
            // Message.
            if (body?.Data == null)
                return (false, body?.Message ?? "Product not found.", null);
            return (true, null, body.Data);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "ProductsApiService.GetProductDetail");
            return (false, "Couldn't load this product. Please check your connection.", null);
        }
    }

    /// <summary>
    /// Caps logged bodies at 300 characters plus an ellipsis; null or empty becomes an empty
    /// string.
    /// </summary>
    private static string Trunc(string s)
        => string.IsNullOrEmpty(s) ? "" : (s.Length <= 300 ? s : s.Substring(0, 300) + "…");

    private async Task AttachAuthAsync()
    {
        var token = await new SecureTokenStorageService().GetTokenAsync();
        _httpClient.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }
}
