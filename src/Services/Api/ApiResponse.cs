/*
 * Generic result envelope: a success flag, an optional message and error list, and Data of type T,
 * which may be null.
 */
namespace WelriNix.Maui.Student.Services.Api;

public class ApiResponse<T>
{
    public bool Success { get; set; }

    public string? Message { get; set; }

    public T? Data { get; set; }

    public List<string>? Errors { get; set; }
}
