/*
 * Process-wide holder of the current session Guid; it stays null until SetActive runs and again
 * after ClearActive.
 */
namespace WelriNix.Maui.Student.Services.Api;

public static class ActiveSessionTracker
{
    public static Guid? CurrentSessionId { get; private set; }

    public static void SetActive(Guid sessionId) => CurrentSessionId = sessionId;

    public static void ClearActive() => CurrentSessionId = null;
}
