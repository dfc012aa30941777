namespace WelriNix.Maui.Student.Components.Shared;

/// <summary>
/// Marker interface for icon components that accept an override tint.
/// </summary>
public interface ITintableIcon
{
    /// <summary>
    /// Components implementing this let a parent override their colour.
    /// </summary>
    Microsoft.Maui.Graphics.Color TintColor { get; set; }
}
