/*
 * Builds the dashboard's code-made views: a tappable continue-learning card for one course, the
 * exam-performance summary that fills XAML labels and a drawn ring, and a loading skeleton whose
 * grid shapes depend on the current `_size`. Every color is read from
 * `Application.Current.Resources` by key when a view is built and cast to `Color`. `ShowOnly`
 * switches visibility between the skeleton, the error view and the main scroll content. The static
 * helpers `BuildProgressBar`, `BuildSkeletonBlock`, `GetCourseInitial` and `AddPointerOverState`
 * only build or style the views they are given.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class DashboardSection : ContentView
{
    /// <summary>
    /// Builds a new card from the DTO as a two-column grid, with an auto-width thumbnail on the
    /// left and a text column that takes the remaining width. Tapping the card raises
    /// `OnOpenCoursesTapped`.
    /// </summary>
    private View BuildContinueLearningCard(DashboardCourseProgressDto course)
    {
        Color inkColor    = (Color)Application.Current.Resources["WelsatroInk"];
        Color mutedColor  = (Color)Application.Current.Resources["WelsatroGray500"];
        Color goldColor   = (Color)Application.Current.Resources["WelsatroGold"];
        Color whiteColor  = (Color)Application.Current.Resources["WelsatroWhite"];

        var card = new Border
        {
            StrokeShape     = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Stroke          = (Color)Application.Current.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = whiteColor,
            Padding         = 14,
        };

        var tap = new TapGestureRecognizer();
        tap.Tapped += OnOpenCoursesTapped;
        card.GestureRecognizers.Add(tap);
        // The background is driven by visual states. The Normal state repeats `whiteColor`, so
        // leaving hover restores the card's own background.
        AddPointerOverState(card, whiteColor, (Color)Application.Current.Resources["WelsatroGray100"]);

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 12,
        };

        // Thumbnail square (initial fallback when no thumbnail)
        double thumbSize = _size == LayoutSize.Compact ? 52 : 56;
        var thumbHost = new Border
        {
            StrokeShape     = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Stroke          = Colors.Transparent,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroInk"],
            WidthRequest    = thumbSize,
            HeightRequest   = thumbSize,
            Padding         = 0,
            VerticalOptions = LayoutOptions.Start,
        };

        // A blank or whitespace-only URL counts as missing; the thumbnail then shows the course
        // initial in white on the ink background.
        if (!string.IsNullOrWhiteSpace(course.ThumbnailUrl))
        {
            thumbHost.Content = new Image
            {
                Source       = course.ThumbnailUrl,
                Aspect       = Aspect.AspectFill,
                WidthRequest = thumbSize,
                HeightRequest = thumbSize,
            };
        }
        else
        {
            thumbHost.Content = new Label
            {
                Text              = GetCourseInitial(course.CourseTitle),
                FontSize          = 20,
                FontAttributes    = FontAttributes.Bold,
                TextColor         = Colors.White,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions   = LayoutOptions.Center,
            };
        }
        Grid.SetColumn(thumbHost, 0);
        grid.Children.Add(thumbHost);

        // Text column
        var textStack = new VerticalStackLayout { Spacing = 6 };

        // A null title shows "Course". Long titles wrap to two lines at most and are then
        // truncated at the tail.
        textStack.Children.Add(new Label
        {
            Text          = course.CourseTitle ?? "Course",
            FontSize      = ResponsiveLayout.Font(14, _size),
            FontAttributes= FontAttributes.Bold,
            TextColor     = inkColor,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines      = 2,
        });

        // The meta parts are joined with " · ". For example, subtitle "Algebra" with an access
        // three hours ago gives "Algebra · Last watched 3 hour(s) ago". If neither part is
        // present, the label is left out entirely.
        var metaParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(course.Subtitle))
            metaParts.Add(course.Subtitle);
        if (course.LastAccessedAt is DateTimeOffset accessed)
            metaParts.Add("Last watched " + FormatRelativeTime(accessed));

        if (metaParts.Count > 0)
        {
            textStack.Children.Add(new Label
            {
                Text          = string.Join(" · ", metaParts),
                FontSize      = ResponsiveLayout.Font(11, _size),
                TextColor     = mutedColor,
                LineBreakMode = LineBreakMode.WordWrap,
            });
        }

        // A null progress value counts as 0, and values outside 0–100 are clamped, so 130 becomes
        // 100. The same `pct` feeds the bar, the label and the screen-reader description, so all
        // three agree.
        int pct = Math.Clamp(course.ProgressPercent ?? 0, 0, 100);
        textStack.Children.Add(BuildProgressBar(pct / 100.0, goldColor));
        textStack.Children.Add(new Label
        {
            Text           = $"{pct}% complete",
            FontSize       = ResponsiveLayout.Font(11, _size),
            FontAttributes = FontAttributes.Bold,
            TextColor      = goldColor,
        });

        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        card.Content = grid;
        SemanticProperties.SetDescription(card, $"{course.CourseTitle ?? "Course"}, {pct} percent complete");
        return card;
    }

    /// <summary>
    /// Draws the fill by splitting a grid into two star columns weighted `fraction` and `1 -
    /// fraction`. Only the first column holds the `BoxView`, so 0.4 shows 40% in the fill color
    /// over the gray track. Clamping keeps both weights non-negative.
    /// </summary>
    private static View BuildProgressBar(double fraction, Color fillColor)
    {
        fraction = Math.Clamp(fraction, 0, 1);

        var grid = new Grid
        {
            HeightRequest = 6,
            ColumnSpacing = 0,
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(fraction, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1 - fraction, GridUnitType.Star)),
            },
        };

        var fill = new BoxView { Color = fillColor };
        Grid.SetColumn(fill, 0);
        grid.Children.Add(fill);

        return new Border
        {
            StrokeShape     = new RoundRectangle { CornerRadius = new CornerRadius(3) },
            Stroke          = Colors.Transparent,
            StrokeThickness = 0,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroGray100"],
            Padding         = 0,
            HeightRequest   = 6,
            Content         = grid,
        };
    }

    /// <summary>
    /// Null or blank titles return "?". Otherwise the first character after trimming is upper-cased
    /// invariantly, so "  physics" gives "P". The earlier blank check guarantees the trimmed string
    /// is non-empty for the slice.
    /// </summary>
    private static string GetCourseInitial(string? courseTitle)
    {
        if (string.IsNullOrWhiteSpace(courseTitle))
            return "?";
        return courseTitle.Trim()[..1].ToUpperInvariant();
    }

    /// <summary>
    /// Null counts are shown as 0, and the average is clamped to 0–100 before it reaches the label,
    /// the ring and the description.
    /// </summary>
    private void ApplyExamPerformance(StudentDashboardDto dashboard)
    {
        int pct = Math.Clamp(dashboard.AvgExamScorePct ?? 0, 0, 100);
        ExamAveragePercentLabel.Text = $"{pct}%";
        ExamsTakenLabel.Text = (dashboard.ExamsTaken ?? 0).ToString();
        ExamsPassedLabel.Text = (dashboard.ExamsPassed ?? 0).ToString();

        _examRing.Percent = pct;
        _examRing.TrackColor = (Color)Application.Current.Resources["WelsatroGray100"];
        _examRing.ProgressColor = (Color)Application.Current.Resources["WelsatroGold"];
        // Asks `ExamRingView` to redraw, so the new percent and colors set on `_examRing` appear.
        ExamRingView.Invalidate();

        SemanticProperties.SetDescription(ExamRingHost,
            $"Average exam score {pct} percent. {dashboard.ExamsTaken ?? 0} exams taken, {dashboard.ExamsPassed ?? 0} passed.");
    }

    /// <summary>
    /// Measures against local now. Under an hour, minutes are floored but never shown below 1, so
    /// 20 seconds reads "1 minute(s) ago". A span of 90 minutes gives "1 hour(s) ago", and 50 hours
    /// gives "2 day(s) ago". A future timestamp has a negative span and also reads "1 minute(s)
    /// ago".
    /// </summary>
    private static string FormatRelativeTime(DateTimeOffset timestamp)
    {
        var ago = DateTimeOffset.Now - timestamp;
        if (ago.TotalMinutes < 60) return $"{Math.Max(1, (int)ago.TotalMinutes)} minute(s) ago";
        if (ago.TotalHours   < 24) return $"{(int)ago.TotalHours} hour(s) ago";
        return $"{(int)ago.TotalDays} day(s) ago";
    }

    private void BuildSkeleton()
    {
        // Clearing first means a repeated call replaces the placeholders instead of appending a
        // second set.
        SkeletonStack.Children.Clear();
        int statCols = ResponsiveLayout.StatColumns(_size);
        double spacing = ResponsiveLayout.Spacing(_size);

        // Stat strip placeholder
        var statPlaceholder = new Grid
        {
            ColumnSpacing = spacing,
            RowSpacing    = spacing,
        };
        for (int c = 0; c < statCols; c++)
            statPlaceholder.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // Four stat placeholders are laid out row by row. With 3 columns, ceil(4/3) gives 2 rows,
        // and block index 3 lands in row 1, column 0.
        int statRows = (int)Math.Ceiling(4.0 / statCols);
        for (int r = 0; r < statRows; r++)
            statPlaceholder.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (int i = 0; i < 4; i++)
        {
            var block = BuildSkeletonBlock(height: 116);
            Grid.SetColumn(block, i % statCols);
            Grid.SetRow(block, i / statCols);
            statPlaceholder.Children.Add(block);
        }

        SkeletonStack.Children.Add(statPlaceholder);

        // Header placeholder
        SkeletonStack.Children.Add(BuildSkeletonBlock(height: 22, widthFraction: 0.34));
        SkeletonStack.Children.Add(BuildSkeletonBlock(height: 76));

        SkeletonStack.Children.Add(BuildSkeletonBlock(height: 22, widthFraction: 0.28));
        // Compact and Medium get one exam placeholder column, and every other size gets two. All
        // blocks sit in a single row, each 190 high.
        int cols = _size switch
        {
            LayoutSize.Compact or LayoutSize.Medium => 1,
            _ => 2,
        };
        var examPlaceholder = new Grid { ColumnSpacing = spacing, RowSpacing = spacing };
        for (int c = 0; c < cols; c++)
            examPlaceholder.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        examPlaceholder.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int c = 0; c < cols; c++)
        {
            var block = BuildSkeletonBlock(height: 190);
            Grid.SetColumn(block, c);
            examPlaceholder.Children.Add(block);
        }
        SkeletonStack.Children.Add(examPlaceholder);
    }

    /// <summary>
    /// A `widthFraction` below 1 makes a start-aligned block 220 × fraction wide, so 0.34 gives
    /// 74.8. A fraction of 1 or more fills the width, with `WidthRequest` -1 meaning no explicit
    /// width.
    /// </summary>
    private static View BuildSkeletonBlock(double height, double widthFraction = 1)
    {
        return new Border
        {
            StrokeShape     = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Stroke          = (Color)Application.Current.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroGray100"],
            Padding         = 0,
            HeightRequest   = height,
            HorizontalOptions = widthFraction >= 1 ? LayoutOptions.Fill : LayoutOptions.Start,
            WidthRequest    = widthFraction >= 1 ? -1 : 220 * widthFraction,
        };
    }

    /// <summary>
    /// Replaces the element's visual state groups with one CommonStates group whose Normal and
    /// PointerOver states set the background color. Any groups set on the element earlier are
    /// overwritten.
    /// </summary>
    private static void AddPointerOverState(VisualElement element, Color normal, Color hover)
    {
        var group = new VisualStateGroup { Name = "CommonStates" };
        var normalState = new VisualState { Name = "Normal" };
        normalState.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = normal });
        var hoverState = new VisualState { Name = "PointerOver" };
        hoverState.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = hover });
        group.States.Add(normalState);
        group.States.Add(hoverState);
        VisualStateManager.SetVisualStateGroups(element, new VisualStateGroupList { group });
    }

    /// <summary>
    /// Shows the skeleton or the error view only when that exact instance is passed. Null hides
    /// both and shows the scroll content. Any other view hides all three.
    /// </summary>
    private void ShowOnly(View? extra)
    {
        SkeletonView.IsVisible = extra is not null && ReferenceEquals(extra, SkeletonView);
        ErrorView.IsVisible    = extra is not null && ReferenceEquals(extra, ErrorView);
        RootScrollView.IsVisible = extra is null;
    }
}
