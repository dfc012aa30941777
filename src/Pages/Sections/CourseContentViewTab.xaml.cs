/*
 * A two-option selector that lets the student choose between section-grouped and
 * classification-grouped course content, restyling the options to match. On construction it shows
 * the mode held in CourseViewPreferences. Each tap writes the new mode there and then restyles the
 * view.
 */
using WelriNix.Maui.Student.Services.Settings;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class CourseContentViewTab : ContentView
{
    public CourseContentViewTab()
    {
        InitializeComponent();
        // This must run after InitializeComponent, because the named option elements it restyles
        // are created there.
        ApplySelection(CourseViewPreferences.ContentView);
    }

    void OnSectionOptionTapped(object sender, TappedEventArgs e)
    {
        // The preference is assigned before restyling, so the stored mode and the highlighted
        // option agree.
        CourseViewPreferences.ContentView = ContentViewMode.Section;
        ApplySelection(ContentViewMode.Section);
    }

    void OnTreeOptionTapped(object sender, TappedEventArgs e)
    {
        CourseViewPreferences.ContentView = ContentViewMode.CourseLevelTree;
        ApplySelection(ContentViewMode.CourseLevelTree);
    }

    void ApplySelection(ContentViewMode mode)
    {
        // Colours are read from app resources on every call, so the keys WelsatroWhite, WelsatroGold and
        // WelsatroInk must exist in Application.Current.Resources or the lookup throws.
        var selected = (Color)Application.Current!.Resources["WelsatroWhite"];
        var gold     = (Color)Application.Current!.Resources["WelsatroGold"];
        var ink      = (Color)Application.Current!.Resources["WelsatroInk"];

        // Any mode other than Section, not only CourseLevelTree, marks the tree option as
        // selected.
        var sectionSelected = mode == ContentViewMode.Section;

        // Exactly one option gets the highlight background; the other is cleared to transparent.
        SectionOption.BackgroundColor = sectionSelected ? selected : Colors.Transparent;
        TreeOption.BackgroundColor    = sectionSelected ? Colors.Transparent : selected;

        SectionOptionTitle.TextColor = sectionSelected ? gold : ink;
        TreeOptionTitle.TextColor    = sectionSelected ? ink : gold;

        ContentViewHint.Text = sectionSelected
            ? "Content is grouped by the sections set up for the course."
            : "Content is grouped by its subject and topic classification.";
    }
}
