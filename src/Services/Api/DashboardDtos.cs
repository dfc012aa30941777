/*
 * Holds four dashboard data shapes: course progress, live sessions, activity entries and exam
 * scores. They are plain property bags with no behaviour. Percentages, durations and times are
 * nullable, so a missing value stays null instead of becoming zero or a default date.
 */
using WelriNix.Maui.Student.Services.Hybrid;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace WelriNix.Maui.Student.Services.Api;

public class DashboardCourseProgressDto
{
    public string CourseId { get; set; }
    public string CourseTitle { get; set; }
    public string ThumbnailUrl { get; set; }
    /// <summary>
    /// Null and 0 are different states here: null means no percentage was supplied, while 0 means
    /// an actual zero.
    /// </summary>
    public int? ProgressPercent { get; set; }
    public string Subtitle { get; set; }
    public DateTimeOffset? LastAccessedAt { get; set; }
}

public class DashboardLiveSessionDto
{
    public Guid LiveSessionId { get; set; }
    public string Platform { get; set; }
    public string CourseName { get; set; }
    public string Title { get; set; }
    public DateTimeOffset? ScheduledStartAt { get; set; }
    public int? DurationMinutes { get; set; }
    public string Status { get; set; }
    public string State { get; set; }
    public string TimeLabel { get; set; }
    public string JoinUrl { get; set; }
}

public class DashboardActivityDto
{
    public string Type { get; set; }
    public string Text { get; set; }
    public DateTimeOffset? At { get; set; }
    public string TimeLabel { get; set; }
}

public class DashboardExamScoreDto
{
    public string Name { get; set; }
    public int? ScorePct { get; set; }
    public string ScoreTier { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
}
