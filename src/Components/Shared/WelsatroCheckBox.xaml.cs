namespace WelriNix.Maui.Student.Components.Shared;

public partial class WelsatroCheckBox : ContentView
{
    public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(
        nameof(IsChecked), typeof(bool), typeof(WelsatroCheckBox), false,
        propertyChanged: OnIsCheckedChanged);

    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    /// <summary>
    /// Caption shown beside the box; an empty caption is hidden, leaving the box alone.
    /// </summary>
    public static readonly BindableProperty TextProperty = BindableProperty.Create(
        nameof(Text), typeof(string), typeof(WelsatroCheckBox), string.Empty,
        propertyChanged: (bindable, _, _) => ((WelsatroCheckBox)bindable).ApplyText());

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// Width and height of the box; the check mark keeps its 18-point drawing.
    /// </summary>
    public static readonly BindableProperty BoxSizeProperty = BindableProperty.Create(
        nameof(BoxSize), typeof(double), typeof(WelsatroCheckBox), 18d,
        propertyChanged: (bindable, _, _) => ((WelsatroCheckBox)bindable).ApplyBoxSize());

    public double BoxSize
    {
        get => (double)GetValue(BoxSizeProperty);
        set => SetValue(BoxSizeProperty, value);
    }

    public WelsatroCheckBox()
    {
        InitializeComponent();

        // The whole view, caption included, takes the tap, not just the border, and each tap
        // flips the bound value, raising the change handler.
        this.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => IsChecked = !IsChecked)
        });
    }

    public void Toggle() => IsChecked = !IsChecked;

    private void ApplyText()
    {
        TextLabel.Text = Text;
        TextLabel.IsVisible = !string.IsNullOrEmpty(Text);
    }

    private void ApplyBoxSize()
    {
        BoxHost.WidthRequest = BoxHost.HeightRequest = BoxSize;
        Box.WidthRequest = Box.HeightRequest = BoxSize;
    }

    private static void OnIsCheckedChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not WelsatroCheckBox box) return;
        
        box.CheckMark.IsVisible = box.IsChecked;
        // These keys must exist in application resources, or the indexer throws when the box is
        // toggled; the colours repeat the XAML's, so they must stay in step.
        box.Box.Stroke = box.IsChecked ? (Color)Application.Current!.Resources["WelsatroGold"] : (Color)Application.Current!.Resources["WelsatroBorder"];
    }
}
