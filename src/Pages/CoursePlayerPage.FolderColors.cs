/*
 * Declares an eight-entry palette of hex accent colors for folders on the course player page, plus
 * a tree node type for folders. Each node carries a title, color fields and an optional image URL,
 * along with nested child folders and its own content items.
 */
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using System.Net.Http;
using System.Web;
using System.Collections.Generic;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage : ContentPage
{
    // Folder accent colors — distinct hues.
    private static readonly string[] FolderColors =
    {
        "#3B82F6", // blue
        "#8B5CF6", // violet
        "#EC4899", // pink
        "#F59E0B", // amber
        "#10B981", // emerald
        "#06B6D4", // cyan
        "#EF4444", // red
        "#6366F1"  // indigo
    };
}

/// <summary>
/// Init-only properties fix each node once its object initializer runs, and both lists default to
/// empty rather than null.
/// </summary>
internal sealed class FolderNode
{
    public string   Title        { get; init; } = "";
    public int      ColorIndex   { get; init; }
    public string?  Color        { get; init; }
    public string?  ImageUrl     { get; init; }
    public List<FolderNode> Children { get; init; } = new();
    public List<StudentCourseContentDto> Contents { get; init; } = new();
}
