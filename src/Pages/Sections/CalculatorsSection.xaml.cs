namespace WelriNix.Maui.Student.Pages.Sections;

public partial class CalculatorsSection : ContentView
{
    /// <summary>
    /// Markup-only view; the heading and note come from the XAML.
    /// </summary>
    public CalculatorsSection()
    {
        // Loads the XAML; WelsatroInk and WelsatroGray500 must be resolvable resources.
        InitializeComponent();
    }
}
