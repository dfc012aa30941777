/*
 * Talks to the exam-attempt endpoints: reading exam info, starting an attempt, reloading it,
 * saving answers, submitting, and fetching results and the student report. Each public method
 * names one path and delegates to GetAsync or PostAsync. These attach the bearer token, send the
 * request and pass the response to ReadResponseAsync, which unwraps the ApiResponse<T> envelope
 * into an (Ok, Error, Data) tuple. Callers always receive a tuple, and exceptions become
 * user-facing error text. The classes above the service are the request and payload shapes it
 * sends and receives.
 */
using WelriNix.Maui.Student.Services.Hybrid;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelriNix.Maui.Student.Services.Api;

// ---------------------------------------------------------------
// Request/response models.
// ---------------------------------------------------------------

public class StartCourseExamRequest
{
    public int CourseContentId { get; set; }
}

public class SaveAttemptAnswerRequest
{
    public Guid AttemptQuestionId { get; set; }

    public string SelectedOptionIds { get; set; }

    public string TextAnswer { get; set; }

    public decimal? NumericalAnswer { get; set; }

    public string MatchAnswers { get; set; }

    public bool IsMarkedForReview { get; set; }

    public int TimeSpentSeconds { get; set; }
}

// GET exam-attempts/info/{courseContentId} — exam header facts (name,
// description, instructions, timing, marks) plus the student's attempts.
public class ExamInfoPageDto
{
    public ExamConfigDto Exam { get; set; }

    public ExamAttemptsInfoDto Attempts { get; set; }
}

public class ExamConfigDto
{
    public Guid ExamId { get; set; }

    public string ExamCode { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public string Instructions { get; set; }

    public int? DurationMinutes { get; set; }

    public int? TotalQuestions { get; set; }

    public decimal? TotalMarks { get; set; }

    public decimal? PassingMarks { get; set; }

    public decimal? PassingPercentage { get; set; }

    public bool? HasNegativeMarking { get; set; }

    public bool? AllowBackNavigation { get; set; }

    public bool? ShowResultImmediately { get; set; }

    public bool? ShuffleQuestions { get; set; }

    public bool? ShuffleOptions { get; set; }

    public int? MaxAttempts { get; set; }

    public bool? IsTimeBound { get; set; }

    public int? AttemptsUsed { get; set; }

    public bool? CanAttempt { get; set; }

    public string CannotAttemptReason { get; set; }

    public Guid? ActiveAttemptId { get; set; }
}

public class ExamAttemptsInfoDto
{
    public Guid ExamId { get; set; }

    public string ExamName { get; set; }

    public int? MaxAttempts { get; set; }

    public int? AttemptsUsed { get; set; }

    public bool HasActiveAttempt { get; set; }

    public Guid? ActiveAttemptId { get; set; }

    public List<ExamAttemptSummaryDto> Attempts { get; set; }
}

// One past or running attempt, as listed in the exam info and in the report.
public class ExamAttemptSummaryDto
{
    public int? AttemptNumber { get; set; }

    public DateTimeOffset? StartedAt { get; set; }

    public DateTimeOffset? SubmittedAt { get; set; }

    public bool? IsPassed { get; set; }

    // "InProgress", "Submitted", …
    public string? Status { get; set; }

    public decimal? Percentage { get; set; }
}

// POST exam-attempts/start and GET exam-attempts/{attemptId}: the running attempt with its
// questions and any answers already saved.
public class ExamAttemptSessionDto
{
    public Guid AttemptId { get; set; }

    public bool? IsTimeBound { get; set; }

    public int? DurationMinutes { get; set; }

    public int? TimeRemainingSeconds { get; set; }

    public DateTimeOffset? StartedAt { get; set; }

    public List<ExamAttemptQuestionDto>? Questions { get; set; }
}

public class ExamAttemptQuestionDto
{
    public Guid AttemptQuestionId { get; set; }

    public int QuestionNumber { get; set; }

    public decimal? Marks { get; set; }

    // HTML.
    public string? QuestionText { get; set; }

    public string? QuestionImageUrl { get; set; }

    // "objective", "truefalse", "multicorrect", "fillintheblank", "subjective",
    // "numericalanswer" or "matchthepair".
    public string? QuestionTypeId { get; set; }

