/*
 * Shows an icon with a bindable tint color; each non-null tint change is copied onto the strokes
 * of the Headband, EarLeft and EarRight elements.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace WelriNix.Maui.Student.Components.Shared;

public partial class SupportIcon : ContentView, ITintableIcon
{
    public static readonly BindableProperty TintColorProperty =
        BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(SupportIcon),
            propertyChanged: OnTintColorChanged);

    public Color? TintColor
    {
        get => (Color?)GetValue(TintColorProperty);
        set => SetValue(TintColorProperty, value);
    }

    public SupportIcon() => InitializeComponent();

    private static void OnTintColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var self = (SupportIcon)bindable;
        // A null tint returns early, so clearing the tint leaves the last applied color on all
        // three strokes.
        if (self.TintColor is not { } color) return;
        self.Headband.Stroke = color;
        self.EarLeft.Stroke  = color;
        self.EarRight.Stroke = color;
    }
}
