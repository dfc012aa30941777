/*
 * Defines the JSON bodies for the proctoring endpoints: the enrollment identity request and reply,
 * the single-snapshot upload and its stored URL, and the sync batch of sessions with their events
 * plus the counts the server returns.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelriNix.Maui.Student.Services.Api;

public class SaveProctoringIdentityRequest
{
    public string? SignatureBase64 { get; set; }
    public string? PhotoBase64 { get; set; }
}

public class ProctoringSyncRequest
{
    /// <summary>
    /// Initialized empty so a batch serializes a list rather than null.
    /// </summary>
    public List<ProctoringSessionSyncDto> Sessions { get; set; } = new();
}

public class ProctoringSessionSyncDto
{
    public Guid ClientSessionId { get; set; }
    public int? CourseContentId { get; set; }
    public Guid? ExamAttemptId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    /// <summary>
    /// Sessions report "active" unless the caller sets another status.
    /// </summary>
    public string Status { get; set; } = "active";
    public bool? IdentityVerified { get; set; }
    public string? DeviceInfoJson { get; set; }
    /// <summary>
    /// Starts as an empty list, so a session with no events still sends an array.
    /// </summary>
    public List<ProctoringEventSyncDto> Events { get; set; } = new();
}

public class ProctoringEventSyncDto
{
    public Guid ClientEventId { get; set; }
    /// <summary>
    /// Events default to type "snapshot".
    /// </summary>
    public string EventType { get; set; } = "snapshot";
    public DateTimeOffset OccurredAt { get; set; }
    public double? MatchScore { get; set; }
    public string? Note { get; set; }
    public string? SnapshotUrl { get; set; }
    public string? MetaJson { get; set; }
}

public class ProctoringSyncResponse
{
    /// <summary>
    /// All counts are nullable, so fields the server leaves out stay null rather than reading as 0.
    /// </summary>
    public int? SessionsUpserted { get; set; }
    public int? EventsInserted { get; set; }
    public int? DuplicateEventsSkipped { get; set; }
    public List<Guid>? AcceptedEventIds { get; set; }
}

public class ProctoringIdentityDto
{
    public string? SignatureUrl { get; set; }
    public string? PhotoUrl { get; set; }
}

public class ProctoringSnapshotRequest
{
    public string? ImageBase64 { get; set; }
    public Guid ClientSessionId { get; set; }
}

public class ProctoringSnapshotResponse
{
    public string? Url { get; set; }
}
