using Microsoft.Maui.Controls.Shapes;

namespace WelriNix.Maui.Student.Components.Shared;

public partial class SearchIcon : ContentView
{
    public SearchIcon()
    {
        // Throws if the WelsatroGray500 resource isn't reachable when this runs.
        InitializeComponent();
    }
}
