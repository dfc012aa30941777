/*
 * Shows an icon view whose bindable tint color, once changed, is copied onto three shapes from its
 * markup: the stroke of Body and the colors of LidLine and RibbonLine.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace WelriNix.Maui.Student.Components.Shared;

public partial class CoursesIcon : ContentView, ITintableIcon
{
    /// <summary>
    /// The default is null, so the shapes keep their markup colors until a tint is set.
    /// </summary>
    public static readonly BindableProperty TintColorProperty =
        BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(CoursesIcon), defaultValue: default(Color),
            defaultBindingMode: BindingMode.OneWay, propertyChanged: OnTintColorChanged);

    public Color TintColor
    {
        get => (Color)GetValue(TintColorProperty);
        set => SetValue(TintColorProperty, value);
    }

    public CoursesIcon()
    {
        InitializeComponent();
    }

    private static void OnTintColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var icon = (CoursesIcon)bindable;
        var color = icon.TintColor;
        // Setting the tint back to null leaves the last applied color on the shapes.
        if (color is null) return;
        icon.Body.Stroke = color;
        icon.LidLine.Color = color;
        icon.RibbonLine.Color = color;
    }
}
