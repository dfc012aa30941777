/*
 * Calls the signed-in student's cart endpoints and hands back the resulting cart after each call.
 * Every call first copies the stored token onto the client's default Authorization header, and
 * returns a sign-in message if no token exists. SendAsync then runs the deferred request and
 * unpacks the ApiResponse envelope into an (ok, error, cart) tuple. Exceptions go to
 * CrashLogger.Log with a context label.
 */
using System.Net.Http.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

/// <summary>Server cart of the signed-in student.</summary>
public class CartApiService
{
    private readonly HttpClient _httpClient;

    public CartApiService()
    {
        // The client is built here, wrapped in ApiLoggingHandler with a 20-second timeout, rather
        // than taken from the caller.
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://learning-api.example/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    public async Task<(bool ok, string? error, CartDto? cart)> GetCartAsync()
        => await SendAsync(() => _httpClient.GetAsync("api/cart"));

    public async Task<(bool ok, string? error, CartDto? cart)> AddAsync(Guid productId, int qty = 1)
        => await SendAsync(() => _httpClient.PostAsJsonAsync("api/cart/items",
            new AddToCartRequest { ProductId = productId, Quantity = qty }));

    public async Task<(bool ok, string? error, CartDto? cart)> UpdateAsync(Guid itemId, int qty)
        => await SendAsync(() => _httpClient.PutAsJsonAsync($"api/cart/items/{itemId}",
            new UpdateCartItemRequest { Quantity = qty }));

    /// <summary>Removes an item, then reloads the cart.</summary>
    public async Task<(bool ok, string? error, CartDto? cart)> RemoveAsync(Guid itemId)
    {
        try
        {
            if (!await AuthOkAsync()) return (false, "Please sign in.", null);
            // The delete reply body is not read. The cart is fetched again with a second request,
            // so the returned cart reflects server state after removal.
            var res = await _httpClient.DeleteAsync($"api/cart/items/{itemId}");
            if (!res.IsSuccessStatusCode) return (false, "Couldn't remove the item.", null);
            return await GetCartAsync();
        }
        catch (Exception ex) { CrashLogger.Log(ex, "CartApiService.Remove"); return (false, "Couldn't remove the item.", null); }
    }

    /// <summary>
    /// The request comes in as a delegate so AuthOkAsync can set the token before it is sent.
    /// Success needs both a 2xx status and non-null Data.
    /// </summary>
    private async Task<(bool ok, string? error, CartDto? cart)> SendAsync(Func<Task<HttpResponseMessage>> call)
    {
        try
        {
            if (!await AuthOkAsync()) return (false, "Please sign in to use the cart.", null);

            var res = await call();
            var body = await res.Content.ReadFromJsonAsync<ApiResponse<CartDto>>();

            if (!res.IsSuccessStatusCode || body?.Data == null)
                return (false, body?.Message ?? "Cart request failed.", null);
            return (true, null, body.Data);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "CartApiService.Send");
            return (false, "Couldn't reach the cart. Check your connection.", null);
        }
    }

    private async Task<bool> AuthOkAsync()
    {
        var token = await new SecureTokenStorageService().GetTokenAsync();
        if (string.IsNullOrWhiteSpace(token)) return false;
        // This header lives on the client, so it stays on later requests until the next
        // AuthOkAsync call overwrites it.
        _httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return true;
    }
}
