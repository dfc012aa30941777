/*
 * Draws an icon whose tint, set through a bindable property, is copied onto the stroke of its body
 * and onto the colors of its header bar and both rings each time the value changes.
 */
namespace WelriNix.Maui.Student.Components.Shared;

public partial class ScheduleIcon : Microsoft.Maui.Controls.ContentView, ITintableIcon
{
    public static readonly Microsoft.Maui.Controls.BindableProperty TintColorProperty =
	    Microsoft.Maui.Controls.BindableProperty.Create(
		    "TintColor",
		    typeof(Microsoft.Maui.Graphics.Color),
		    typeof(ScheduleIcon),
		    default(Microsoft.Maui.Graphics.Color),
		    Microsoft.Maui.Controls.BindingMode.OneWay, null,
		    OnTintColorChanged);

    public Microsoft.Maui.Graphics.Color TintColor
    {
	    get => (Microsoft.Maui.Graphics.Color)GetValue(TintColorProperty);
	    set => SetValue(TintColorProperty, value);
    }

    public ScheduleIcon() => InitializeComponent();

    private static void OnTintColorChanged(Microsoft.Maui.Controls.BindableObject bindable, object oldValue, object newValue)
    {
	    var icon = (ScheduleIcon)bindable;
	    var color = icon.TintColor;
	    // The default is null, so clearing the tint returns early and the parts keep their last
	    // applied colors.
	    if (color is null)
		    return;
	    icon.Body.Stroke = color;
	    icon.HeaderBar.Color = color;
	    icon.RingLeft.Color = color;
	    icon.RingRight.Color = color;
    }
}
