// Stand-in for the learning platform's backend (not the real service): exams, their attempts and
// scoring, and the proctoring identity (face signature + photo), snapshots and session history.
// Seeded from seed.json's "exams" and "examAttempts"; reset with the rest of the store.

using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Backend;

public sealed partial class Store
{
    private Dictionary<Guid, Exam> _exams = [];
    private List<ExamAttempt> _attempts = [];
    private Dictionary<Guid, (string SignatureUrl, string? PhotoUrl)> _identities = [];
    private Dictionary<string, (string ContentType, byte[] Bytes)> _files = [];
    private Dictionary<(Guid User, Guid Client), ProctoringSessionRecord> _proctoringSessions = [];

    /// <summary>The exams and past attempts of the seed, dropping every attempt and enrolment since (at start and on each reload).</summary>
    public void LoadExams()
    {
        var now = DateTimeOffset.UtcNow;
        var seed = JsonSerializer.Deserialize<ExamSeed>(File.ReadAllText(_seedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
        })!;
        foreach (var question in seed.Exams.SelectMany(e => e.Sections).SelectMany(s => s.Questions))
        {
            question.Id = Guid.NewGuid();
            foreach (var option in question.Options) option.Id = Guid.NewGuid();
        }
        foreach (var section in seed.Exams.SelectMany(e => e.Sections)) section.Id = Guid.NewGuid();
        lock (_gate)
        {
            _exams = seed.Exams.ToDictionary(e => e.Id);
            _attempts = [];
            foreach (var past in seed.ExamAttempts)
            {
                var exam = _exams[past.ExamId];
                var started = now.AddDays(-past.DaysAgo);
                _attempts.Add(new ExamAttempt
                {
                    Id = Guid.NewGuid(), ExamId = exam.Id, Number = _attempts.Count(a => a.ExamId == exam.Id) + 1,
                    UserId = _users.Values.Single(u => u.Email.Equals(past.UserEmail, StringComparison.OrdinalIgnoreCase)).Id,
                    StartedAt = started, SubmittedAt = started.AddMinutes(exam.DurationMinutes / 2.0),
                    Result = Score(exam, past.MarksObtained, past.QuestionsCorrect, past.QuestionsWrong, exam.Questions.Count() - past.QuestionsCorrect - past.QuestionsWrong),
                });
            }
            _identities = [];
            _files = [];
            _proctoringSessions = [];
        }
    }

    // ---- exams and attempts ------------------------------------------------------------------

    public Exam? ExamForContent(int courseContentId)
    {
        lock (_gate) return _exams.Values.FirstOrDefault(e => e.CourseContentId == courseContentId);
    }

    public Exam? FindExam(Guid id)
    {
        lock (_gate) return _exams.GetValueOrDefault(id);
    }

    public string? CourseTitle(string courseId)
    {
        lock (_gate) return _courses.GetValueOrDefault(courseId)?.Title;
    }

