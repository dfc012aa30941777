/*
 * Fetches one page of the signed-in user's purchase history. It always hands back a list, empty on
 * any failure, so the caller never gets null rows.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

public class PurchaseHistoryApiService
{
    private readonly HttpClient _httpClient;

    public PurchaseHistoryApiService()
    {
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://api.student-app.example/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    public async Task<(bool success, string? message, List<PurchaseHistoryRowDto> rows)> GetAsync(int page = 1, int pageSize = 20)
    {
        try
        {
            var secureStorage = new SecureTokenStorageService();
            var token = await secureStorage.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token)) return (false, "Please sign in.", new List<PurchaseHistoryRowDto>());

            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // GetFromJsonAsync throws on a non-2xx status or a non-JSON body, so those cases are
            // logged in the catch and shown as the generic message. Page 2 with pageSize 20
            // requests ?page=2&pageSize=20.
            var resp = await _httpClient.GetFromJsonAsync<ApiResponse<PagedResult<PurchaseHistoryRowDto>>>($"api/purchase-history?page={page}&pageSize={pageSize}");
            var items = resp?.Data?.Items ?? new List<PurchaseHistoryRowDto>();
            // Success means Data came back, regardless of the body's success flag; null Items
            // become an empty list.
            return (resp?.Data != null, resp?.Message, items);
        }
        catch (Exception ex) { CrashLogger.Log(ex, "PurchaseHistoryApiService.Get"); return (false, "Couldn't load your purchases.", new List<PurchaseHistoryRowDto>()); }
    }
}
