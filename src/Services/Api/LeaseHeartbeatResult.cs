namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Outcome of a session-lease heartbeat.
/// </summary>
public enum LeaseHeartbeatResult
{
    /// <summary>We still own the lease.</summary>
    Alive,
    /// <summary>A newer login has replaced this one, or the device has been revoked.</summary>
    LeaseDead,
    /// <summary>Temporary failure — next tick will retry.</summary>
    Transient,
}
