namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// "My Courses" section - shows the courses the user is enrolled in.
/// </summary>
public partial class CoursesSection : ContentView
{
}
