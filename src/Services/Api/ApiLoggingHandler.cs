/*
 * Message handler for an HttpClient pipeline that hands every request to its own HttpClientHandler
 * and returns the response as is. Beside it sit static helpers that turn a request body into
 * printable text, mask secret-looking JSON fields, and write a framed block to the console.
 */
using System.Net.Http;
using System.Text.RegularExpressions;

namespace WelriNix.Maui.Student.Services.Api;

public class ApiLoggingHandler : DelegatingHandler
{
    /// <summary>
    /// Creating the inner handler here lets this handler be given to an HttpClient directly, with
    /// no separate InnerHandler setup.
    /// </summary>
    public ApiLoggingHandler() : base(new HttpClientHandler()) { }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        return await base.SendAsync(request, cancellationToken);
    }

    private static async Task<string?> SafeReadRequestBodyAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Content is null) return null;
        // Multipart bodies are replaced by a fixed note rather than read, since they may carry
        // binary file parts.
        if (request.Content is MultipartFormDataContent)
            return "[multipart/form-data — not logged, may contain binary file content]";

        try { return await request.Content.ReadAsStringAsync(cancellationToken); }
        catch (Exception) { return "[could not read request body for logging]"; }
    }

    /// <summary>
    /// Matches a quoted key of password, token, secret or apiKey in any casing, followed by a
    /// quoted string value; numbers, nulls and objects after those keys are not matched.
    /// </summary>
    private static readonly Regex SensitiveFieldPattern = new(
        @"""(password|token|secret|apiKey)""\s*:\s*""[^""]*""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Keeps the key as matched and swaps the value, so {"Token" : "abc"} becomes
    /// {"Token":"[REDACTED]"}, with the spacing around the colon dropped.
    /// </summary>
    private static string RedactSensitiveFields(string body) =>
        SensitiveFieldPattern.Replace(body, "\"$1\":\"[REDACTED]\"");

    /// <summary>
    /// Prints a blank line and the heading banner, runs writeBody to fill the middle, then prints a
    /// closing rule.
    /// </summary>
    private static void LogToDebugConsole(string heading, Action writeBody)
    {
        WriteConsoleLine("");
        WriteConsoleLine("══════════ " + heading + " ══════════");
        writeBody();
        WriteConsoleLine("══════════════════════════════════");
    }

    private static void WriteConsoleLine(string message)
    {
        Console.WriteLine(message);
    }
}
