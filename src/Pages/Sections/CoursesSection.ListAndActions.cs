/*
 * Filters the enrolled courses by title as the user types, lays the matches out as cards in a grid
 * sized to the current width, and handles each card's activate and view actions. Search text goes
 * through OnSearchTextChanged into RenderListAsync, which either rebuilds the grid or fills in the
 * empty or error state, and ShowOnlyAsync then switches the visible panel. Activate and view hand
 * off to each other based on the course's bucket. Filtering always starts from _allCourses, so
 * each keystroke searches the full list rather than the previous result.
 */
using Microsoft.Maui;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class CoursesSection : ContentView
{
    // -------- search --------

    private async void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // The clear button appears for any non-empty text, including text that is only spaces.
        SearchClearButton.IsVisible = !string.IsNullOrEmpty(e.NewTextValue);
        var query = e.NewTextValue?.Trim() ?? string.Empty;
        // A query that is empty after trimming reuses _allCourses as-is. Otherwise matching is a
        // case-insensitive substring test on the title, and a null title is treated as empty, so
        // it never matches a real query.
        var filtered = string.IsNullOrEmpty(query)
            ? _allCourses
            : _allCourses.Where(c => (c.CourseTitle ?? string.Empty)
                .Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        await RenderListAsync(filtered);
    }

    // -------- rendering --------

    private async Task RenderListAsync(List<UserCourseAccessDto> courses)
    {
        try
        {
            // Rendering runs on every keystroke, so old cards and row and column definitions are
            // cleared before the grid is rebuilt. The grid is cleared even when the list is empty,
            // so the relayout on resize sees zero tiles and skips.
            CourseGridContainer.Children.Clear();
            CourseGridContainer.ColumnDefinitions.Clear();
            CourseGridContainer.RowDefinitions.Clear();

            if (courses.Count == 0)
            {
                // The message depends on the entry's text, not on the list. Whitespace-only text
                // shows every course, so an empty result then means there are no courses at all.
                if (!string.IsNullOrWhiteSpace(SearchEntry.Text))
                {
                    EmptyTitleLabel.Text = "No matching courses";
                    EmptyBodyLabel.Text = $"Nothing in your courses matches “{SearchEntry.Text.Trim()}”. Try a different search term.";
                }
                else
                {
                    EmptyTitleLabel.Text = "No courses yet";
                    EmptyBodyLabel.Text = "You're not enrolled in anything yet. Browse the catalogue to get started.";
                }

                await ShowOnlyAsync(EmptyStateView);
                return;
            }

            int cols = ResponsiveLayout.CourseColumns(_size);
            // The double division rounds up the row count. For example, 7 courses in 3 columns
            // gives Ceiling(2.33) = 3 rows, and the last row holds one card.
            int rows = (int)Math.Ceiling(courses.Count / (double)cols);
            for (int c = 0; c < cols; c++)
                CourseGridContainer.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            for (int r = 0; r < rows; r++)
                CourseGridContainer.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            for (int i = 0; i < courses.Count; i++)
            {
                var card = new CourseCard(
                    courses[i],
                    onActivate: c => OnActivateCourse(c),
                    onView: c => OnViewCourse(c));
                // Cards fill the grid row by row. With 3 columns, card 4 goes to row 1, column 1.
                Grid.SetRow(card, i / cols);
                Grid.SetColumn(card, i % cols);
                CourseGridContainer.Children.Add(card);
            }

            await ShowOnlyAsync(CourseGridContainer);
        }
        catch (Exception ex)
        {
            // Any failure while rebuilding is logged, and the error panel replaces whatever was
            // showing.
            CrashLogger.Log(ex, "CoursesSection.RenderList");
            ErrorLabel.Text = "Couldn't display your courses. Please try again.";
            await ShowOnlyAsync(ErrorView);
        }
    }

    // -------- activate / view --------

    private async void OnActivateCourse(UserCourseAccessDto course)
    {
        // A course with no CourseId is ignored without any message.
        if (string.IsNullOrWhiteSpace(course.CourseId)) return;

        // Alerts use the first window's page. If there is no page, a blocked course is refused
        // without an alert.
        var page = Application.Current?.Windows[0].Page;

        var blockedReason = CoursesApiService.GetAccessBlockedReason(course);
        if (blockedReason != null)
        {
            if (page != null) await page.DisplayAlert("Course unavailable", blockedReason, "OK");
            return;
        }

        // Courses that are already activated go straight to viewing. OnViewCourse does not send
        // them back here, because their bucket is not NotActivated.
        if (CoursesApiService.Bucket(course) != CourseBucket.NotActivated)
        {
            OnViewCourse(course);
            return;
        }

        // Activation goes ahead only when a page exists to report the outcome.
        if (page == null) return;

        // Activation uses the access record's Id, while the checks above use CourseId. The third
        // returned value is discarded.
        var (ok, message, _) = await _api.ActivateCourseAsync(course.Id);
        if (!ok)
        {
            await page.DisplayAlert("Couldn't activate course", message ?? "Please try again.", "OK");
            return;
        }

        // The list is reloaded before the confirmation alert, so the card shows the new state.
        // After success the course is not opened automatically.
        await LoadCoursesAsync(false);
        await page.DisplayAlert("Course activated", "This course is now active. Tap “View Course” to open the lessons.", "OK");
    }

    private async void OnViewCourse(UserCourseAccessDto course)
    {
        if (string.IsNullOrWhiteSpace(course.CourseId)) return;

        var page = Application.Current?.Windows[0].Page;

        // Disabled / locked / expired / out-of-window courses are refused
        // here before the player opens.
        var blockedReason = CoursesApiService.GetAccessBlockedReason(course);
        if (blockedReason != null)
        {
            if (page != null) await page.DisplayAlert("Course unavailable", blockedReason, "OK");
            return;
        }

        // A course that is not yet activated is sent to activation instead of opening the player.
        if (CoursesApiService.Bucket(course) == CourseBucket.NotActivated)
        {
            OnActivateCourse(course);
            return;
        }

        // The device restriction is checked only after the blocked and activation checks have
        // passed.
        var (restricted, restrictionMessage) = GetDeviceRestriction(course);
        if (restricted)
        {
            if (page != null)
                await page.DisplayAlert("Course restricted", restrictionMessage ?? "This course isn't available on this device.", "OK");
            return;
        }

        // If no navigation stack is available, nothing opens and no message is shown.
        var nav = Application.Current?.Windows[0].Page?.Navigation;
        if (nav != null)
        {
            await nav.PushAsync(new CoursePlayerPage(
                course.CourseId,
                course.CourseTitle,
                course.EnableProctoring,
                course.Id,
                course.WatchtimeType,
                course.WatchTime,
                course.TotalAllowedDurationHours,
                course.DownloadEnabled,
                course.WatchTimeFactor,
                course.AllowCasting,
                course.DeviceLockingType,
                course.OpensType,
                course.Opens,
                course.AccessCount,
                course.WatermarkEnabled,
                course.WatermarkText,
                course.TotalAllowedDurationFormatted,
                course.DownloadLockDeviceId,
                course.DownloadLockDeviceName,
                course.DownloadLockStatus,
                course.ProductId));
        }
    }

    // -------- shared state switcher --------

    private async Task ShowOnlyAsync(View visibleView)
    {
        // All five state panels are passed together with the one to show.
        await TransitionHelper.ShowOnlyAnimatedAsync(visibleView,
            SkeletonGrid, ErrorView, RestrictedView, EmptyStateView, CourseGridContainer);
    }

    // -------- XAML handlers --------

    private void OnBrowseCoursesTapped(object sender, TappedEventArgs e)
    {
    }

    private void OnSearchClearTapped(object sender, TappedEventArgs e)
    {
        // Setting Text fires OnSearchTextChanged, which hides the clear button and re-renders the
        // full list.
        SearchEntry.Text = string.Empty;
        SearchEntry.Focus();
    }

    private void OnRetryTapped(object sender, TappedEventArgs e)
    {
        // The reload is started without being awaited, so the tap handler returns at once.
        _ = LoadCoursesAsync(true);
    }
}
