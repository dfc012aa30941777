/*
 * Exposes a bindable tint color that, whenever set, is pushed onto the stroke, color and fill of
 * the view's named XAML elements.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace WelriNix.Maui.Student.Components.Shared;

public partial class CalculatorsIcon : ContentView, ITintableIcon
{
    /// <summary>
    /// The default is null and each change runs OnTintColorChanged, so the elements keep their XAML
    /// colors until a tint is assigned.
    /// </summary>
    public static readonly BindableProperty TintColorProperty =
        BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(CalculatorsIcon), null,
            BindingMode.OneWay, propertyChanged: OnTintColorChanged);

    public Color TintColor
    {
        get => (Color)GetValue(TintColorProperty);
        set => SetValue(TintColorProperty, value);
    }

    public CalculatorsIcon() => InitializeComponent();

    private static void OnTintColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // A null tint returns early, leaving the previously applied colors in place instead of
        // clearing them.
        if (bindable is not CalculatorsIcon ctrl || ctrl.TintColor is not { } c) return;
        ctrl.Body.Stroke   = c;
        ctrl.Screen.Color  = c;
        ctrl.B1.Fill       = c;
        ctrl.B2.Fill       = c;
        ctrl.B3.Fill       = c;
        ctrl.B4.Fill       = c;
    }
}
