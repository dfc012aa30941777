using System.Linq;
using Application = Microsoft.Maui.Controls.Application;
using Colors = Microsoft.Maui.Graphics.Colors;
using Color = Microsoft.Maui.Graphics.Color;

namespace WelriNix.Maui.Student.Components.Shared;

/// <summary>
/// 6 haneli OTP giriş kutucukları. Her kutu sayısal klavye kullanır.
/// Yerleşim: her kutu yükseklik 54, aralık 8.
/// </summary>
public partial class OtpEntryView : ContentView
{
    public event EventHandler? Completed;

    /// <summary>
    /// How many of the six boxes are shown and read; boxes past it are hidden.
    /// </summary>
    public static readonly BindableProperty DigitsProperty = BindableProperty.Create(
        nameof(Digits), typeof(int), typeof(OtpEntryView), 6, propertyChanged: OnDigitsChanged);

    public int Digits
    {
        get => (int)GetValue(DigitsProperty);
        set => SetValue(DigitsProperty, value);
    }

    private readonly Entry[] _boxes;
    private readonly Border[] _borders;          // OtpBox — WelsatroBorder / WelsatroGold
    private bool _suppress;

    public OtpEntryView()
    {
        InitializeComponent();
        // Array order must match the column order for Code to read left to right.
        _boxes = new[] { Box0, Box1, Box2, Box3, Box4, Box5 };
        _borders = new[] { BoxBorder0, BoxBorder1, BoxBorder2, BoxBorder3, BoxBorder4, BoxBorder5 };
        for (int i = 0; i < _boxes.Length; i++)
        {
            // Copied to a local so each handler keeps its own border; capturing the loop index
            // would give every handler the same final value.
            var border = _borders[i];
            _boxes[i].TextChanged += OnBoxTextChanged;
            _boxes[i].Focused += (_, _) => Highlight(border, focused: true);
            _boxes[i].Unfocused += (_, _) => Highlight(border, focused: false);
        }
    }

    /// <summary>
    /// A null box counts as empty and spaces are trimmed, so boxes "1", " 2", null and three blanks
    /// give "12"; the result can be shorter than Digits.
    /// </summary>
    public string Code => string.Concat(_boxes.Take(Digits).Select(b => (b.Text ?? string.Empty).Trim()));

    public void Clear()
    {
        // TextChanged still fires for every box emptied here, so the flag stays true until all six
        // are cleared.
        _suppress = true;
        foreach (var b in _boxes) b.Text = string.Empty;
        _suppress = false;
    }

    public void FocusFirst() => _boxes[0].Focus();

    private static void OnDigitsChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (OtpEntryView)bindable;
        for (int i = 0; i < view._borders.Length; i++) view._borders[i].IsVisible = i < view.Digits;
    }

    /// <summary>
    /// Keeps one character a box: text typed or pasted into a box is spread over it and the boxes
    /// after it, then focus moves on. Completed is raised once every shown box is filled.
    /// </summary>
    private void OnBoxTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppress || sender is not Entry box) return;
        var index = Array.IndexOf(_boxes, box);
        var text = e.NewTextValue ?? string.Empty;
        if (text.Length > 1)
        {
            _suppress = true;
            for (int i = 0; i < text.Length && index + i < Digits; i++) _boxes[index + i].Text = text[i].ToString();
            _suppress = false;
            index = Math.Min(index + text.Length, Digits) - 1;
        }

        if (text.Length > 0 && index + 1 < Digits) _boxes[index + 1].Focus();
        if (Code.Length == Digits) Completed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Odaklanan kutuda WelsatroGold çerçeve ve WelsatroActiveBg zemin, diğerlerinde WelsatroBorder ve WelsatroGray100.
    /// </summary>
    private static void Highlight(Border border, bool focused)
    {
        // Throws if there is no current Application, or if a key is missing or not a Color.
        border.Stroke = (Color)Application.Current!.Resources[focused ? "WelsatroGold" : "WelsatroBorder"];
        border.BackgroundColor = (Color)Application.Current!.Resources[focused ? "WelsatroActiveBg" : "WelsatroGray100"];
    }
}
