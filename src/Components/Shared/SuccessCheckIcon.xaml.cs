using System.Runtime.CompilerServices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace WelriNix.Maui.Student.Components.Shared;

/// <summary>
/// White checkmark inside a green circle. Visible regardless of theme background
/// since the circle carries its own colour.
/// </summary>
public partial class SuccessCheckIcon : ContentView
{
	/// <summary>
	/// The green fill and white stroke are fixed in XAML, so there is no colour property to bind or
	/// set.
	/// </summary>
	public SuccessCheckIcon()
	{
		InitializeComponent();
	}
}
