using System.Text;

namespace WelriNix.Maui.Student;

public static class CrashLogger
{
    /// <summary>
    /// Resolves to the local app data folder plus WelsatroPlay10/crash.log; recomputed on each access.
    /// </summary>
    private static string LogFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelsatroPlay10", "crash.log");

    /// <summary>
    /// Never throws, because it runs inside global exception handlers.
    /// </summary>
    public static void Log(Exception? exception, string source)
    {
        try
        {
            var dir = Path.GetDirectoryName(LogFilePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var sb = new StringBuilder();
            // Uses local time, so entries from different time zones do not sort in a single order.
            sb.AppendLine($"---- {DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}] ----");
            // A null exception still writes a header and a placeholder line, keeping one entry per
            // call.
            sb.AppendLine(exception?.ToString() ?? "(no exception object)");
            sb.AppendLine();
            File.AppendAllText(LogFilePath, sb.ToString());
        }
        catch
        {
            // swallow everything to avoid crashing inside the crash handler
        }
    }
}
