/*
 * Gives this partial view one fixed, shared, read-only list of four gender choices.
 */
using WelriNix.Maui.Student.Services;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class SettingsProfileTab : ContentView
{
    private static readonly string[] GenderOptions = { "Unspecified", "Male", "Female", "Other" };
}
