/*
 * Plain data shapes for a student's view of a course, nested as course, then sections, then
 * contents. Each StudentCourseContentDto can point to a typed detail object for video, PDF, audio,
 * exam, live session or open content. None of the types holds logic or checks values, and nearly
 * every member is nullable, so any reader of a field has to handle its absence. Counts and
 * durations appear both as raw numbers and in other forms side by side, and nothing here keeps
 * them in step.
 */
namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// This is the top of the course hierarchy. Its Id is a string, while sections and contents use int
/// ids, so ids from different levels are not interchangeable.
/// </summary>
public class StudentCourseDto
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public string? Slug { get; set; }
    public string? Description { get; set; }
    public string? ThumbnailUrl { get; set; }
    public List<StudentCourseSectionDto>? Sections { get; set; }
    public string? Subtitle { get; set; }
    public string? ShortDescription { get; set; }
    public string? PromoVideoUrl { get; set; }
    public string? Level { get; set; }
    public string? Language { get; set; }
    /// <summary>
    /// Duration, TotalDuration and TotalDurationHours are three independent fields, and nothing
    /// here derives one from another. A consumer should pick one rather than assume the three
    /// agree.
    /// </summary>
    public int? Duration { get; set; }
    public int? TotalLessons { get; set; }
    public bool? IsFree { get; set; }
    public int? EnrollmentCount { get; set; }
    public decimal? Rating { get; set; }
    public int? RatingCount { get; set; }
    public bool? RequireSequential { get; set; }
    public bool? EnableCertificate { get; set; }
    public bool? EnableDiscussion { get; set; }
    public string? Status { get; set; }
    public List<string>? Tags { get; set; }
    public List<CourseInstructorDto>? Instructors { get; set; }
    public int? TotalContents { get; set; }
    public TimeSpan? TotalDuration { get; set; }
    public double? TotalDurationHours { get; set; }
    public int? TotalSections { get; set; }
}

/// <summary>
/// InstructorId is the only non-nullable member, while Name, Role and Description may each be
/// absent.
/// </summary>
public class CourseInstructorDto
{
    public Guid InstructorId { get; set; }
    public string? Name { get; set; }
    public string? Role { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Id here is an int, unlike the course's string Id. ContentsCount is stored separately from the
/// Contents list, so it need not equal Contents.Count.
/// </summary>
public class StudentCourseSectionDto
{
    public int Id { get; set; }
    public string? Title { get; set; }
    public List<StudentCourseContentDto>? Contents { get; set; }
    public string? Description { get; set; }
    public int? SortOrder { get; set; }
    public int? Duration { get; set; }
    public double? DurationHours { get; set; }
    public int? ContentsCount { get; set; }
    public int? ParentId { get; set; }
    public string? Color { get; set; }
    public string? ImageUrl { get; set; }
}

/// <summary>
/// This is a single item in a section. ContentType is free text, and nothing here makes it match
/// which detail property is filled. A consumer should null-check the detail object it needs.
/// Duration here is a string, unlike the int Duration on sections and the course.
/// </summary>
public class StudentCourseContentDto
{
    public int Id { get; set; }
    public string? ContentId { get; set; }
    public string? Title { get; set; }
    public string? ContentType { get; set; }
    public string? Duration { get; set; }
    /// <summary>
    /// IsActive and EnableProctoring are plain bools, so they read false when unset, unlike the
    /// nullable flags around them.
    /// </summary>
    public bool IsActive { get; set; }
    public string? ProcessingStatus { get; set; }
    public VideoDetailsDto? VideoDetails { get; set; }
    public PdfDetailsDto? PdfDetails { get; set; }
    public string? PreviewImageUrl { get; set; }
    public int? SortOrder { get; set; }
    public int? CourseSectionId { get; set; }
    public string? SectionName { get; set; }
    public string? RestrictionType { get; set; }
    public bool? IncludeInProgress { get; set; }
    public int? ViewsCount { get; set; }
    public int? LikesCount { get; set; }
    public string? DescriptionText { get; set; }
    public AudioDetailsDto? AudioDetails { get; set; }
    public ExamConfigDto? ExamDetails { get; set; }
    public StudentLiveSessionDto? LiveSessionDetails { get; set; }
    public OpenContentDetailDto? OpenContentDetails { get; set; }
    public bool EnableProctoring { get; set; }
}

public class VideoDetailsDto
{
    public string? Id { get; set; }
    public string? Format { get; set; }
    public int? BitrateKbps { get; set; }
    /// <summary>
    /// AudioLanguages, SubtitleLanguages and Resolutions are single strings here, whereas
    /// AudioDetailsDto holds AudioLanguages as a list. Any splitting of these strings happens
    /// outside this type.
    /// </summary>
    public string? AudioLanguages { get; set; }
    public string? SubtitleLanguages { get; set; }
    public string? Resolutions { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public string? SourceFilePath { get; set; }
}

public class AudioDetailsDto
{
    public string? Id { get; set; }
    public string? Format { get; set; }
    public int? BitrateKbps { get; set; }
    public List<string>? AudioLanguages { get; set; }
    public string? SourceFilePath { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
}

public class OpenContentDetailDto
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? MediaType { get; set; }
    /// <summary>
    /// The two download URLs are independent optional strings, and nothing here says which one to
    /// prefer.
    /// </summary>
    public string? DownloadUrl1 { get; set; }
    public string? DownloadUrl2 { get; set; }
}

public class PdfDetailsDto
{
    public string? Id { get; set; }
    public long? FileSizeBytes { get; set; }
    /// <summary>
    /// IsEncrypted is the only non-nullable flag in this type, so it reads false when not set.
    /// </summary>
    public bool IsEncrypted { get; set; }
    public string? UploadedUrl { get; set; }
    public string? DownloadUrl { get; set; }

    /// <summary>
    /// KeyHex and IvHex are held as plain strings, and no conversion or validation happens in this
    /// type.
    /// </summary>
    public string? KeyHex { get; set; }
    public string? IvHex { get; set; }
    public string? Info { get; set; }
    public int? PageCount { get; set; }
    public bool? IsSearchable { get; set; }
    public string? PdfVersion { get; set; }
    public string? Author { get; set; }
    public string? SearchTags { get; set; }
    /// <summary>
    /// FallbackUrl sits beside UploadedUrl and DownloadUrl as a third independent optional value.
    /// </summary>
    public string? FallbackUrl { get; set; }
    public string? Title { get; set; }
    public string? DescriptionHtml { get; set; }
    public string? DescriptionText { get; set; }
    public string? PreviewImageUrl { get; set; }
    public string? PublisherName { get; set; }
    public string? Notes { get; set; }
    public string? Tags { get; set; }
    public DateTimeOffset? PublishedOn { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}
