// Stand-in for the learning platform's backend (not the real service): the exam attempts
// (ExamApiService) and the proctoring identity, snapshots and sync
// (ProctoringApiService), plus the files their URLs name and the stand-in-only routes the
// tests use. Field names follow the app's DTOs; JSON is camelCase.

using System.Text.Json;

namespace Backend;

public static class ExamEndpoints
{
    public static void MapExamEndpoints(this WebApplication app)
    {
        var seeded = app.Services.GetRequiredService<Store>();
        seeded.LoadExams();
        seeded.Loaded += seeded.LoadExams;

        var exams = app.MapGroup("api/exam-attempts").RequireBearer();

        exams.MapGet("info/{courseContentId:int}", (int courseContentId, HttpContext ctx, Store store) =>
        {
            var user = ctx.CurrentUser();
            if (store.ExamForContent(courseContentId) is not { } exam || !store.CanOpenCourse(user, exam.CourseId))
                return Api.Fail(404, "Exam not found for this content.");
            var attempts = store.AttemptsOf(user, exam.Id);
            var open = attempts.FirstOrDefault(a => a.SubmittedAt is null);
            var canAttempt = exam.MaxAttempts is not { } max || attempts.Count < max;
            return Api.Ok(new
            {
                exam = new
                {
                    examId = exam.Id, exam.ExamCode, exam.Name, exam.Description, exam.Instructions, exam.DurationMinutes,
                    totalQuestions = exam.Questions.Count(), exam.TotalMarks,
                    passingMarks = Math.Round(exam.TotalMarks * exam.PassingPercentage / 100, 2), exam.PassingPercentage,
                    hasNegativeMarking = exam.NegativeMarks > 0, allowBackNavigation = true, showResultImmediately = true,
                    shuffleQuestions = false, shuffleOptions = false, exam.MaxAttempts, exam.IsTimeBound,
                    attemptsUsed = attempts.Count, canAttempt,
                    cannotAttemptReason = canAttempt ? null : $"You have used all {exam.MaxAttempts} attempts for this exam.",
                    activeAttemptId = open?.Id,
                },
                attempts = new
                {
                    examId = exam.Id, examName = exam.Name, exam.MaxAttempts, attemptsUsed = attempts.Count,
                    hasActiveAttempt = open is not null, activeAttemptId = open?.Id, attempts = attempts.Select(Summary),
                },
            });
        });

        exams.MapPost("start", (StartExamRequest body, HttpContext ctx, Store store) =>
        {
            var user = ctx.CurrentUser();
            if (store.ExamForContent(body.CourseContentId) is not { } exam || !store.CanOpenCourse(user, exam.CourseId))
                return Api.Fail(404, "Exam not found for this content.");
            return store.StartAttempt(user, exam, out var refusal) is { } attempt
                ? Api.Ok(Session(attempt, exam), "Exam started.")
                : Api.Fail(409, refusal!);
        });

        exams.MapGet("{attemptId:guid}", (Guid attemptId, HttpContext ctx, Store store) =>
            store.FindAttempt(ctx.CurrentUser(), attemptId) switch
            {
                null => Api.Fail(404, "Attempt not found."),
                { SubmittedAt: not null } => Api.Fail(409, "This attempt has already been submitted."),
                var attempt => Api.Ok(Session(attempt, store.FindExam(attempt.ExamId)!)),
            });

        exams.MapPost("{attemptId:guid}/answer", (Guid attemptId, SaveAnswerRequest body, HttpContext ctx, Store store) =>
        {
            if (store.FindAttempt(ctx.CurrentUser(), attemptId) is not { } attempt) return Api.Fail(404, "Attempt not found.");
            var refusal = store.SaveAnswer(attempt, body.AttemptQuestionId,
                new SavedAnswer(body.SelectedOptionIds, body.TextAnswer, body.NumericalAnswer, body.MatchAnswers, body.IsMarkedForReview));
            return refusal is null ? Api.Ok(new { body.AttemptQuestionId, saved = true }, "Answer saved.") : Api.Fail(400, refusal);
        });

        exams.MapPost("{attemptId:guid}/submit", (Guid attemptId, HttpContext ctx, Store store) =>
            store.FindAttempt(ctx.CurrentUser(), attemptId) switch
            {
                null => Api.Fail(404, "Attempt not found."),
                { SubmittedAt: not null } => Api.Fail(409, "This attempt has already been submitted."),
                var attempt => Api.Ok(store.Submit(attempt), "Exam submitted."),
            });

        exams.MapGet("{attemptId:guid}/result", (Guid attemptId, HttpContext ctx, Store store) =>
            store.FindAttempt(ctx.CurrentUser(), attemptId) is { Result: { } result } ? Api.Ok(result) : Api.Fail(404, "No result for this attempt yet."));

        exams.MapGet("my-report", (HttpContext ctx, Store store) =>
        {
            var mine = store.AttemptsOf(ctx.CurrentUser());
            var items = mine.GroupBy(a => a.ExamId).Select(g =>
            {
                var exam = store.FindExam(g.Key)!;
                var best = g.Where(a => a.Result is not null).MaxBy(a => a.Result!.Percentage)?.Result;
                return new
                {
                    examName = exam.Name, courseName = store.CourseTitle(exam.CourseId), totalAttempts = g.Count(),
                    bestPercentage = best?.Percentage, bestMarks = best?.MarksObtained, exam.TotalMarks, isBestPassed = best?.IsPassed,
                    lastAttemptedAt = g.Max(a => a.StartedAt), attempts = g.Select(Summary).ToList(),
                };
            }).ToList();
            var scored = mine.Where(a => a.Result is not null).ToList();
            return Api.Ok(new
            {
                totalExamsTaken = items.Count, totalAttempts = mine.Count,
                examsPassed = items.Count(i => i.isBestPassed == true), examsFailed = items.Count(i => i.isBestPassed == false),
                overallAvgPercentage = scored.Count == 0 ? (decimal?)null : Math.Round(scored.Average(a => a.Result!.Percentage), 2),
                exams = items,
            });
        });

        var identity = app.MapGroup("api/auth/me/proctoring-identity").RequireBearer();

        identity.MapGet("", (HttpContext ctx, Store store) =>
            Api.Ok(store.IdentityOf(ctx.CurrentUser()) is { } id ? new { signatureUrl = id.SignatureUrl, photoUrl = id.PhotoUrl } : null));

        // The signature must be base64 JSON of a FaceSignature with three non-empty embeddings; the
        // photo is optional ("data:image/…;base64,…").
        identity.MapPost("", (SaveIdentityRequest body, HttpContext ctx, Store store) =>
        {
            if (!IsFaceSignature(body.SignatureBase64))
                return Api.Fail(400, "signatureBase64 must be a base64 face signature with center, left and right embeddings.");
            byte[]? photo = null;
            if (!string.IsNullOrWhiteSpace(body.PhotoBase64) && (photo = FromBase64(body.PhotoBase64[(body.PhotoBase64.IndexOf(',') + 1)..])) is null)
                return Api.Fail(400, "photoBase64 is not valid base64 image data.");
            var saved = store.SaveIdentity(ctx.CurrentUser(), body.SignatureBase64!, photo);
            return Api.Ok(new { signatureUrl = saved.SignatureUrl, photoUrl = saved.PhotoUrl }, "Proctoring identity saved.");
        });

        var proctoring = app.MapGroup("api/proctoring").RequireBearer();

        proctoring.MapPost("snapshot", (SnapshotRequest body, Store store) =>
            FromBase64(body.ImageBase64) is { Length: > 0 } image
                ? Api.Ok(new { url = store.AddSnapshot(image) })
                : Api.Fail(400, "imageBase64 is required."));

        proctoring.MapPost("sync", (ProctoringSyncBody body, HttpContext ctx, Store store) =>
        {
            int upserted = 0, inserted = 0, duplicates = 0;
            var accepted = new List<Guid>();
            foreach (var session in body.Sessions ?? [])
            {
                var (ids, dup) = store.SyncProctoringSession(ctx.CurrentUser(), session);
                upserted++;
                inserted += ids.Count;
                duplicates += dup;
                accepted.AddRange(ids);
            }
            return Api.Ok(new { sessionsUpserted = upserted, eventsInserted = inserted, duplicateEventsSkipped = duplicates, acceptedEventIds = accepted });
        });

        // The files behind signatureUrl, photoUrl and snapshot urls: no auth, unguessable names.
        app.MapGet("proctoring/{key}/{name}", (string key, string name, Store store) =>
            store.FindFile($"{key}/{name}") is { } file ? Results.Bytes(file.Bytes, file.ContentType) : Results.NotFound());

        var test = app.MapGroup("_test");

        // Moves the account's open attempts back in time, so the server counts that much as used.
        test.MapPost("exam-attempts/elapse", (string email, int seconds, Store store) =>
            store.FindUserByEmail(email) is { } user ? Api.Ok(store.ElapseOpenAttempts(user, seconds)) : Api.Fail(404, $"No user {email}."));

        test.MapGet("proctoring/{email}", (string email, Store store) =>
            store.FindUserByEmail(email) is { } user ? Api.Ok(store.ProctoringSessionsOf(user)) : Api.Fail(404, $"No user {email}."));
    }