    public List<ExamAttemptOptionDto>? Options { get; set; }

    // Saved answer: comma-separated option ids.
    public string? SelectedOptionIds { get; set; }

    public string? TextAnswer { get; set; }

    public decimal? NumericalAnswer { get; set; }

    public string? MatchAnswers { get; set; }

    public bool? IsMarkedForReview { get; set; }

    public Guid? SectionId { get; set; }

    public string? SectionName { get; set; }

    // Passage shared by several questions; the content is HTML.
    public Guid? CommonDataId { get; set; }

    public string? CommonDataTitle { get; set; }

    public string? CommonDataContent { get; set; }
}

public class ExamAttemptOptionDto
{
    public Guid Id { get; set; }

    public string? OptionText { get; set; }

    public string? OptionImageUrl { get; set; }
}

// POST exam-attempts/{attemptId}/answer: the app reads nothing from it.
public class AnswerSaveResultDto
{
}

// POST exam-attempts/{attemptId}/submit and GET exam-attempts/{attemptId}/result.
public class ExamResultDto
{
    public bool? IsPassed { get; set; }

    public decimal? MarksObtained { get; set; }

    public decimal? TotalMarks { get; set; }

    public decimal? Percentage { get; set; }

    public int? QuestionsCorrect { get; set; }

    public int? QuestionsWrong { get; set; }

    public int? QuestionsSkipped { get; set; }
}

// GET exam-attempts/my-report.
public class StudentExamReportDto
{
    public int TotalExamsTaken { get; set; }

    public int TotalAttempts { get; set; }

    public int ExamsPassed { get; set; }

    public int ExamsFailed { get; set; }

    public decimal? OverallAvgPercentage { get; set; }

    /// <summary>
    /// Starts empty, so a report with no exams yields an empty list rather than null.
    /// </summary>
    public List<StudentExamReportItemDto> Exams { get; set; } = new();
}

public class StudentExamReportItemDto
{
    public string? ExamName { get; set; }

    public string? CourseName { get; set; }

    public int TotalAttempts { get; set; }

    public decimal? BestPercentage { get; set; }

    public decimal? BestMarks { get; set; }

    public decimal? TotalMarks { get; set; }

    public bool? IsBestPassed { get; set; }

    public DateTimeOffset? LastAttemptedAt { get; set; }

    /// <summary>
    /// Initialized empty like Exams, so a report item without attempts iterates safely.
    /// </summary>
    public List<ExamAttemptSummaryDto> Attempts { get; set; } = new();
}

// ---------------------------------------------------------------
// Service.
// ---------------------------------------------------------------

public class ExamApiService
{
    /// <summary>
    /// Shared by request writing and envelope reading. Web defaults give camelCase names and
    /// case-insensitive reads. Nulls are not suppressed, so null answer fields are sent as JSON
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public ExamApiService()
    {
        // Each instance owns a client with a 20-second timeout, after which the request fails and
        // becomes the connection message.
        _httpClient = new HttpClient(new ApiLoggingHandler())
        {
            BaseAddress = new Uri("https://api.learning.example/"),
            Timeout = TimeSpan.FromSeconds(20L)
        };
    }

    // GET /api/exam-attempts/info/{courseContentId}
    public Task<(bool Ok, string Error, ExamInfoPageDto? Data)> GetExamInfoAsync(int courseContentId)
    {
        return GetAsync<ExamInfoPageDto>($"api/exam-attempts/info/{courseContentId}");
    }

    // POST /api/exam-attempts/start
    public async Task<(bool Ok, string Error, ExamAttemptSessionDto? Data)> StartExamAsync(int courseContentId)
    {
        var request = new StartCourseExamRequest { CourseContentId = courseContentId };
        // Wraps the id so the body is {"courseContentId": 12} for content 12, rather than a bare
        // number.
        return await PostAsync<ExamAttemptSessionDto>("api/exam-attempts/start", request);
    }

    // GET /api/exam-attempts/{attemptId}
    public Task<(bool Ok, string Error, ExamAttemptSessionDto? Data)> GetAttemptAsync(Guid attemptId)
    {
        return GetAsync<ExamAttemptSessionDto>($"api/exam-attempts/{attemptId}");
    }

