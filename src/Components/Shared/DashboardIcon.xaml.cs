/*
 * Tints a XAML-defined content view: setting the bindable TintColor runs a change callback that
 * copies the color onto the Stroke of Sq1 through Sq4.
 */
using Microsoft.Maui.Graphics;

namespace WelriNix.Maui.Student.Components.Shared;

public partial class DashboardIcon : ContentView, ITintableIcon
{
    /// <summary>
    /// The default is null, so the callback runs only when a value is actually assigned.
    /// </summary>
    public static readonly BindableProperty TintColorProperty = BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(DashboardIcon), null, BindingMode.OneWay, null, OnTintColorChanged);

    public Color TintColor
    {
        get => (Color)GetValue(TintColorProperty);
        set => SetValue(TintColorProperty, value);
    }

    public DashboardIcon()
    {
        InitializeComponent();
    }

    private static void OnTintColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var icon = (DashboardIcon)bindable;
        var color = icon.TintColor;
        // Clearing TintColor to null leaves the strokes with the last applied color.
        if (color == null) return;

        // Apply the tint color to all four squares
        icon.Sq1.Stroke = color;
        icon.Sq2.Stroke = color;
        icon.Sq3.Stroke = color;
        icon.Sq4.Stroke = color;
    }
}
