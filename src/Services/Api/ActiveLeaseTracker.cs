/*
 * Process-wide holder of the current lease id; null means none is active, and only SetActive or
 * ClearActive change it.
 */
namespace WelriNix.Maui.Student.Services.Api;

public static class ActiveLeaseTracker
{
    public static long? CurrentLeaseId { get; private set; }

    public static void SetActive(long leaseId) => CurrentLeaseId = leaseId;

    public static void ClearActive() => CurrentLeaseId = null;
}
