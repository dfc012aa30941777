/*
 * A generic page wrapper holding one page's items and optional paging counts; Items has no
 * initializer and may be null.
 */
namespace WelriNix.Maui.Student.Services.Api;

public class PagedResult<T>
{
    public List<T> Items { get; set; }

    public int? TotalCount { get; set; }

    public int? Page { get; set; }

    public int? PageSize { get; set; }

    public int? TotalPages { get; set; }
}
