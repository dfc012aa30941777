/*
 * A browsable tree in which each course level can nest child levels and carry subjects, which in
 * turn carry topics. Contents can hang off any of the three layers. Every list starts empty, so a
 * newly built node can be walked without null checks, though a setter can still assign null.
 * CourseLevelTreeEnvelope wraps the root list with a success flag and a message.
 */
namespace WelriNix.Maui.Student.Services.Api;

/// <summary>
/// The node is recursive because Children holds further levels of the same type, so walking the
/// whole tree needs recursion or a stack. ParentId is a separate nullable Guid, and nothing here
/// checks it against the node's actual position.
/// </summary>
public class CourseLevelTreeDto
{
    public Guid Id { get; set; }
    public Guid? ParentId { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int SortOrder { get; set; }
    public bool? IsActive { get; set; }
    public Guid? TenantId { get; set; }
    public List<CourseLevelTreeDto> Children { get; set; } = new();
    public List<SubjectTreeDto> Subjects { get; set; } = new();
    public List<ContentTreeDto> Contents { get; set; } = new();
    public string? Color { get; set; }
    public string? ImageUrl { get; set; }
}

public class SubjectTreeDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int SortOrder { get; set; }
    public bool? IsActive { get; set; }
    public Guid? TenantId { get; set; }
    public List<TopicTreeDto> Topics { get; set; } = new();
    public List<ContentTreeDto> Contents { get; set; } = new();
    public int TopicCount { get; set; }
    public string? Color { get; set; }
    public string? ImageUrl { get; set; }
}

public class TopicTreeDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public Guid? TenantId { get; set; }
    public List<ContentTreeDto> Contents { get; set; } = new();
    public string? Color { get; set; }
    public string? ImageUrl { get; set; }
}

/// <summary>
/// CourseLevelIds, SubjectIds and TopicIds list every node this item belongs to, so the same
/// content can appear under more than one branch. ContentType is an int here, not the string used
/// in StudentCourseContentDto.
/// </summary>
public class ContentTreeDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public int ContentType { get; set; }
    public string? PreviewImageUrl { get; set; }
    public TimeSpan? Duration { get; set; }
    public DateTimeOffset? PublishedOn { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public string? PublisherName { get; set; }
    public List<string> Tags { get; set; } = new();
    public string? ProcessingStatus { get; set; }
    public string? DescriptionText { get; set; }
    public int ViewsCount { get; set; }
    public int LikesCount { get; set; }
    public List<Guid> CourseLevelIds { get; set; } = new();
    public List<Guid> SubjectIds { get; set; } = new();
    public List<Guid> TopicIds { get; set; } = new();
}

/// <summary>
/// Data is nullable even when Success is true, because nothing here ties the two together.
/// </summary>
public class CourseLevelTreeEnvelope
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<CourseLevelTreeDto>? Data { get; set; }
}
