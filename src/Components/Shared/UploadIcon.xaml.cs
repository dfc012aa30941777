/*
 * An icon view with no logic beyond loading its XAML-defined content.
 */
namespace WelriNix.Maui.Student.Components.Shared;

public partial class UploadIcon : ContentView
{
    public UploadIcon() => InitializeComponent();
}
