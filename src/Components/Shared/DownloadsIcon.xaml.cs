/*
 * Lets a tint color, set or bound on the icon, recolor the strokes of its arrow and tray paths.
 */
namespace WelriNix.Maui.Student.Components.Shared;

public partial class DownloadsIcon : ContentView, ITintableIcon
{
    public static readonly BindableProperty TintColorProperty =
        BindableProperty.Create(
            nameof(TintColor), typeof(Color), typeof(DownloadsIcon),
            propertyChanged: OnTintColorChanged);

    public Color? TintColor
    {
        get => (Color?)GetValue(TintColorProperty);
        set => SetValue(TintColorProperty, value);
    }

    public DownloadsIcon()
    {
        InitializeComponent();
    }

    private static void OnTintColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var icon = (DownloadsIcon)bindable;
        var color = icon.TintColor;
        // A null tint returns early, so clearing the color leaves both strokes at their previous
        // color.
        if (color is null)
            return;

        // Both paths get the same color so the arrow and tray always match.
        icon.ArrowPath.Stroke = color;
        icon.TrayPath.Stroke = color;
    }
}
