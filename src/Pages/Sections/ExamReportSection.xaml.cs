/*
 * Builds a student's exam report in code and switches it among four mutually exclusive states:
 * loading, error, empty and content. Loading starts in the constructor, and the retry tap re-runs
 * the same path. A successful report fills a row of stat cards and a list of exam cards, newest
 * first. Each exam card has a collapsible history of its attempts. Every colour is looked up by
 * key in the application resources and cast to Color, so a missing key raises an exception during
 * building, and LoadAsync turns that into the error view.
 */
using WelriNix.Maui.Student.Services;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class ExamReportSection : ContentView
{
    /// <summary>
    /// One service instance per section, reused by the first load and every retry.
    /// </summary>
    private readonly ExamApiService _api = new();

    public ExamReportSection()
    {
        InitializeComponent();
        // A constructor cannot await, so the task is discarded and the view sits in LoadingView
        // until the result arrives.
        _ = LoadAsync();
    }

    /// <summary>
    /// Event handlers must return void, hence async void. LoadAsync resets the view to loading
    /// before it fetches again.
    /// </summary>
    private async void OnRetryTapped(object? sender, TappedEventArgs e) => await LoadAsync();

    /// <summary>
    /// Checks run in order: a failed call or null report goes to the error view, then an empty exam
    /// list goes to the empty state, and only then is content built. ContentContainer becomes
    /// visible only after both builders finish without throwing.
    /// </summary>
    private async Task LoadAsync()
    {
        ShowOnly(LoadingView);

        var (success, message, report) = await _api.GetMyReportAsync();

        if (!success || report == null)
        {
            // The service's message wins when present. The fixed text covers a null message.
            ErrorLabel.Text = message ?? "Couldn't load your exam report.";
            ShowOnly(ErrorView);
            return;
        }

        // Stops before building, so no stat cards or exam cards are created for a report with no
        // exams.
        if (report.Exams.Count == 0)
        {
            ShowOnly(EmptyStateView);
            return;
        }

        // The try covers only the UI building, where resource lookups and casts can throw. API
        // failures arrive through the success flag instead.
        try
        {
            BuildStatCards(report);
            BuildExamList(report.Exams);
            ShowOnly(ContentContainer);
        }
        catch (Exception ex)
        {
            // The exception is logged before the friendly text replaces it in the UI.
            CrashLogger.Log(ex, "ExamReportSection.LoadAsync");
            ErrorLabel.Text = "Couldn't display your exam report. Please try again.";
            ShowOnly(ErrorView);
        }
    }

    /// <summary>
    /// Exactly one of the four views ends up visible. A view outside this set would hide all four.
    /// </summary>
    private void ShowOnly(View visible)
    {
        LoadingView.IsVisible = visible == LoadingView;
        ErrorView.IsVisible = visible == ErrorView;
        EmptyStateView.IsVisible = visible == EmptyStateView;
        ContentContainer.IsVisible = visible == ContentContainer;
    }

    // ---------- Stat cards (same style family as Marks/Effort) ----------

    private void BuildStatCards(StudentExamReportDto report)
    {
        // Clearing first keeps a retry from stacking a second set of cards beside the first.
        StatCardsGrid.Children.Clear();

        // The overall average is null-safe: 72.6 becomes "73%" through F0 rounding, and null shows
        // a dash.
        View[] cards =
        [
            BuildStatCard(report.TotalExamsTaken.ToString(), "Exams Taken", "WelsatroGold"),
            BuildStatCard(report.TotalAttempts.ToString(), "Total Attempts", "WelsatroGold"),
            BuildStatCard(report.ExamsPassed.ToString(), "Passed", "WelsatroGreenText"),
            BuildStatCard(report.ExamsFailed.ToString(), "Failed", "WelsatroRedText"),
            BuildStatCard(report.OverallAvgPercentage is { } p ? $"{p:F0}%" : "—", "Overall Average", "WelsatroGold")
        ];

        // The array index becomes the grid column, 0 to 4, so the card order here sets the
        // left-to-right order.
        for (var i = 0; i < cards.Length; i++)
        {
            Grid.SetColumn(cards[i], i);
            StatCardsGrid.Children.Add(cards[i]);
        }
    }

    /// <summary>
    /// An accent bar, 4 units tall, sits in the Auto row above a Star row holding the value and its
    /// caption. Only the accent colour varies by the key passed in.
    /// </summary>
    private static View BuildStatCard(string value, string label, string accentColorKey)
    {
        var inkColor = (Microsoft.Maui.Graphics.Color)Application.Current!.Resources["WelsatroInk"];
        var gray500 = (Microsoft.Maui.Graphics.Color)Application.Current.Resources["WelsatroGray500"];

        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };

        var accentBar = new BoxView
        {
            HeightRequest = 4,
            Color = (Microsoft.Maui.Graphics.Color)Application.Current.Resources[accentColorKey]
        };
        Grid.SetRow(accentBar, 0);
        grid.Children.Add(accentBar);

        var content = new VerticalStackLayout
        {
            Spacing = 6,
            Padding = new Thickness(14, 12),
            Children =
            {
                new Label { Text = value, FontSize = 22, FontAttributes = FontAttributes.Bold, TextColor = inkColor },
                new Label { Text = label, FontSize = 11, TextColor = gray500 }
            }
        };
        Grid.SetRow(content, 1);
        grid.Children.Add(content);

        // Padding 0 lets the accent bar run flush to the card's top edge.
        return new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(10) },
            Stroke = (Microsoft.Maui.Graphics.Color)Application.Current.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Microsoft.Maui.Graphics.Color)Application.Current.Resources["WelsatroWhite"],
            Padding = 0,
            Content = grid
        };
    }

    // ---------- Exam list with expandable attempt history ----------

    private void BuildExamList(List<StudentExamReportItemDto> exams)
    {
        // Cleared for the same reason as the stat grid: repeated loads must replace, not append.
        ExamListContainer.Children.Clear();
        // Most recently attempted first; exams without an attempt date go to the end.
        foreach (var exam in exams.OrderByDescending(e => e.LastAttemptedAt ?? DateTimeOffset.MinValue))
            ExamListContainer.Children.Add(BuildExamCard(exam));
    }

    /// <summary>
    /// IsBestPassed is three-valued. True gives a green "Passed" badge, false a red "Failed" badge,
    /// and null a grey "Not scored" badge. The rest of the card is ink-and-grey text over a
    /// star-width info column and an auto-width score column.
    /// </summary>
    private static View BuildExamCard(StudentExamReportItemDto exam)
    {
        var ink = (Microsoft.Maui.Graphics.Color)Application.Current!.Resources["WelsatroInk"];
        var gray500 = (Microsoft.Maui.Graphics.Color)Application.Current.Resources["WelsatroGray500"];

        (string bgKey, string borderKey, string textKey, string text) = exam.IsBestPassed switch
        {
            true => ("WelsatroGreenBg", "WelsatroGreenBorder", "WelsatroGreenText", "Passed"),
            false => ("WelsatroRedBg", "WelsatroRedBorder", "WelsatroRedText", "Failed"),
            _ => ("WelsatroGray100", "WelsatroBorder", "WelsatroGray500", "Not scored")
        };

        var card = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(10) },
            Stroke = (Microsoft.Maui.Graphics.Color)Application.Current.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Microsoft.Maui.Graphics.Color)Application.Current.Resources["WelsatroWhite"],
            Padding = 16
        };

        var body = new VerticalStackLayout { Spacing = 10 };

        var topRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var info = new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                new Label { Text = exam.ExamName, FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = ink }
            }
        };
        // The course line is added only when it has visible text, so the info stack can hold two
        // or three labels.
        if (!string.IsNullOrWhiteSpace(exam.CourseName))
            info.Children.Add(new Label { Text = exam.CourseName, FontSize = 12, TextColor = gray500 });
        // With best marks present, 42.5 out of 50 reads "Best: 42.5/50"; the 0.## format drops
        // trailing zeros, so 40.00 prints as "40". Without best marks, the Best segment is left
        // out entirely.
        info.Children.Add(new Label
        {
            Text = exam.BestMarks is { } m
                ? $"{exam.TotalAttempts} attempt(s) · Best: {m:0.##}/{exam.TotalMarks:0.##} · Last attempted {FormatDate(exam.LastAttemptedAt)}"
                : $"{exam.TotalAttempts} attempt(s) · Last attempted {FormatDate(exam.LastAttemptedAt)}",
            FontSize = 11,
            TextColor = gray500
        });
        Grid.SetColumn(info, 0);
        topRow.Children.Add(info);

        var badge = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(10) },
            Stroke = (Microsoft.Maui.Graphics.Color)Application.Current.Resources[borderKey],
            StrokeThickness = 1,
            BackgroundColor = (Microsoft.Maui.Graphics.Color)Application.Current.Resources[bgKey],
            Padding = new Thickness(10, 4),
            HorizontalOptions = LayoutOptions.End,
            Content = new Label
            {
                Text = text,
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Microsoft.Maui.Graphics.Color)Application.Current.Resources[textKey]
            }
        };

        // Right-aligned column: the pass/fail badge sits above the best percentage, which shows a
        // dash when null.
        var scoreColumn = new VerticalStackLayout
        {
            Spacing = 4,
            HorizontalOptions = LayoutOptions.End,
            Children =
            {
                badge,
                new Label
                {
                    Text = exam.BestPercentage is { } p ? $"{p:F0}%" : "—",
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = ink,
                    HorizontalOptions = LayoutOptions.End
                }
            }
        };
        Grid.SetColumn(scoreColumn, 1);
        topRow.Children.Add(scoreColumn);

        body.Children.Add(topRow);

        // Expandable per-attempt history.
        var expandLabel = new Label
        {
            Text = $"▸ {exam.Attempts.Count} attempt(s) — tap to view",
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Microsoft.Maui.Graphics.Color)Application.Current.Resources["WelsatroGold"]
        };
        body.Children.Add(expandLabel);

        // Every attempt row is built up front and starts hidden, so the tap only flips visibility
        // and never rebuilds.
        var historyContainer = new VerticalStackLayout { Spacing = 6, IsVisible = false };
        // Most recent attempt first; attempts without an attempt number go to the end.
        foreach (var attempt in exam.Attempts.OrderByDescending(a => a.AttemptNumber ?? int.MinValue))
            historyContainer.Children.Add(BuildAttemptRow(attempt));
        body.Children.Add(historyContainer);

        var tapGesture = new TapGestureRecognizer();
        // The closure captures this card's own container and label, so each card expands and
        // collapses on its own. The arrow and wording follow the new visibility state.
        tapGesture.Tapped += (_, _) =>
        {
            historyContainer.IsVisible = !historyContainer.IsVisible;
            expandLabel.Text = historyContainer.IsVisible
                ? $"▾ {exam.Attempts.Count} attempt(s) — tap to hide"
                : $"▸ {exam.Attempts.Count} attempt(s) — tap to view";
        };
        expandLabel.GestureRecognizers.Add(tapGesture);

        card.Content = body;
        return card;
    }

    /// <summary>
    /// An attempt with a known result is green or red. With no result, a status matching
    /// "inprogress" in any casing, such as "InProgress", turns amber and shows "In Progress". Any
    /// other status is shown as-is in grey, or "Unknown" when null.
    /// </summary>
    private static View BuildAttemptRow(ExamAttemptSummaryDto attempt)
    {
        (string bgKey, string borderKey, string textKey, string statusText) = attempt.IsPassed switch
        {
            true => ("WelsatroGreenBg", "WelsatroGreenBorder", "WelsatroGreenText", "Passed"),
            false => ("WelsatroRedBg", "WelsatroRedBorder", "WelsatroRedText", "Failed"),
            _ when attempt.Status?.ToLowerInvariant() == "inprogress" => ("WelsatroAmberBg", "WelsatroAmberBorder", "WelsatroAmberText", "In Progress"),
            _ => ("WelsatroGray100", "WelsatroBorder", "WelsatroGray500", attempt.Status ?? "Unknown")
        };

        var row = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
            Stroke = (Microsoft.Maui.Graphics.Color)Application.Current!.Resources[borderKey],
            StrokeThickness = 1,
            BackgroundColor = (Microsoft.Maui.Graphics.Color)Application.Current.Resources[bgKey],
            Padding = new Thickness(12, 8)
        };

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        // The submitted time is preferred and shows date and time. Failing that, only the start
        // date is shown, prefixed "Started". With neither, a dash is shown.
        var dateLabel = new Label
        {
            Text = attempt.SubmittedAt is { } submitted
                ? submitted.ToLocalTime().ToString("dd MMM yyyy, h:mm tt")
                : attempt.StartedAt is { } started ? $"Started {started.ToLocalTime():dd MMM yyyy}" : "—",
            FontSize = 12,
            TextColor = (Microsoft.Maui.Graphics.Color)Application.Current.Resources[textKey],
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(dateLabel, 0);
        grid.Children.Add(dateLabel);

        // A percentage of 87.4 with a passed result reads "87% — Passed". Without a percentage,
        // only the status text appears.
        var scoreLabel = new Label
        {
            Text = attempt.Percentage is { } p ? $"{p:F0}% — {statusText}" : statusText,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Microsoft.Maui.Graphics.Color)Application.Current.Resources[textKey],
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(scoreLabel, 1);
        grid.Children.Add(scoreLabel);

        row.Content = grid;
        return row;
    }

    /// <summary>
    /// Dates are converted to the device's local time before formatting. A null date shows a dash,
    /// matching the other empty placeholders.
    /// </summary>
    private static string FormatDate(DateTimeOffset? date)
        => date is { } d ? d.ToLocalTime().ToString("dd MMM yyyy") : "—";
}
