using WelriNix.Maui.Student.Auth;

namespace WelriNix.Maui.Student.Components.Shared;

/// <summary>
/// Feature gate. Wraps any UI in
/// <c>&lt;welsatro:FeatureGate Feature="Curriculum.Core.*"&gt;…&lt;/welsatro:FeatureGate&gt;</c>
/// and the content is shown only when the permission policy
/// enables the requested feature.
/// </summary>
public class FeatureGate : ContentView
{
    public static readonly BindableProperty FeatureProperty =
        BindableProperty.Create(
            nameof(Feature), typeof(string), typeof(FeatureGate),
            defaultValue: string.Empty,
            propertyChanged: OnFeatureChanged);

    public string Feature
    {
        get => (string)GetValue(FeatureProperty);
        set => SetValue(FeatureProperty, value);
    }

    /// <summary>
    /// Visibility is worked out only when Feature changes. If Feature is never set, the callback
    /// never runs and the content stays visible. A later change in the policy is not picked up
    /// until Feature is set again.
    /// </summary>
    private static void OnFeatureChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var self = (FeatureGate)bindable;
        self.IsVisible = PermissionPolicy.IsEnabled(self.Feature);
    }
}
