/*
 * Recolors the outline stroke and two line colors of its XAML-defined shapes whenever the bindable
 * TintColor changes, so one tint value drives all three elements.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace WelriNix.Maui.Student.Components.Shared;

public partial class PurchaseHistoryIcon : ContentView, ITintableIcon
{
    public static readonly BindableProperty TintColorProperty = BindableProperty.Create(
        nameof(TintColor), typeof(Color), typeof(PurchaseHistoryIcon), null,
        propertyChanged: OnTintColorChanged);

    public Color TintColor
    {
        get => (Color)GetValue(TintColorProperty);
        set => SetValue(TintColorProperty, value);
    }

    public PurchaseHistoryIcon()
    {
        InitializeComponent();
    }

    private static void OnTintColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PurchaseHistoryIcon icon) return;
        var color = icon.TintColor;
        // A null tint, which is the default, leaves the colors set in XAML untouched.
        if (color == null) return;

        // These named elements exist only after InitializeComponent has run.
        icon.ReceiptOutline.Stroke = color;
        icon.RLine1.Color = color;
        icon.RLine2.Color = color;
    }
}
