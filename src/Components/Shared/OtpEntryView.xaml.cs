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
    /// give "12"; the result can be shorter than six.
    /// </summary>
    public string Code => string.Concat(_boxes.Select(b => (b.Text ?? string.Empty).Trim()));

    public void Clear()
    {
        // TextChanged still fires for every box emptied here, so the flag stays true until all six
        // are cleared.
        _suppress = true;
        foreach (var b in _boxes) b.Text = string.Empty;
        _suppress = false;
    }

    public void FocusFirst() => _boxes[0].Focus();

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
