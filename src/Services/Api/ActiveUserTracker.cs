/*
 * Process-wide holder of the current user Guid, readable by any caller but set only through
 * SetActive and ClearActive.
 */
namespace WelriNix.Maui.Student.Services.Api;

public static class ActiveUserTracker
{
    public static Guid? CurrentUserId { get; private set; }

    public static void SetActive(Guid userId) => CurrentUserId = userId;

    public static void ClearActive() => CurrentUserId = null;
}
