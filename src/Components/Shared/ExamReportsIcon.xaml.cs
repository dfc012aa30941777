/*
 * Shows an icon whose bindable TintColor, once set, repaints the document outline's stroke and the
 * three lines' colors.
 */
namespace WelriNix.Maui.Student.Components.Shared;

using Microsoft.Maui.Graphics;

public partial class ExamReportsIcon : ContentView, ITintableIcon
{
    /// <summary>
    /// The default is null, so the icon keeps its markup colors until a tint is bound or set.
    /// </summary>
    public static readonly BindableProperty TintColorProperty = BindableProperty.Create(
        nameof(TintColor), typeof(Color), typeof(ExamReportsIcon), null,
        BindingMode.OneWay, propertyChanged: OnTintColorChanged);

    public Color TintColor
    {
        get => (Color)GetValue(TintColorProperty);
        set => SetValue(TintColorProperty, value);
    }

    // Outlined document + 3 short text lines.
    public ExamReportsIcon() { InitializeComponent(); }

    static void OnTintColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var icon = (ExamReportsIcon)bindable;
        // Clearing the tint to null returns early, leaving the last applied colors in place.
        var c = icon.TintColor; if (c is null) return;
        icon.DocBody.Stroke = c;
        icon.Line1.Color = c; icon.Line2.Color = c; icon.Line3.Color = c;
    }
}
