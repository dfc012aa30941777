/*
 * Builds the item template for the login page's country-code list. Each row is a rounded border
 * with the item's Name on the left and its DialCode in a small badge on the right. Tapping a row
 * is routed to a page handler. Colours and the row style come from LookupStaticResource.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using System.Net.Http;
using WelriNix.Maui.Student.Components.Shared;
using WelriNix.Maui.Student.Components;
using System.Runtime.CompilerServices;

namespace WelriNix.Maui.Student.Pages;

public partial class LoginPage : Microsoft.Maui.Controls.ContentPage
{
	private DataTemplate CreateCountryCodeRowTemplate()
	{
		// The factory runs for each realized item, so every row gets its own views and tap
		// recognizer. The bindings resolve against that item's BindingContext.
		return new DataTemplate(() =>
		{
			var row = new Border
			{
				StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
				Stroke = Brush.Transparent,
				BackgroundColor = Colors.Transparent,
				Padding = new Thickness(10, 9),
				Margin = new Thickness(0, 0, 0, 2)
			};
			// In MAUI, values set directly on the Border take precedence over the style's setters.
			// So the inline Stroke, Padding and Margin stay as set.
			row.SetValue(VisualElement.StyleProperty, LookupStaticResource("CountryRowBorderStyle"));

			var tap = new TapGestureRecognizer();
			// Tapped passes the row Border as sender to the page handler.
			tap.Tapped += OnCountryCodeRowTapped;
			row.GestureRecognizers.Add(tap);

			// The star column takes the width the badge leaves, so a long name is truncated at its
			// tail.
			var grid = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)
				},
				ColumnSpacing = 10
			};

			var nameLabel = new Label();
			Grid.SetColumn(nameLabel, 0);
			nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
			nameLabel.FontSize = 15;
			nameLabel.SetValue(Label.TextColorProperty, LookupStaticResource("WelsatroInk"));
			nameLabel.VerticalOptions = LayoutOptions.Center;
			nameLabel.LineBreakMode = LineBreakMode.TailTruncation;
			grid.Children.Add(nameLabel);

			var dialCodeBadge = new Border();
			Grid.SetColumn(dialCodeBadge, 1);
			dialCodeBadge.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(6) };
			dialCodeBadge.Stroke = Brush.Transparent;
			dialCodeBadge.SetValue(VisualElement.BackgroundColorProperty, LookupStaticResource("WelsatroGray100"));
			dialCodeBadge.Padding = new Thickness(8, 3);
			dialCodeBadge.VerticalOptions = LayoutOptions.Center;

			var dialCodeLabel = new Label();
			dialCodeLabel.SetBinding(Label.TextProperty, new Binding("DialCode"));
			dialCodeLabel.FontSize = 14;
			dialCodeLabel.FontAttributes = FontAttributes.Bold;
			dialCodeLabel.SetValue(Label.TextColorProperty, LookupStaticResource("WelsatroGray500"));
			dialCodeBadge.Content = dialCodeLabel;
			grid.Children.Add(dialCodeBadge);

			row.Content = grid;
			return row;
		});
	}

	/// <summary>
	/// Page resources are checked first, so a page entry shadows an application entry with the same
	/// key. Returns null when neither dictionary has the key.
	/// </summary>
	private object LookupStaticResource(string key)
	{
		if (Resources.TryGetValue(key, out var value))
		{
			return value;
		}
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
		{
			return value;
		}
		return null;
	}
}
