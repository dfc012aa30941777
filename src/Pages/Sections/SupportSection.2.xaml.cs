/*
 * Keeps a fixed list of six category labels that belongs to the SupportSection view.
 */
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class SupportSection : ContentView
{
    /// <summary>
    /// One copy is shared by every instance; readonly fixes only the reference, so the elements can
    /// still be reassigned.
    /// </summary>
    private static readonly string[] Categories =
    [
        "Account & Login",
        "Billing & Payments",
        "Course Access",
        "Technical Issue",
        "Exam / Assessment",
        "Other",
    ];
}
