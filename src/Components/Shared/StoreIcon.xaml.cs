/*
 * Recolours the icon: setting the bindable TintColor to a non-null colour copies it onto the
 * Stroke of the Awning and Body elements declared in the markup.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
namespace WelriNix.Maui.Student.Components.Shared;
public partial class StoreIcon:ContentView, ITintableIcon
{
	/// <summary>
	/// The change callback runs after the new value is stored, so the handler reads it back through
	/// TintColor.
	/// </summary>
	public static readonly BindableProperty TintColorProperty = BindableProperty.Create("TintColor", typeof(Color), typeof(StoreIcon), null, BindingMode.TwoWay, null, OnTintColorChanged);

	public Color TintColor
	{
		get => (Color)GetValue(TintColorProperty);
		set => SetValue(TintColorProperty, value);
	}

	public StoreIcon()
	{
		InitializeComponent();
	}

	private static void OnTintColorChanged(BindableObject bindable, object? oldValue, object? newValue)
	{
		var icon = (StoreIcon)bindable;
		var c = icon.TintColor;
		// A null tint leaves both strokes at their previous colour.
		if (c == null) return;
		icon.Awning.Stroke = c;
		icon.Body.Stroke = c;
	}
}
