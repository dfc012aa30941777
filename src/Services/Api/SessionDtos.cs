/*
 * Request and response shapes for starting and ending an app session; the file holds only data
 * classes and makes no calls.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace WelriNix.Maui.Student.Services.Api;

// === DTOs ===

public class SessionStartRequest
{
    public string? DeviceInfo { get; set; }
    public int? PlatformType { get; set; }
    public string? AppVersion { get; set; }
    public string? CultureName { get; set; }
}

public class SessionEndRequest
{
    public Guid SessionId { get; set; }
    public string? EndReason { get; set; }
}

public class SessionDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string? Ip { get; set; }
    public string? Address { get; set; }
    /// <summary>
    /// Start, renew and end times are long values, unlike the DateTimeOffset fields in the other
    /// DTOs, and only StartedOn is non-nullable.
    /// </summary>
    public long StartedOn { get; set; }
    public long? RenewedOn { get; set; }
    public long? EndedOn { get; set; }
    public int? DurationSeconds { get; set; }
    public string? EndReason { get; set; }
    public string? DeviceInfo { get; set; }
    public int? PlatformType { get; set; }
    public string? AppVersion { get; set; }
    public string? CultureName { get; set; }
}
