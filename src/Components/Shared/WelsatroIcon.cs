/*
 * Shows one icon as a text glyph in an inner label by looking Name up in a fixed table. A change
 * to Name, IconSize or IconColor runs Refresh, which rewrites the label's text, font size and
 * colour together. The constructor also calls Refresh, so the default size is applied before any
 * property is set.
 */
namespace WelriNix.Maui.Student.Components.Shared;

/// <summary>
/// Draws the icon named by Name as a unicode glyph: CheckCircle, CircleAlert or ArrowUpDown. An
/// unknown or missing name draws nothing.
/// </summary>
public class WelsatroIcon : ContentView
{
    /// <summary>
    /// Keys use the default comparer and so match case-sensitively: "checkcircle" finds no entry
    /// and draws nothing.
    /// </summary>
    private static readonly Dictionary<string, string> Glyphs = new()
    {
        ["CheckCircle"] = "\u2714",
        ["CircleAlert"] = "\u26A0",
        ["ArrowUpDown"] = "\u2195",
    };

    public static readonly BindableProperty NameProperty = BindableProperty.Create(
        nameof(Name), typeof(string), typeof(WelsatroIcon), null, propertyChanged: OnIconChanged);

    /// <summary>
    /// The default of 16 reaches the label only through the constructor's Refresh call, because
    /// setting a default does not raise propertyChanged.
    /// </summary>
    public static readonly BindableProperty IconSizeProperty = BindableProperty.Create(
        nameof(IconSize), typeof(double), typeof(WelsatroIcon), 16d, propertyChanged: OnIconChanged);

    /// <summary>
    /// Null leaves the glyph in the label's default text colour.
    /// </summary>
    public static readonly BindableProperty IconColorProperty = BindableProperty.Create(
        nameof(IconColor), typeof(Color), typeof(WelsatroIcon), null, propertyChanged: OnIconChanged);

    private readonly Label _glyph = new()
    {
        HorizontalTextAlignment = TextAlignment.Center,
        VerticalTextAlignment = TextAlignment.Center
    };

    public string? Name
    {
        get => (string?)GetValue(NameProperty);
        set => SetValue(NameProperty, value);
    }

    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public Color? IconColor
    {
        get => (Color?)GetValue(IconColorProperty);
        set => SetValue(IconColorProperty, value);
    }

    public WelsatroIcon()
    {
        Content = _glyph;
        Refresh();
    }

    /// <summary>
    /// All three properties share this callback, and it rebuilds every label setting whichever
    /// property changed.
    /// </summary>
    private static void OnIconChanged(BindableObject bindable, object? oldValue, object? newValue) =>
        ((WelsatroIcon)bindable).Refresh();

    private void Refresh()
    {
        // The null check runs first because TryGetValue throws on a null key.
        _glyph.Text = Name is not null && Glyphs.TryGetValue(Name, out var glyph) ? glyph : string.Empty;
        _glyph.FontSize = IconSize;
        _glyph.TextColor = IconColor;
    }
}
