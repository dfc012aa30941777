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

    public WelsatroCheckBox()
    {
        InitializeComponent();

        // The whole 18x18 view takes the tap, not just the border, and each tap flips the bound
        // value, raising the change handler.
        this.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => IsChecked = !IsChecked)
        });
    }

    public void Toggle() => IsChecked = !IsChecked;

    private static void OnIsCheckedChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not WelsatroCheckBox box) return;
        
        box.CheckMark.IsVisible = box.IsChecked;
        // These keys must exist in application resources, or the indexer throws when the box is
        // toggled; the colours repeat the XAML's, so they must stay in step.
        box.Box.Stroke = box.IsChecked ? (Color)Application.Current!.Resources["WelsatroGold"] : (Color)Application.Current!.Resources["WelsatroBorder"];
    }
}
