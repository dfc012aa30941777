/*
 * Holds one live session as the student sees it: schedule and actual times, state, join details,
 * and groups of fields named for Zoom, YouTube, HLS playback and an SDK, plus recording, chat and
 * Q&A flags. The class has no behaviour. Nullable value types keep absent values null, while the
 * non-nullable flags fall back to false when missing.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace WelriNix.Maui.Student.Services.Api;

public class StudentLiveSessionDto
{
    public int CourseContentId { get; set; }

    public Guid LiveSessionId { get; set; }

    public string CourseId { get; set; }

    public string SectionName { get; set; }

    public string Title { get; set; }

    public DateTimeOffset? ScheduledStartAt { get; set; }

    public string Status { get; set; }

    public DateTimeOffset? ScheduledEndAt { get; set; }

    public int? DurationMinutes { get; set; }

    public string Platform { get; set; }

    public string State { get; set; }

    public string JoinUrl { get; set; }

    /// <summary>
    /// Nullable, so "not stated" stays distinct from false.
    /// </summary>
    public bool? IsJoinable { get; set; }

    public string ZoomMeetingId { get; set; }

    public string ZoomMeetingPassword { get; set; }

    public string ZoomJoinUrl { get; set; }

    public string JoinPasscode { get; set; }

    public Guid? LinkSessionId { get; set; }

    public int? MaxAttendees { get; set; }

    public string Description { get; set; }

    public string ThumbnailUrl { get; set; }

    public string TimeZone { get; set; }

    public DateTimeOffset? ActualStartAt { get; set; }

    public DateTimeOffset? ActualEndAt { get; set; }

    public string EmbedCode { get; set; }

    public string YouTubeWatchUrl { get; set; }

    public string YouTubeChatUrl { get; set; }

    public string PlaybackHlsUrl { get; set; }

    public string SdkKey { get; set; }

    public string SdkJwt { get; set; }

    public bool IsRecorded { get; set; }

    public string RecordingUrl { get; set; }

    public bool ChatEnabled { get; set; }

    public bool QandAEnabled { get; set; }

    /// <summary>
    /// A nullable count, so an unknown start offset stays null rather than reading as zero minutes.
    /// </summary>
    public int? MinutesUntilStart { get; set; }
}
