/*
 * Decides whether the installed app must be blocked until it is updated by fetching the current
 * platform's version policy from the API and comparing versions. EvaluateAsync fetches and unwraps
 * the JSON, then hands the policy to Decide, which relies on TryCompareSemver and
 * NormalizeForVersionParse. Every result passes through Cache into LastDecision, which later calls
 * return unless forceRefresh is set. Network, HTTP and parse failures yield a non-blocking pass,
 * except that with forceRefresh thrown exceptions reach the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace WelriNix.Maui.Student.Services.Api;

public class AppVersionApiService
{
	private readonly HttpClient _httpClient;

	public AppVersionApiService()
	{
		// Each service instance owns one client; hitting the 15-second timeout throws, which
		// becomes a pass unless forceRefresh is set.
		_httpClient = new HttpClient(new ApiLoggingHandler())
		{
			BaseAddress = new Uri("https://student-api.example/"),
			Timeout = TimeSpan.FromSeconds(15)
		};
	}

	/// <summary>
	/// Null until an evaluation finishes; it is assigned only through Cache.
	/// </summary>
	public AppUpdateDecision? LastDecision { get; private set; }

	public async Task<AppUpdateDecision> EvaluateAsync(
		string? bearerToken = null,
		bool forceRefresh = false)
	{
		var installed = AppInfo.Current.VersionString;
		// A cached decision is returned whatever bearerToken is passed; only forceRefresh bypasses
		// it.
		if (LastDecision is not null && !forceRefresh)
			return LastDecision;

		// Without internet access the app is never blocked; the pass is cached like any other
		// result. An on-demand check (forceRefresh) reports the failure to its caller instead.
		if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
			return forceRefresh ? throw new HttpRequestException("No internet access.") : Cache(AppUpdateDecision.Pass(installed));

		var platform = MapPlatformKey();

		AppVersionDto? dto;
		try
		{
			// The header is set on the shared client, so a token stays on later requests that pass
			// none.
			if (!string.IsNullOrWhiteSpace(bearerToken))
				_httpClient.DefaultRequestHeaders.Authorization =
					new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);

			using var response = await _httpClient.GetAsync($"api/app-versions/{Uri.EscapeDataString(platform)}");
			// A non-success status counts as having no policy and passes, even on forceRefresh.
			if (!response.IsSuccessStatusCode)
				return Cache(AppUpdateDecision.Pass(installed));

			var body = await response.Content.ReadAsStringAsync();
			var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

			using var doc = JsonDocument.Parse(body);
			var root = doc.RootElement;
			JsonElement dataElem;
			// The policy may come wrapped in a non-null data property or as the bare object, which
			// is recognized only by one of four key spellings.
			if (root.ValueKind == JsonValueKind.Object &&
				root.TryGetProperty("data", out var data) &&
				data.ValueKind != JsonValueKind.Null)
			{
				dataElem = data;
			}
			else if (root.ValueKind == JsonValueKind.Object &&
					 (root.TryGetProperty("latestVersion", out _) ||
					  root.TryGetProperty("LatestVersion", out _) ||
					  root.TryGetProperty("platformKey", out _) ||
					  root.TryGetProperty("PlatformKey", out _)))
			{
				dataElem = root;
			}
			else
			{
				// Any other shape, such as an array, or a null data alongside no recognized keys,
				// passes.
				return Cache(AppUpdateDecision.Pass(installed));
			}

			dto = JsonSerializer.Deserialize<AppVersionDto>(dataElem.GetRawText(), opts);
		}
		catch when (!forceRefresh)
		{
			return Cache(AppUpdateDecision.Pass(installed));
		}

		if (dto is null)
			return Cache(AppUpdateDecision.Pass(installed));

		// Only a Mandatory or MinSupport reason leads to a blocking decision.
		var reason = Decide(installed, dto);
		if (reason == AppUpdateReason.None)
			return Cache(AppUpdateDecision.Pass(installed));

		return Cache(new AppUpdateDecision(
			ShouldBlock: true,
			Reason: reason,
			InstalledVersion: installed,
			LatestVersion: dto.LatestVersion ?? "",
			MinSupportedVersion: dto.MinSupportedVersion,
			UpdateUrl: dto.UpdateUrl,
			ReleaseNotes: dto.ReleaseNotes,
			PlatformName: string.IsNullOrWhiteSpace(dto.PlatformName) ? platform : dto.PlatformName!));
	}

	private AppUpdateDecision Cache(AppUpdateDecision d)
	{
		LastDecision = d;
		return d;
	}

	internal static AppUpdateReason Decide(string installed, AppVersionDto policy)
	{
		// Mandatory is checked first: installed 1.4.0, latest 1.5.0 with the flag set gives
		// Mandatory even when the minimum is also higher.
		if (policy.IsMandatoryUpdate &&
			!string.IsNullOrWhiteSpace(policy.LatestVersion) &&
			TryCompareSemver(installed, policy.LatestVersion, out var cmpLatest) &&
			cmpLatest < 0)
		{
			return AppUpdateReason.Mandatory;
		}

		// Example: installed 1.2.0 against minimum "2" compares 1.2.0 with 2.0, which is below
		// zero, giving MinSupport.
		if (!string.IsNullOrWhiteSpace(policy.MinSupportedVersion) &&
			TryCompareSemver(installed, policy.MinSupportedVersion, out var cmpMin) &&
			cmpMin < 0)
		{
			return AppUpdateReason.MinSupport;
		}

		return AppUpdateReason.None;
	}

	internal static bool TryCompareSemver(string a, string b, out int cmp)
	{
		cmp = 0;
		// If either side fails to parse, as with 1.2.3-beta, false is returned and Decide skips
		// that rule.
		if (Version.TryParse(NormalizeForVersionParse(a), out var va) &&
			Version.TryParse(NormalizeForVersionParse(b), out var vb))
		{
			cmp = va.CompareTo(vb);
			return true;
		}
		return false;
	}

	private static string NormalizeForVersionParse(string s)
	{
		var t = s.Trim();
		if (t.StartsWith("v", StringComparison.OrdinalIgnoreCase))
			t = t[1..];
		// System.Version needs at least two components, so a bare 3 becomes 3.0 and v2.1 becomes
		// 2.1.
		if (!t.Contains('.'))
			t += ".0";
		return t;
	}

	private static string MapPlatformKey()
	{
		var p = DeviceInfo.Current.Platform;
		if (p == DevicePlatform.WinUI) return "windows";
		if (p == DevicePlatform.Android) return "android";
		if (p == DevicePlatform.iOS) return "ios";
		if (p == DevicePlatform.MacCatalyst) return "maccatalyst";
		// Platforms not matched above fall back to the windows key.
		return "windows";
	}
}
