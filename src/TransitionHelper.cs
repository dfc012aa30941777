using Microsoft.Maui.Controls;

namespace WelriNix.Maui.Student;

/// <summary>
/// Simple fade transitions for state swaps. Long enough to register, short enough to stay snappy.
/// </summary>
public static class TransitionHelper
{
    /// <summary>
    /// Fade-out is shorter than fade-in, so the old state leaves quickly and the new one settles
    /// in.
    /// </summary>
    private const uint FadeOutMs = 120;
    private const uint FadeInMs = 160;

    /// <summary>
    /// Fades out the current content, swaps it for the new content, fades in.
    /// Safe to call when host.Content is null (first render).
    /// </summary>
    public static async Task SetContentAnimatedAsync(ContentView host, View newContent)
    {
        // Returns early if the same view is set again, which would otherwise fade it out and back
        // in.
        if (host.Content == newContent) return;

        if (host.Content != null)
            await host.Content.FadeTo(0, FadeOutMs, Easing.CubicOut);

        host.Content = newContent;
        // Set after assignment so the new view starts hidden before fading in rather than flashing
        // at full opacity.
        newContent.Opacity = 0;
        await newContent.FadeTo(1, FadeInMs, Easing.CubicIn);
    }

    /// <summary>
    /// Swaps two sibling views with an animation between them.
    /// The "from" view is faded out and hidden if visible; the "to" view turns visible at the end.
    /// </summary>
    public static async Task SwapVisibleAsync(View from, View to)
    {
        if (from.IsVisible)
        {
            await from.FadeTo(0, FadeOutMs, Easing.CubicOut);
            from.IsVisible = false;
            // Restores opacity after hiding, so a later plain IsVisible = true shows the view
            // instead of an invisible one.
            from.Opacity = 1;
        }

        to.Opacity = 0;
        to.IsVisible = true;
        await to.FadeTo(1, FadeInMs, Easing.CubicIn);
    }

    /// <summary>
    /// Fades out the view currently visible in allStates and fades in toShow, hiding all others first.
    /// </summary>
    public static async Task ShowOnlyAnimatedAsync(View toShow, params View[] allStates)
    {
        // Array.Find returns only the first other visible view; any further visible views are
        // hidden without a fade.
        var currentlyVisible = Array.Find(allStates, v => v.IsVisible && v != toShow);
        if (currentlyVisible is not null)
        {
            await currentlyVisible.FadeTo(0, FadeOutMs, Easing.CubicOut);
            currentlyVisible.IsVisible = false;
            currentlyVisible.Opacity = 1;
        }

        foreach (var v in allStates)
            if (v != toShow) v.IsVisible = false;

        // If toShow is already visible it is left as is, so calling again for the same state does
        // not flicker.
        if (!toShow.IsVisible)
        {
            toShow.Opacity = 0;
            toShow.IsVisible = true;
            await toShow.FadeTo(1, FadeInMs, Easing.CubicIn);
        }
    }
}
