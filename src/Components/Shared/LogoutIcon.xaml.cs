using Microsoft.Maui.Controls;

namespace WelriNix.Maui.Student.Components.Shared;

public partial class LogoutIcon : ContentView
{
    /// <summary>
    /// Builds the fixed 14x14 door-and-arrow paths; WelsatroWhite must exist as a static resource.
    /// </summary>
    public LogoutIcon()
    {
        InitializeComponent();
    }
}
