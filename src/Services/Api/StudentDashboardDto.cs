/*
 * Holds the dashboard payload DashboardApiService deserializes: nullable headline figures paired
 * with trend strings, four lists for sessions, progress, activity and exams, and exam counts.
 */
namespace WelriNix.Maui.Student.Services.Api;

public class StudentDashboardDto
{
    public int? ActiveCourses { get; set; }
    public string? ActiveCoursesTrend { get; set; }

    public double? TotalWatchHours { get; set; }
    public string? WatchTimeTrend { get; set; }

    public int? StreakDays { get; set; }
    public string? StreakTrend { get; set; }

    public int? AvgExamScorePct { get; set; }
    public string? ExamScoreTrend { get; set; }

    /// <summary>
    /// These lists have no initializer, so they stay null when the JSON omits them.
    /// </summary>
    public List<DashboardLiveSessionDto> UpcomingLiveSessions { get; set; }
    public List<DashboardCourseProgressDto> ContinueLearning { get; set; }
    public List<DashboardActivityDto> RecentActivity { get; set; }
    public List<DashboardExamScoreDto> RecentExams { get; set; }

    public int? ExamsTaken { get; set; }

    public int? ExamsPassed { get; set; }
}
