/*
 * Fills each course row's extras from per-user local caches: a read-only watch-time bar, an "opens
 * left" label, a "watch time left" label and a completion tick. Both async methods read cached
 * watched seconds or open counts for the current user (Guid.Empty when none) and log any exception
 * through CrashLogger rather than throwing, so a failure leaves the row's controls as they were.
 * FormatWatchTime renders the remaining and total allowances.
 */
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using Microsoft.Maui.Controls.Shapes;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage
{
    /// <summary>
    /// Rounds to whole seconds and clamps negatives to 0. Examples: 3725 gives "1h 2m", 125 gives
    /// "2m 5s", 59.6 rounds to 60 and gives "1m 0s", -5 gives "0s".
    /// </summary>
    private static string FormatWatchTime(double totalSeconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(totalSeconds)));
        if (t.TotalHours >= 1)
            return $"{(int)t.TotalHours}h {t.Minutes}m";
        if (t.TotalMinutes >= 1)
            return $"{t.Minutes}m {t.Seconds}s";
        return $"{t.Seconds}s";
    }

    /// <summary>
    /// Fills the read-only progress bar, shows the opens-left label (Limited)
    /// and the watch-time-left label (Limited) for one item, from the locally
    /// cached counters.
    /// </summary>
    private async Task ApplyContentProgressAsync(StudentCourseContentDto content,
        Border track, BoxView fill, Label opensLeft, Label watchTime,
        bool showWatchBar, bool showOpensLeft)
    {
        try
        {
            var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;

            // Per-row progress bar = read-only watch-time progress toward the
            // allowed limit.
            if (showWatchBar)
            {
                // A Duration that is blank or does not parse as a TimeSpan stays 0, which keeps
                // the bar hidden.
                double durationSeconds = 0;
                if (!string.IsNullOrWhiteSpace(content.Duration) &&
                    TimeSpan.TryParse(content.Duration, out var ts))
                    durationSeconds = ts.TotalSeconds;

                var watched = await ContentWatchedSecondsCache.LoadForContentAsync(userId, content.Id) ?? 0;
                // The bar is only made visible for a known duration and some watched time.
                if (durationSeconds > 0 && watched > 0)
                {
                    // A null or non-positive factor counts as 1.0. Example: 600 s at factor 2
                    // gives a 1200 s cap; 300 s watched fills 25%, and anything over the cap is
                    // held at 100%.
                    var factor = _watchTimeFactor is > 0 ? _watchTimeFactor.Value : 1.0;
                    var cap = durationSeconds * factor;   // allowed watch time
                    var pct = cap > 0 ? Math.Min(1.0, watched / cap) : 0;
                    track.IsVisible = true;
                    // The width is applied once layout gives the track a size; the direct
                    // assignment below covers a track that is already measured.
                    track.SizeChanged += (_, _) =>
                    {
                        if (track.Width > 0)
                            fill.WidthRequest = track.Width * pct;
                    };
                    if (track.Width > 0)
                        fill.WidthRequest = track.Width * pct;
                }
            }

            // Opens left = allowed opens minus the item's stored open count.
            if (showOpensLeft &&
                string.Equals(_opensType, "Limited", StringComparison.OrdinalIgnoreCase))
            {
                if (_opens is > 0)
                {
                    var opened = await ContentOpenCountCache.LoadForContentAsync(userId, content.Id) ?? 0;
                    // Clamped at zero, so 7 opens against an allowance of 5 shows "0 of 5 opens
                    // left".
                    var remaining = Math.Max(0, _opens.Value - opened);
                    opensLeft.Text = $"{remaining} of {_opens.Value} opens left";
                    opensLeft.IsVisible = true;
                }
            }

            // Watch-time left + total show in the thin row above the seek bar
            // whenever watch time is LIMITED.
            if (showWatchBar &&
                string.Equals(_watchtimeType, "Limited", StringComparison.OrdinalIgnoreCase))
            {
                double durationSeconds = 0;
                if (!string.IsNullOrWhiteSpace(content.Duration) &&
                    TimeSpan.TryParse(content.Duration, out var ts))
                    durationSeconds = ts.TotalSeconds;

                var factor = _watchTimeFactor is > 0 ? _watchTimeFactor.Value : 1.0;
                // An unparsed duration stays 0 after scaling, so the label stays hidden.
                durationSeconds *= factor; // video x factor

                if (durationSeconds > 0)
                {
                    var watched = await ContentWatchedSecondsCache.LoadForContentAsync(userId, content.Id) ?? 0;
                    // Example: 600 s at factor 1.5 gives 900 s; with 300 s watched the label reads
                    // "10m 0s of 15m 0s watch time left".
                    var left = Math.Max(0, durationSeconds - watched);
                    watchTime.Text = $"{FormatWatchTime(left)} of {FormatWatchTime(durationSeconds)} watch time left";
                    watchTime.IsVisible = true;
                }
            }
        }
        catch (Exception ex) { CrashLogger.Log(ex, "CoursePlayerPage.ApplyContentProgress"); }
    }

    /// <summary>
    /// Completion tick: shown once the stored watched seconds are enough to
    /// complete an item with a known duration.
    /// </summary>
    private async Task ApplyCompletionTickAsync(StudentCourseContentDto content, View tick)
    {
        try
        {
            var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
            double durationSeconds = 0;
            if (!string.IsNullOrWhiteSpace(content.Duration) &&
                TimeSpan.TryParse(content.Duration, out var ts))
                durationSeconds = ts.TotalSeconds;
            // With no known duration the tick's visibility is left untouched.
            if (durationSeconds <= 0) return;

            var watched = await ContentWatchedSecondsCache.LoadForContentAsync(userId, content.Id) ?? 0;
            // Sets visibility both ways, so the tick can also be hidden by this call.
            tick.IsVisible = IsWatchedEnoughToComplete(watched, durationSeconds);
        }
        catch (Exception ex) { CrashLogger.Log(ex, "CoursePlayerPage.ApplyCompletionTick"); }
    }
}
