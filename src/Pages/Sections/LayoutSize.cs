/*
 * Declares five layout size tiers, from Compact (value 0) up to XLarge (value 4).
 */
namespace WelriNix.Maui.Student.Pages.Sections;

internal enum LayoutSize
{
    Compact,
    Medium,
    Expanded,
    Large,
    XLarge,
}
