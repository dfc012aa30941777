/*
 * Code-behind for a MAUI content view whose visuals come from its paired XAML.
 */
namespace WelriNix.Maui.Student.Components.Shared;

public partial class BookIcon : ContentView
{
    /// <summary>
    /// InitializeComponent loads the XAML content; without it the view stays empty.
    /// </summary>
    public BookIcon() => InitializeComponent();
}
