/*
 * Toggles an eye icon's slash line from the bindable Open property: the change callback hides the
 * slash when Open is true and shows it when false.
 */
namespace WelriNix.Maui.Student.Components.Shared;

public partial class EyeIcon : ContentView
{
    public static readonly BindableProperty OpenProperty =
        BindableProperty.Create(
            nameof(Open), typeof(bool), typeof(EyeIcon), defaultValue: false,
            propertyChanged: OnOpenChanged);

    public bool Open
    {
        get => (bool)GetValue(OpenProperty);
        set => SetValue(OpenProperty, value);
    }

    public EyeIcon() => InitializeComponent();

    private static void OnOpenChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var self = (EyeIcon)bindable;
        // This runs only when Open changes, so until then the slash keeps the visibility set in
        // the XAML.
        self.SlashLine.IsVisible = !self.Open;
    }
}