    /// <summary>True when the user holds an active (activated, unexpired, not suspended or revoked) access to the course.</summary>
    public bool CanOpenCourse(User user, string courseId)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
            return _accesses.Any(a => a.UserId == user.Id && a.CourseId.Equals(courseId, StringComparison.OrdinalIgnoreCase)
                && a.StatusAt(now) == "Active" && !a.IsSuspended && !a.IsRevoked);
    }

    public List<ExamAttempt> AttemptsOf(User user, Guid? examId = null)
    {
        lock (_gate) return [.. _attempts.Where(a => a.UserId == user.Id && (examId is null || a.ExamId == examId)).OrderBy(a => a.StartedAt)];
    }

    public ExamAttempt? FindAttempt(User user, Guid attemptId)
    {
        lock (_gate) return _attempts.FirstOrDefault(a => a.Id == attemptId && a.UserId == user.Id);
    }

    /// <summary>The user's open attempt, else a new one; null with a reason when no attempt is left.</summary>
    public ExamAttempt? StartAttempt(User user, Exam exam, out string? refusal)
    {
        lock (_gate)
        {
            refusal = null;
            var mine = _attempts.Where(a => a.UserId == user.Id && a.ExamId == exam.Id).ToList();
            if (mine.FirstOrDefault(a => a.SubmittedAt is null) is { } open) return open;
            if (exam.MaxAttempts is { } max && mine.Count >= max)
            {
                refusal = $"You have used all {max} attempts for this exam.";
                return null;
            }
            var attempt = new ExamAttempt
            {
                Id = Guid.NewGuid(), UserId = user.Id, ExamId = exam.Id, Number = mine.Count + 1, StartedAt = DateTimeOffset.UtcNow,
                Questions = [.. exam.Questions.Select(q => (Guid.NewGuid(), q))],
            };
            _attempts.Add(attempt);
            return attempt;
        }
    }

    /// <summary>Checks and keeps one answer; returns the reason when it is refused.</summary>
    public string? SaveAnswer(ExamAttempt attempt, Guid attemptQuestionId, SavedAnswer answer)
    {
        lock (_gate)
        {
            var exam = _exams[attempt.ExamId];
            if (attempt.SubmittedAt is not null) return "This attempt has already been submitted.";
            if (exam.IsTimeBound && DateTimeOffset.UtcNow > attempt.Deadline(exam).AddSeconds(30)) return "Time is up for this attempt.";
            var question = attempt.Questions.FirstOrDefault(q => q.Id == attemptQuestionId).Question;
            if (question is null) return "That question is not part of this attempt.";
            var ids = OptionIds(answer.SelectedOptionIds);
            if (ids is null || ids.Any(id => question.Options.All(o => o.Id != id))) return "The selected option doesn't belong to this question.";
            if (question.Type is "objective" or "truefalse" && ids.Count > 1) return "Choose only one option for this question.";
            if (question.Type == "matchthepair" && !string.IsNullOrWhiteSpace(answer.MatchAnswers) && Pairs(answer.MatchAnswers) is null)
                return "Couldn't save your answer: write each pair as letter-number, for example A-2, B-1.";
            attempt.Answers[attemptQuestionId] = answer;
            return null;
        }
    }

    /// <summary>Scores the attempt from its saved answers and closes it (once).</summary>
    public ExamResultRecord Submit(ExamAttempt attempt)
    {
        lock (_gate)
        {
            if (attempt.Result is { } done) return done;
            var exam = _exams[attempt.ExamId];
            decimal marks = 0;
            int correct = 0, wrong = 0, skipped = 0;
            foreach (var (id, question) in attempt.Questions)
            {
                switch (attempt.Answers.TryGetValue(id, out var a) ? IsCorrect(question, a) : null)
                {
                    case null: skipped++; break;
                    case true: correct++; marks += question.Marks; break;
                    case false: wrong++; marks -= exam.NegativeMarks; break;
                }
            }
            attempt.SubmittedAt = DateTimeOffset.UtcNow;
            return attempt.Result = Score(exam, Math.Max(0, marks), correct, wrong, skipped);
        }
    }

    private static ExamResultRecord Score(Exam exam, decimal marks, int correct, int wrong, int skipped)
    {
        var percentage = exam.TotalMarks == 0 ? 0 : Math.Round(marks * 100 / exam.TotalMarks, 2);
        return new(percentage >= exam.PassingPercentage, marks, exam.TotalMarks, percentage, correct, wrong, skipped);
    }

    /// <summary>Null when the question was left unanswered.</summary>
    private static bool? IsCorrect(ExamQuestion q, SavedAnswer a)
    {
        var chosen = OptionIds(a.SelectedOptionIds) ?? [];
        switch (q.Type)
        {
            case "objective" or "truefalse" or "multicorrect":
                return chosen.Count == 0 ? null : chosen.SetEquals(q.Options.Where(o => o.Correct).Select(o => o.Id));
            case "numericalanswer":
                return a.NumericalAnswer is { } n ? Math.Abs(n - decimal.Parse(q.Answer!, CultureInfo.InvariantCulture)) <= q.Tolerance : null;
            case "matchthepair":
                return string.IsNullOrWhiteSpace(a.MatchAnswers) ? null
                    : Pairs(a.MatchAnswers) is { } given && given.OrderBy(p => p.Key).SequenceEqual(Pairs(q.Answer!)!.OrderBy(p => p.Key));
            case "subjective":
                return string.IsNullOrWhiteSpace(a.TextAnswer) ? null : q.Keywords.All(k => a.TextAnswer.Contains(k, StringComparison.OrdinalIgnoreCase));
            default:
                return string.IsNullOrWhiteSpace(a.TextAnswer) ? null : a.TextAnswer.Trim().Equals(q.Answer, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>"id,id" as a set; null when an entry is not a GUID.</summary>
    private static HashSet<Guid>? OptionIds(string? raw)
    {
        var set = new HashSet<Guid>();
        foreach (var part in (raw ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Guid.TryParse(part, out var id)) set.Add(id); else return null;
        return set;
    }

    /// <summary>"A-2, b-1" → {A:2, B:1}; null unless every entry is letter-number with no letter twice.</summary>
    private static Dictionary<char, int>? Pairs(string raw)
    {
        var pairs = new Dictionary<char, int>();
        foreach (var part in raw.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var m = Regex.Match(part, @"^([A-Za-z])\s*[-–:=]\s*(\d+)$");
            if (!m.Success || !pairs.TryAdd(char.ToUpperInvariant(m.Groups[1].Value[0]), int.Parse(m.Groups[2].Value))) return null;
        }
        return pairs.Count > 0 ? pairs : null;
    }

    /// <summary>Stand-in only: moves the user's open attempts' start back, as if that much time had passed.</summary>
    public int ElapseOpenAttempts(User user, int seconds)
    {
        lock (_gate)
        {
            var open = _attempts.Where(a => a.UserId == user.Id && a.SubmittedAt is null).ToList();
            foreach (var a in open) a.StartedAt = a.StartedAt.AddSeconds(-seconds);
            return open.Count;
        }
    }

    // ---- proctoring --------------------------------------------------------------------------

    public (string SignatureUrl, string? PhotoUrl)? IdentityOf(User user)
    {
        lock (_gate) return _identities.TryGetValue(user.Id, out var id) ? id : null;
    }

    /// <summary>Keeps a new enrolment (replacing any earlier one) under unguessable file URLs.</summary>
    public (string SignatureUrl, string? PhotoUrl) SaveIdentity(User user, string signatureBase64, byte[]? photo)
    {
        lock (_gate)
        {
            var identity = (AddFile("text/plain", System.Text.Encoding.ASCII.GetBytes(signatureBase64), "signature.b64"),
                photo is null ? null : AddFile("image/jpeg", photo, "photo.jpg"));
            return _identities[user.Id] = identity;
        }
    }

    public string AddSnapshot(byte[] image)
    {
        lock (_gate) return AddFile("image/jpeg", image, "snapshot.jpg");
    }

    public (string ContentType, byte[] Bytes)? FindFile(string key)
    {
        lock (_gate) return _files.TryGetValue(key, out var f) ? f : null;
    }

    private string AddFile(string contentType, byte[] bytes, string name)
    {
        var key = $"{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))}/{name}";
        _files[key] = (contentType, bytes);
        return $"https://media.example/proctoring/{key}";
    }

    /// <summary>Upserts the session by its client id and adds the events it has not seen yet.</summary>
    public (List<Guid> Accepted, int Duplicates) SyncProctoringSession(User user, ProctoringSessionRecord incoming)
    {
        lock (_gate)
        {
            if (!_proctoringSessions.TryGetValue((user.Id, incoming.ClientSessionId), out var session))
                session = _proctoringSessions[(user.Id, incoming.ClientSessionId)] = incoming with { UserId = user.Id, Events = [] };
            session.EndedAt = incoming.EndedAt;
            session.Status = incoming.Status;
            var accepted = incoming.Events.Where(e => session.Events.All(s => s.ClientEventId != e.ClientEventId)).ToList();
            session.Events.AddRange(accepted);
            return ([.. accepted.Select(e => e.ClientEventId)], incoming.Events.Count - accepted.Count);
        }
    }

    public List<ProctoringSessionRecord> ProctoringSessionsOf(User user)
    {
        lock (_gate) return [.. _proctoringSessions.Values.Where(s => s.UserId == user.Id)];
    }
}

// ---- the seed's shape and the state built from it ----------------------------------------------

public sealed class ExamSeed
{
    public List<Exam> Exams { get; set; } = [];
    public List<PastAttempt> ExamAttempts { get; set; } = [];
}

public sealed record PastAttempt(Guid ExamId, string UserEmail, int DaysAgo, decimal MarksObtained, int QuestionsCorrect, int QuestionsWrong);

public sealed class Exam
{
    public Guid Id { get; set; }
    public int CourseContentId { get; set; }
    public string CourseId { get; set; } = "";
    public string ExamCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Instructions { get; set; }
    public int DurationMinutes { get; set; }
    public bool IsTimeBound { get; set; } = true;
    public int? MaxAttempts { get; set; }
    public decimal PassingPercentage { get; set; }
    public decimal NegativeMarks { get; set; }
    public List<ExamPassage> Passages { get; set; } = [];
    public List<ExamSection> Sections { get; set; } = [];

    public IEnumerable<ExamQuestion> Questions => Sections.SelectMany(s => s.Questions);
    public decimal TotalMarks => Questions.Sum(q => q.Marks);
}

public sealed record ExamPassage(Guid Id, string Title, string Content);

public sealed class ExamSection
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public List<ExamQuestion> Questions { get; set; } = [];
}

public sealed class ExamQuestion
{
    public Guid Id { get; set; }
    public string Type { get; set; } = "";
    public string Text { get; set; } = "";
    public decimal Marks { get; set; } = 1;
    public Guid? PassageId { get; set; }
    public List<ExamOption> Options { get; set; } = [];
    /// <summary>Fill in the blank: the word; numerical: the number; match the pair: "A-2,B-1,…".</summary>
    public string? Answer { get; set; }
    public decimal Tolerance { get; set; }
    /// <summary>Subjective: an answer mentioning every keyword earns the marks.</summary>
    public List<string> Keywords { get; set; } = [];
}

public sealed class ExamOption
{
    public Guid Id { get; set; }
    public string Text { get; set; } = "";
    public bool Correct { get; set; }
}

public sealed class ExamAttempt
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid ExamId { get; set; }
    public int Number { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    public List<(Guid Id, ExamQuestion Question)> Questions { get; set; } = [];
    public Dictionary<Guid, SavedAnswer> Answers { get; } = [];
    public ExamResultRecord? Result { get; set; }

    public DateTimeOffset Deadline(Exam exam) => StartedAt.AddMinutes(exam.DurationMinutes);
}

public sealed record SavedAnswer(string? SelectedOptionIds, string? TextAnswer, decimal? NumericalAnswer, string? MatchAnswers, bool IsMarkedForReview);

/// <summary>Same fields as the app's ExamResultDto.</summary>
public sealed record ExamResultRecord(bool IsPassed, decimal MarksObtained, decimal TotalMarks, decimal Percentage,
    int QuestionsCorrect, int QuestionsWrong, int QuestionsSkipped);

/// <summary>Same fields as the app's ProctoringSessionSyncDto (and its events).</summary>
public sealed record ProctoringSessionRecord(Guid ClientSessionId, int? CourseContentId, Guid? ExamAttemptId, DateTimeOffset StartedAt,
    bool? IdentityVerified, string? DeviceInfoJson, List<ProctoringEventRecord> Events)
{
    public Guid UserId { get; init; }
    public DateTimeOffset? EndedAt { get; set; }
    public string Status { get; set; } = "active";
}

public sealed record ProctoringEventRecord(Guid ClientEventId, string EventType, DateTimeOffset OccurredAt, double? MatchScore,
    string? Note, string? SnapshotUrl, string? MetaJson);
