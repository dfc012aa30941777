/*
 * Exposes a bindable tint color for a settings glyph and copies it onto shapes named in the
 * markup. Each TintColor change runs OnTintColorChanged, which sets the ring and four tick strokes
 * and the dot fill.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace WelriNix.Maui.Student.Components.Shared;

public partial class SettingsIcon : ITintableIcon
{
    public SettingsIcon()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The default is null, so the shapes keep their markup colors until a tint is assigned.
    /// </summary>
    public static readonly BindableProperty TintColorProperty =
        BindableProperty.Create(
            nameof(TintColor),
            typeof(Color),
            typeof(SettingsIcon),
            null,
            BindingMode.OneWay,
            propertyChanged: OnTintColorChanged);

    public Color TintColor
    {
        get => (Color)GetValue(TintColorProperty);
        set => SetValue(TintColorProperty, value);
    }

    private static void OnTintColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var icon = (SettingsIcon)bindable;
        var c = icon.TintColor;
        // A null tint returns early, so the previously applied color stays on every shape.
        if (c is null) return;
        icon.OuterRing.Stroke = c;
        icon.InnerDot.Fill = c;
        icon.TickTop.Stroke = c;
        icon.TickBottom.Stroke = c;
        icon.TickLeft.Stroke = c;
        icon.TickRight.Stroke = c;
    }
}