    // POST /api/exam-attempts/{attemptId}/answer
    public Task<(bool Ok, string Error, AnswerSaveResultDto? Data)> SaveAnswerAsync(Guid attemptId, SaveAttemptAnswerRequest request)
    {
        // The request is serialized with JsonOptions, so AttemptQuestionId, SelectedOptionIds and
        // the rest go out in camelCase, including any null fields.
        return PostAsync<AnswerSaveResultDto>($"api/exam-attempts/{attemptId}/answer", request);
    }

    // POST /api/exam-attempts/{attemptId}/submit
    public Task<(bool Ok, string Error, ExamResultDto? Data)> SubmitExamAsync(Guid attemptId)
    {
        // A null body takes the PostAsync path in PostAsync, so the request carries no content at
        // all.
        return PostAsync<ExamResultDto>($"api/exam-attempts/{attemptId}/submit", null);
    }

    // GET /api/exam-attempts/{attemptId}/result
    public Task<(bool Ok, string Error, ExamResultDto? Data)> GetResultAsync(Guid attemptId)
    {
        return GetAsync<ExamResultDto>($"api/exam-attempts/{attemptId}/result");
    }

    // GET /api/exam-attempts/my-report
    public Task<(bool Ok, string Error, StudentExamReportDto? Data)> GetMyReportAsync()
    {
        return GetAsync<StudentExamReportDto>("api/exam-attempts/my-report");
    }

    /// <summary>
    /// Returns "You're not signed in." without any network call when no token is stored. Failures
    /// during the send or while reading the body all collapse into the connection message.
    /// </summary>
    private async Task<(bool Ok, string Error, T? Data)> GetAsync<T>(string path)
    {
        try
        {
            if (await ApplyAuthAsync() == null)
            {
                return (Ok: false, Error: "You're not signed in.", default(T));
            }

            using HttpResponseMessage response = await _httpClient.GetAsync(path);
            return await ReadResponseAsync<T>(response);
        }
        catch (Exception)
        {
            return (Ok: false, Error: "Couldn't reach the server. Check your connection.", default(T));
        }
    }

    /// <summary>
    /// The ternary lets a bodiless POST skip JSON serialization. The using block disposes the
    /// response only after ReadResponseAsync has consumed it.
    /// </summary>
    private async Task<(bool Ok, string Error, T? Data)> PostAsync<T>(string path, object? body)
    {
        try
        {
            if (await ApplyAuthAsync() == null)
            {
                return (Ok: false, Error: "You're not signed in.", default(T));
            }

            HttpResponseMessage response = body == null
                ? await _httpClient.PostAsync(path, null)
                : await _httpClient.PostAsJsonAsync(path, body, JsonOptions);
            using (response)
            {
                return await ReadResponseAsync<T>(response);
            }
        }
        catch (Exception)
        {
            return (Ok: false, Error: "Couldn't reach the server. Check your connection.", default(T));
        }
    }

    /// <summary>
    /// Returns the token, or null when it is blank. Callers only test for null. A non-null result
    /// also sets the header on the shared client, where it persists for later requests.
    /// </summary>
    private async Task<string?> ApplyAuthAsync()
    {
        var tokenStorage = new SecureTokenStorageService();
        string token = await tokenStorage.GetTokenAsync();
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return token;
    }

    /// <summary>
    /// A body that fails to parse is swallowed and treated as missing. The call fails if the status
    /// is non-2xx, the body is null or Success is false. For example, a 404 with an empty body
    /// gives "Request failed (404)." On success, Error carries the server's Message, which may be
    /// non-null, so test Ok rather than Error. Data may still be null when the envelope has none.
    /// </summary>
    private static async Task<(bool Ok, string Error, T? Data)> ReadResponseAsync<T>(HttpResponseMessage response)
    {
        ApiResponse<T>? body = null;
        try
        {
            body = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(JsonOptions);
        }
        catch (Exception)
        {
        }
        if (!response.IsSuccessStatusCode || body == null || !body.Success)
        {
            return (Ok: false, Error: body?.Message ?? $"Request failed ({(int)response.StatusCode}).", default(T));
        }
        return (Ok: true, Error: body.Message, body.Data);
    }
}
