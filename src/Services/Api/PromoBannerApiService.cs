/*
 * Returns the HTML of one promo banner for a screen location, or null whenever anything is missing
 * or fails, so callers need no error handling. The stored JWT must exist before any request is
 * made. The tenant id comes from ApiConfig, or else from the token's own payload via
 * ExtractTenantIdFromJwt. The token is then sent as a Bearer header, and the ApiResponse envelope
 * is read for the first banner that has content.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelriNix.Maui.Student.Services.Hybrid;

namespace WelriNix.Maui.Student.Services.Api;

public class PromoBannerApiService
{
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Web defaults match camelCase JSON property names to these PascalCase DTOs without regard to
    /// case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public PromoBannerApiService()
    {
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri(ApiConfig.BaseUrl),
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    /// <summary>
    /// First active HTML promo banner for the tenant + location, or null when
    /// none / an error. Backed by GET api/client/promo-banners, which is
    /// JWT-authorized, so we attach the stored customer JWT (Authorization: Bearer).
    /// </summary>
    public async Task<string?> GetTopBannerHtmlAsync(string location = "home")
    {
        try
        {
            var token = await new SecureTokenStorageService().GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return null;

            // ApiConfig.TenantId wins; the token payload is decoded only when it is null.
            var tenantId = ApiConfig.TenantId ?? ExtractTenantIdFromJwt(token);
            if (tenantId == null || tenantId == Guid.Empty)
                return null;

            // This sets the client's default headers, so each call overwrites the value left by
            // the previous one.
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            var url = $"api/client/promo-banners?tenantId={tenantId}";
            if (!string.IsNullOrWhiteSpace(location))
                url += $"&location={Uri.EscapeDataString(location)}";

            using var response = await _httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return null;

            var result = await response.Content.ReadFromJsonAsync<ApiResponse<List<PromoBannerClientDto>>>(JsonOptions);
            // A null envelope, Success false, a null Data or an empty list all end here with null.
            if (result is not { Success: true, Data.Count: > 0 })
                return null;

            // Banners are taken in the order the server returned them, skipping any with blank
            // HTML.
            var top = result.Data.FirstOrDefault(b => !string.IsNullOrWhiteSpace(b.HtmlContent));
            return string.IsNullOrWhiteSpace(top?.HtmlContent) ? null : top!.HtmlContent;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pure JSON parse of the JWT's "tenantId" claim (base64url-decode, no
    /// signature verification — only used to address the request). Returns null
    /// on any malformed token.
    /// </summary>
    private static Guid? ExtractTenantIdFromJwt(string jwt)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length < 2)
                return null;

            // Base64url is turned into standard Base64 by mapping the alphabet and restoring
            // padding. A 10-character payload gives 10 % 4 = 2 and gains "==" to reach 12. A
            // remainder of 1 cannot be valid, so FromBase64String throws and the catch returns
            // null.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = (payload.Length % 4) switch
            {
                2 => payload + "==",
                3 => payload + "=",
                _ => payload,
            };

            var bytes = Convert.FromBase64String(payload);
            var json = System.Text.Encoding.UTF8.GetString(bytes);
            using var doc = System.Text.Json.JsonDocument.Parse(json);

            // The claim must be a JSON string that parses as a Guid. For a non-string claim,
            // GetString throws and the result is null.
            if (doc.RootElement.TryGetProperty("tenantId", out var claim)
                && Guid.TryParse(claim.GetString(), out var tenantId))
            {
                return tenantId;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }
}

public class PromoBannerClientDto
{
    public Guid Id { get; set; }
    public string Location { get; set; } = "";
    public string HtmlContent { get; set; } = "";
    public int DisplayPriority { get; set; }
}