    private static object Summary(ExamAttempt a) => new
    {
        attemptNumber = a.Number, startedAt = a.StartedAt, submittedAt = a.SubmittedAt, isPassed = a.Result?.IsPassed,
        status = a.SubmittedAt is null ? "InProgress" : "Submitted", percentage = a.Result?.Percentage,
    };

    private static object Session(ExamAttempt attempt, Exam exam) => new
    {
        attemptId = attempt.Id, exam.IsTimeBound, exam.DurationMinutes, startedAt = attempt.StartedAt,
        timeRemainingSeconds = exam.IsTimeBound ? Math.Max(0, (int)(attempt.Deadline(exam) - DateTimeOffset.UtcNow).TotalSeconds) : (int?)null,
        questions = attempt.Questions.Select((q, i) =>
        {
            var section = exam.Sections.First(s => s.Questions.Contains(q.Question));
            var passage = exam.Passages.FirstOrDefault(p => p.Id == q.Question.PassageId);
            var saved = attempt.Answers.GetValueOrDefault(q.Id);
            return new
            {
                attemptQuestionId = q.Id, questionNumber = i + 1, marks = q.Question.Marks, questionText = q.Question.Text,
                questionImageUrl = (string?)null, questionTypeId = q.Question.Type,
                options = q.Question.Options.Select(o => new { id = o.Id, optionText = o.Text, optionImageUrl = (string?)null }),
                saved?.SelectedOptionIds, saved?.TextAnswer, saved?.NumericalAnswer, saved?.MatchAnswers, saved?.IsMarkedForReview,
                sectionId = section.Id, sectionName = section.Name,
                commonDataId = passage?.Id, commonDataTitle = passage?.Title, commonDataContent = passage?.Content,
            };
        }),
    };

    private static bool IsFaceSignature(string? base64)
    {
        try
        {
            using var doc = JsonDocument.Parse(FromBase64(base64) ?? []);
            return new[] { "CenterEmbedding", "LeftEmbedding", "RightEmbedding" }.All(name =>
                doc.RootElement.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Array && e.GetArrayLength() > 0);
        }
        catch (JsonException) { return false; }
    }

    private static byte[]? FromBase64(string? s)
    {
        try { return string.IsNullOrWhiteSpace(s) ? null : Convert.FromBase64String(s); }
        catch (FormatException) { return null; }
    }
}

public record StartExamRequest(int CourseContentId);
public record SaveAnswerRequest(Guid AttemptQuestionId, string? SelectedOptionIds, string? TextAnswer, decimal? NumericalAnswer,
    string? MatchAnswers, bool IsMarkedForReview, int TimeSpentSeconds);
public record SaveIdentityRequest(string? SignatureBase64, string? PhotoBase64);
public record SnapshotRequest(string? ImageBase64, Guid ClientSessionId);
public record ProctoringSyncBody(List<ProctoringSessionRecord>? Sessions);
