using Microsoft.Maui.Controls;

namespace WelriNix.Maui.Student.Components.Shared;

public partial class MailIcon : ContentView
{
    /// <summary>
    /// Builds the fixed 18x14 envelope; WelsatroGray500 must exist as a static resource.
    /// </summary>
    public MailIcon()
    {
        InitializeComponent();
    }
}
