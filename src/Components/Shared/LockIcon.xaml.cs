namespace WelriNix.Maui.Student.Components.Shared;

/// <summary>
/// Closed-padlock indicator for "locked" containers.
/// </summary>
public partial class LockIcon : ContentView
{
    /// <summary>
    /// Static drawing with no bindable state, so only the XAML is loaded.
    /// </summary>
    public LockIcon() => InitializeComponent();
}
