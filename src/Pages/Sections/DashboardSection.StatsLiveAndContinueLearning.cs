/*
 * Builds three dashboard areas in code: the stat card grid, the upcoming live session list and the
 * continue-learning course grid. Each builder clears its container first, so calling it again
 * replaces earlier content instead of appending to it. Layout choices such as column counts,
 * paddings, pill placement and font sizes all read the shared _size field. Cards in both grids are
 * placed by index, at column i % cols and row i / cols, with one Auto row per filled line. Most
 * colors are looked up by key in Application.Current resources and cast to Color, so each named
 * key must be present and hold a Color.
 */
namespace WelriNix.Maui.Student.Pages.Sections;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Services.Api;

/// <summary>
/// Dashboard home. Builds stat cards, continue-learning courses,
/// and the student's upcoming live sessions.
/// </summary>
public partial class DashboardSection : ContentView
{
    /// <summary>
    /// Fills StatCardsGrid with four cards built from the dashboard DTO. Missing numbers show as 0,
    /// and blank trend text becomes null so that no badge is drawn.
    /// </summary>
    private void BuildStatCards(StudentDashboardDto dashboard)
    {
        // Children and both definition lists are cleared so that a rebuild, for example after a
        // size change, does not leave stale rows or stacked duplicate cards.
        StatCardsGrid.Children.Clear();

        // Column/row structure follows ResponsiveLayout.StatColumns.
        StatCardsGrid.ColumnDefinitions.Clear();
        StatCardsGrid.RowDefinitions.Clear();

        // The array order fixes each card's grid position. The exam card falls back to an "N
        // taken" badge when its trend text is blank.
        View[] cards =
        {
            BuildStatCard("C", (Color)Application.Current!.Resources["WelsatroGold"],
                dashboard.ActiveCourses?.ToString() ?? "0",
                "Active Courses",
                NullIfBlank(dashboard.ActiveCoursesTrend)),
            BuildStatCard("T", (Color)Application.Current!.Resources["WelsatroGreenText"],
                FormatHours(dashboard.TotalWatchHours),
                "Total Watch Time",
                NullIfBlank(dashboard.WatchTimeTrend)),
            BuildStatCard("S", Color.FromArgb("#E8791A"),
                dashboard.StreakDays?.ToString() ?? "0",
                "Day Learning Streak",
                NullIfBlank(dashboard.StreakTrend)),
            BuildStatCard("E", Color.FromArgb("#3B82F6"),
                $"{dashboard.AvgExamScorePct ?? 0}%",
                "Avg. Exam Score",
                NullIfBlank(dashboard.ExamScoreTrend) ?? $"{dashboard.ExamsTaken ?? 0} taken"),
        };

        int cols = ResponsiveLayout.StatColumns(_size);
        // Rounds up so a partial last line still gets a row. For example, 4 cards in 3 columns
        // gives 4 / 3.0 = 1.33, which rounds up to 2 rows; 4 cards in 2 columns gives exactly 2.
        int rows = (int)Math.Ceiling(cards.Length / (double)cols);
        for (int c = 0; c < cols; c++)
            StatCardsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (int r = 0; r < rows; r++)
            StatCardsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int i = 0; i < cards.Length; i++)
        {
            // Fills row by row. With 3 columns, card index 3 lands at column 0, row 1.
            Grid.SetColumn(cards[i], i % cols);
            Grid.SetRow(cards[i], i / cols);
            StatCardsGrid.Children.Add(cards[i]);
        }
    }

    /// <summary>
    /// Treats empty or whitespace-only text as null, so the ?? fallbacks and the badge checks see
    /// it as absent.
    /// </summary>
    private static string? NullIfBlank(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>
    /// The card is a bordered two-row grid. Row 0 holds a 4-unit accent bar in the card's color.
    /// Row 1 holds the body: a header with an icon box and an optional badge, then the value and
    /// the label.
    /// </summary>
    private View BuildStatCard(string iconGlyph, Color accentColor, string value, string label, string? badgeText)
    {
        Color inkColor = (Color)Application.Current!.Resources["WelsatroInk"];
        Color mutedColor = (Color)Application.Current!.Resources["WelsatroGray500"];

        // The base value size is 24 in Compact and 26 otherwise, and it is still passed through
        // ResponsiveLayout.Font like the other text sizes.
        double valueSize = _size == LayoutSize.Compact ? 24 : 26;

        var container = new Grid
        {
            RowDefinitions = [new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star)]
        };

        var accentBar = new BoxView { HeightRequest = 4, Color = accentColor };
        Grid.SetRow(accentBar, 0);
        container.Children.Add(accentBar);

        var cardBody = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(_size == LayoutSize.Compact ? 14 : 16)
        };

        // header row: icon box + optional badge
        var header = new Grid
        {
            ColumnDefinitions =
            [
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            ]
        };

        var iconBox = new Border
        {
            BackgroundColor = (Color)Application.Current!.Resources["WelsatroGray100"],
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Stroke = Colors.Transparent,
            WidthRequest = 40,
            HeightRequest = 40,
            Padding = 0,
            Content = new Label
            {
                Text = iconGlyph,
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                TextColor = mutedColor,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            }
        };
        // Hides the one-letter glyph from screen readers. The description set on the whole card at
        // the end speaks the label and value instead.
        AutomationProperties.SetExcludedWithChildren(iconBox, true);
        Grid.SetColumn(iconBox, 0);
        header.Children.Add(iconBox);

        // The badge sits in the Star column aligned to End, so it hugs the right edge. Long badge
        // text is cut at the tail.
        if (!string.IsNullOrWhiteSpace(badgeText))
        {
            var badge = new Border
            {
                BackgroundColor = (Color)Application.Current!.Resources["WelsatroGreenBg"],
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
                Stroke = Colors.Transparent,
                Padding = new Thickness(8, 4),
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                Content = new Label
                {
                    Text = badgeText,
                    FontSize = ResponsiveLayout.Font(10, _size),
                    FontAttributes = FontAttributes.Bold,
                    TextColor = (Color)Application.Current!.Resources["WelsatroGreenText"],
                    LineBreakMode = LineBreakMode.TailTruncation,
                }
            };
            Grid.SetColumn(badge, 1);
            header.Children.Add(badge);
        }

        cardBody.Children.Add(header);
        cardBody.Children.Add(new Label
        {
            Text = value,
            FontSize = ResponsiveLayout.Font(valueSize, _size),
            FontAttributes = FontAttributes.Bold,
            TextColor = inkColor,
        });
        cardBody.Children.Add(new Label
        {
            Text = label,
            FontSize = ResponsiveLayout.Font(12, _size),
            TextColor = mutedColor,
            LineBreakMode = LineBreakMode.TailTruncation,
        });

        Grid.SetRow(cardBody, 1);
        container.Children.Add(cardBody);

        var card = new Border
        {
            BackgroundColor = (Color)Application.Current!.Resources["WelsatroWhite"],
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Stroke = (Color)Application.Current!.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            Padding = 0,
            Content = container
        };
        // For label "Active Courses", value "3" and badge "+1", the description reads "Active
        // Courses: 3, +1". Without a badge it reads "Active Courses: 3".
        SemanticProperties.SetDescription(card,
            string.IsNullOrWhiteSpace(badgeText)
                ? $"{label}: {value}"
                : $"{label}: {value}, {badgeText}");

        return card;
    }

    /// <summary>
    /// Null becomes 0, and the "0.#" format keeps at most one decimal. For example, 12.46 gives
    /// "12.5h", 3.0 gives "3h" and null gives "0h".
    /// </summary>
    private static string FormatHours(double? hours) => $"{hours ?? 0:0.#}h";

    /// <summary>
    /// Shows one tappable bordered row per session in LiveSessionsContainer. An empty list shows
    /// the NoLiveSessionsBorder placeholder instead.
    /// </summary>
    private void BuildLiveSessions(List<StudentLiveSessionDto> sessions)
    {
        LiveSessionsContainer.Children.Clear();
        // The container was already cleared above, so an empty list leaves no old rows behind the
        // placeholder.
        if (sessions.Count == 0)
        {
            NoLiveSessionsBorder.IsVisible = true;
            return;
        }

        NoLiveSessionsBorder.IsVisible = false;

        Color inkColor = (Color)Application.Current!.Resources["WelsatroInk"];
        Color mutedColor = (Color)Application.Current!.Resources["WelsatroGray500"];

        foreach (var session in sessions)
        {
            var row = new Border
            {
                BackgroundColor = (Color)Application.Current!.Resources["WelsatroWhite"],
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
                Stroke = (Color)Application.Current!.Resources["WelsatroBorder"],
                StrokeThickness = 1,
                Padding = new Thickness(16, 14),
                MinimumHeightRequest = 44,
            };
            // Each row gets its own recognizer, and all of them are wired to the same
            // OnOpenScheduleTapped handler.
            var tap = new TapGestureRecognizer();
            tap.Tapped += OnOpenScheduleTapped;
            row.GestureRecognizers.Add(tap);
            AddPointerOverState(row,
                (Color)Application.Current!.Resources["WelsatroWhite"],
                (Color)Application.Current!.Resources["WelsatroGray100"]);

            // Title with a section/date/duration line; status badge separate,
            // so status wording never fuses into a long meta line.
            var meta = new Grid
            {
                ColumnSpacing = 12,
                RowSpacing = 6,
            };
            // The Star column holds the title and meta text, and the Auto column holds the status
            // pill on wider layouts.
            meta.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            meta.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            var metaText = new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center };
            metaText.Children.Add(new Label
            {
                Text = session.Title ?? "Live session",
                FontSize = ResponsiveLayout.Font(14, _size),
                FontAttributes = FontAttributes.Bold,
                TextColor = inkColor,
                LineBreakMode = LineBreakMode.WordWrap,
                MaxLines = 2,
            });
            // The parts are joined with " · ". A section "Algebra" with a 45-minute duration and
            // no start time gives "Algebra · 45 min". The meta label is added only when at least
            // one part exists.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(session.SectionName)) parts.Add(session.SectionName);
            // The start time is converted to local time before formatting as weekday, month, day
            // and 12-hour time with AM/PM.
            if (session.ScheduledStartAt is { } start) parts.Add(start.ToLocalTime().ToString("ddd, MMM d 'at' h:mm tt"));
            // The property pattern skips null, zero and negative durations.
            if (session.DurationMinutes is > 0) parts.Add($"{session.DurationMinutes} min");
            if (parts.Count > 0)
            {
                metaText.Children.Add(new Label
                {
                    Text = string.Join(" · ", parts),
                    FontSize = ResponsiveLayout.Font(12, _size),
                    TextColor = mutedColor,
                    LineBreakMode = LineBreakMode.TailTruncation,
                });
            }
            Grid.SetColumn(metaText, 0);
            meta.Children.Add(metaText);

            // State wins over Status. When both are blank, no pill is built and the Auto column
            // stays empty.
            var status = FirstNonBlank(session.State, session.Status);
            if (status != null)
            {
                // Matches "live" anywhere in the status text and in any letter case, so "Live" and
                // "LIVE NOW" both get the red border, background and text.
                bool live = status.Contains("live", StringComparison.OrdinalIgnoreCase);
                var pill = new Border
                {
                    StrokeShape = new RoundRectangle { CornerRadius = 10 },
                    Stroke = (Color)Application.Current!.Resources[live ? "WelsatroRedBorder" : "WelsatroBorder"],
                    StrokeThickness = 1,
                    BackgroundColor = (Color)Application.Current!.Resources[live ? "WelsatroRedBg" : "WelsatroGray100"],
                    Padding = new Thickness(10, 5),
                    VerticalOptions = LayoutOptions.Center,
                    Content = new Label
                    {
                        Text = status,
                        FontSize = ResponsiveLayout.Font(10, _size),
                        FontAttributes = FontAttributes.Bold,
                        TextColor = (Color)Application.Current!.Resources[live ? "WelsatroRedText" : "WelsatroGray500"],
                    }
                };
                // In Compact layout the pill drops below the text. Two Auto rows are added, the
                // text spans both columns, and the pill goes to row 1, column 0, aligned left.
                // Otherwise the grid keeps its single row and the pill sits in the Auto column.
                if (_size == LayoutSize.Compact)
                {
                    meta.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    meta.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    Grid.SetColumnSpan(metaText, 2);
                    Grid.SetRow(pill, 1);
                    Grid.SetColumn(pill, 0);
                    pill.HorizontalOptions = LayoutOptions.Start;
                }
                else
                {
                    Grid.SetColumn(pill, 1);
                }
                meta.Children.Add(pill);
            }

            row.Content = meta;
            // The spoken description joins the same parts with commas. When no parts exist it is
            // just the title followed by a period.
            SemanticProperties.SetDescription(row,
                $"{session.Title ?? "Live session"}. {string.Join(", ", parts)}");
            LiveSessionsContainer.Children.Add(row);
        }
    }

    /// <summary>
    /// Returns the first argument that is neither null nor whitespace-only, or null when every
    /// argument is blank.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Lays out one card per course, built by BuildContinueLearningCard, using the same
    /// index-to-cell placement as the stat cards. An empty list shows ContinueLearningEmptyView and
    /// hides the grid.
    /// </summary>
    private void BuildContinueLearning(List<DashboardCourseProgressDto> courses)
    {
        ContinueLearningContainer.Children.Clear();
        ContinueLearningContainer.ColumnDefinitions.Clear();
        ContinueLearningContainer.RowDefinitions.Clear();
        if (courses.Count == 0)
        {
            ContinueLearningEmptyView.IsVisible = true;
            ContinueLearningContainer.IsVisible = false;
            return;
        }

        ContinueLearningEmptyView.IsVisible = false;
        ContinueLearningContainer.IsVisible = true;

        // One card per row on phones, two per row on larger layouts.
        int cols = _size == LayoutSize.Compact ? 1 : 2;
        // Three courses in 2 columns need 2 rows. The third card goes to column 0, row 1, and
        // column 1 of that row stays empty.
        int rows = (int)Math.Ceiling(courses.Count / (double)cols);
        for (int c = 0; c < cols; c++)
            ContinueLearningContainer.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (int r = 0; r < rows; r++)
            ContinueLearningContainer.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (int i = 0; i < courses.Count; i++)
        {
            var card = BuildContinueLearningCard(courses[i]);
            Grid.SetColumn(card, i % cols);
            Grid.SetRow(card, i / cols);
            ContinueLearningContainer.Children.Add(card);
        }
    }
}
