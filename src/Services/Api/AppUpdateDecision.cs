/*
 * Immutable result of an update check: whether to block, why, and the server's version policy for
 * display.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelriNix.Maui.Student.Services.Api;

public sealed record AppUpdateDecision(
	bool ShouldBlock,
	AppUpdateReason Reason,
	string InstalledVersion,
	string LatestVersion,
	string? MinSupportedVersion,
	string? UpdateUrl,
	string? ReleaseNotes,
	string PlatformName)
{
	/// <summary>
	/// A non-blocking result that keeps only the installed version, leaving other fields empty or
	/// null.
	/// </summary>
	public static AppUpdateDecision Pass(string installed) =>
		new(ShouldBlock: false, AppUpdateReason.None, installed, "", null, null, null, "");
}
