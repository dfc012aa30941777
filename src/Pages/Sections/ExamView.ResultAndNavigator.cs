/*
 * Submits the current exam attempt and shows the graded result, renders a question's shared
 * passage HTML as native MAUI views, and drives the question navigator and overlays. Submission
 * saves the on-screen answer, calls the API, then swaps between the loading, error and result
 * views through ShowOnly. Passage rendering splits HTML into tables, images and text blocks and
 * collapses long passages behind a Read More toggle. The navigator groups question indices by
 * section and colours each cell from _currentQuestionIndex and the answers held in
 * _selectedIndicesByQuestion and _answers, which the deselect handler also clears.
 */
using System.Text.RegularExpressions;
using System.Net;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class ExamView : ContentView
{
    /// <summary>
    /// Sends the attempt for grading; isAutoSubmit only changes the wording shown while it runs,
    /// and the flow is otherwise identical for both cases.
    /// </summary>
    private async Task SubmitExamAsync(bool isAutoSubmit)
    {
        // A missing session or a submission already in flight returns without touching the UI; the
        // flag is set before the first await, so a second call made during the awaits sees it and
        // stops here.
        if (_session == null || _isSubmitting)
        {
            return;
        }

        _isSubmitting = true;
        // The timer is stopped before any await, so it is not running while the answer is saved
        // and the attempt is sent.
        StopExamTimer();

        try
        {
            // Persist whatever's selected for the question being viewed.
            await SaveCurrentAnswerAsync();

            SubmitButtonLabel.Text = isAutoSubmit ? "Time's up — submitting…" : "Submitting…";
            ShowOnly(LoadingView);
            // For a manual submit this sets the same "Loading exam…" text that the finally block
            // restores.
            LoadingLabel.Text = isAutoSubmit ? "Time's up — submitting your exam…" : "Loading exam…";

            // Failure is either ok being false or a null result; the server message is shown when
            // present, otherwise a fixed fallback.
            var (ok, message, result) = await _api.SubmitExamAsync(_session.AttemptId);
            if (!ok || result == null)
            {
                ErrorLabel.Text = message ?? "Couldn't submit this exam.";
                ShowOnly(ErrorView);
                return;
            }

            // The cached timer state for this attempt is cleared only after a successful submit,
            // so the failure and exception paths leave it in place.
            ExamTimerStateCache.Clear(_session.AttemptId);
            PopulateResultView(result);
            ShowOnly(ResultView);
        }
        catch (Exception ex)
        {
            // This also catches exceptions from SaveCurrentAnswerAsync, since it runs inside the
            // same try.
            CrashLogger.Log(ex, "ExamView.SubmitExam");
            ErrorLabel.Text = "Couldn't submit this exam. Please try again.";
            ShowOnly(ErrorView);
        }
        finally
        {
            // Resetting the flag lets a later retry run, and restoring the label keeps submission
            // wording out of the next loading state.
            _isSubmitting = false;
            LoadingLabel.Text = "Loading exam…";
        }
    }

    /// <summary>
    /// IsPassed is a nullable bool: null gets the red colours like a fail but the neutral text
    /// "Submitted". Example: IsPassed null shows a red badge reading "Submitted".
    /// </summary>
    private void PopulateResultView(ExamResultDto result)
    {
        bool passed = result.IsPassed == true;
        ResultStatusBadge.BackgroundColor = (Color)Application.Current!.Resources[passed ? "WelsatroGreenBg" : "WelsatroRedBg"];
        ResultStatusBadge.Stroke = (Color)Application.Current.Resources[passed ? "WelsatroGreenBorder" : "WelsatroRedBorder"];
        ResultStatusLabel.TextColor = (Color)Application.Current.Resources[passed ? "WelsatroGreenText" : "WelsatroRedText"];
        ResultStatusLabel.Text = result.IsPassed == true
            ? "Passed"
            : result.IsPassed == false
                ? "Not Passed"
                : "Submitted";
        // F0 rounds to a whole number, so 72.6 shows as "73%"; a null percentage shows an em dash.
        ResultScoreLabel.Text = result.Percentage is { } pct ? $"{pct:F0}%" : "—";

        // Only fields that are present are joined with " · ". Example: 18 of 25 marks, 9 correct,
        // 3 wrong, 0 skipped gives "18/25 marks · 9 correct · 3 incorrect"; marks need both values
        // and skipped shows only when above zero. If every field is null the label is empty.
        var parts = new List<string>();
        if (result.MarksObtained is { } got && result.TotalMarks is { } total)
        {
            parts.Add($"{got}/{total} marks");
        }
        if (result.QuestionsCorrect is { } correct)
        {
            parts.Add($"{correct} correct");
        }
        if (result.QuestionsWrong is { } wrong)
        {
            parts.Add($"{wrong} incorrect");
        }
        if (result.QuestionsSkipped is { } skipped && skipped > 0)
        {
            parts.Add($"{skipped} unanswered");
        }
        ResultBreakdownLabel.Text = string.Join(" · ", parts);
    }

    // ------------------------------------------------------------------
    // Passage
    // ------------------------------------------------------------------

    private void ShowPassage(ExamAttemptQuestionDto question)
    {
        // Clearing first stops views from a previously shown passage piling up; the card is hidden
        // unless there is both a CommonDataId and non-blank content.
        PassageContentContainer.Children.Clear();
        var content = question.CommonDataContent;
        if (question.CommonDataId is null || string.IsNullOrWhiteSpace(content))
        {
            PassageCard.IsVisible = false;
            PassageTitleLabel.IsVisible = false;
            return;
        }

        if (!string.IsNullOrWhiteSpace(question.CommonDataTitle))
        {
            PassageTitleLabel.Text = question.CommonDataTitle;
            PassageTitleLabel.IsVisible = true;
        }
        else
        {
            PassageTitleLabel.IsVisible = false;
        }

        // The full rendering is always built, even when it starts collapsed; the toggle only flips
        // visibility and never rebuilds.
        foreach (var view in BuildHtmlViews(content))
        {
            PassageContentContainer.Children.Add(view);
        }

        // Determine whether the passage is long enough to warrant collapsing.
        var plainText = StripHtmlToText(content);
        // The length test uses the stripped plain text, so markup does not count toward
        // PassagePreviewCharLimit. Each long passage starts collapsed, with a preview of the first
        // PassagePreviewCharLimit characters, trailing whitespace trimmed, plus an ellipsis.
        if (!string.IsNullOrEmpty(plainText) && plainText.Length > PassagePreviewCharLimit)
        {
            _passageExpanded = false;
            PassageCollapsedLabel.Text = plainText[..PassagePreviewCharLimit].TrimEnd() + "…";
            PassageCollapsedLabel.IsVisible = true;
            PassageContentContainer.IsVisible = false;
            PassageToggleButton.Text = "Read More";
            PassageToggleButton.IsVisible = true;
        }
        else
        {
            PassageCollapsedLabel.IsVisible = false;
            PassageContentContainer.IsVisible = true;
            PassageToggleButton.IsVisible = false;
        }

        PassageCard.IsVisible = true;
    }

    private void OnPassageToggleTapped(object sender, EventArgs e)
    {
        // Exactly one of the preview label and the full container is visible after each tap.
        _passageExpanded = !_passageExpanded;
        PassageCollapsedLabel.IsVisible = !_passageExpanded;
        PassageContentContainer.IsVisible = _passageExpanded;
        PassageToggleButton.Text = _passageExpanded ? "Read Less" : "Read More";
    }

    /// <summary>
    /// Any URL that is blank or does not form an absolute URI after resolution clears the source
    /// and hides the control instead of showing a broken image.
    /// </summary>
    private static void ShowImage(Microsoft.Maui.Controls.Image target, string? url)
    {
        var resolved = ResolveUrl(url);
        if (string.IsNullOrWhiteSpace(resolved) || !Uri.TryCreate(resolved, UriKind.Absolute, out var uri))
        {
            target.Source = null;
            target.IsVisible = false;
            return;
        }

        target.Source = ImageSource.FromUri(uri);
        target.IsVisible = true;
    }

    /// <summary>
    /// Builds a simple remote image control.
    /// Used by the passage rendering for inline <c>&lt;img&gt;</c> tags.
    /// </summary>
    /// <param name="fillWidth">Passage images fill the available card width rather than being capped.</param>
    private static Microsoft.Maui.Controls.Image? BuildRemoteImage(string? url, double maxWidth, bool fillWidth = false)
    {
        // Returns null rather than an empty control for unusable URLs, so callers can skip the
        // image entirely.
        var resolved = ResolveUrl(url);
        if (string.IsNullOrWhiteSpace(resolved) || !Uri.TryCreate(resolved, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var image = new Microsoft.Maui.Controls.Image
        {
            Source = ImageSource.FromUri(uri),
            Aspect = Aspect.AspectFit,
            MinimumHeightRequest = 40,
        };
        // With fillWidth the maxWidth argument is ignored, which is why the passage renderer can
        // pass 0.
        if (fillWidth)
        {
            image.HorizontalOptions = LayoutOptions.Fill;
        }
        else
        {
            image.HorizontalOptions = LayoutOptions.Start;
            image.MaximumWidthRequest = maxWidth;
        }
        return image;
    }

    /// <summary>
    /// Absolute http or https URLs pass through unchanged. Anything else is treated as relative to
    /// ApiConfig.BaseUrl, with exactly one slash at the join: "/img/a.png" and "img/a.png" both
    /// become host + "/img/a.png".
    /// </summary>
    private static string? ResolveUrl(string? url)
    {
        // Blank input gives null, which both image helpers treat as "no image".
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }

        var host = ApiConfig.BaseUrl.TrimEnd('/');
        // TrimStart removes every leading slash, so "//img/a.png" also becomes host +
        // "/img/a.png".
        return host + "/" + url.TrimStart('/');
    }

    /// <summary>
    /// Produces the passage views in document order; an empty or whitespace-only input yields an
    /// empty list.
    /// </summary>
    private IEnumerable<View> BuildHtmlViews(string html)
    {
        var views = new List<View>();
        if (string.IsNullOrWhiteSpace(html))
        {
            return views;
        }

        // Split on tables first, then process the non-table parts for images and text.
        var tableParts = System.Text.RegularExpressions.Regex.Split(html, @"(?is)(<table.*?</table>)");
        foreach (var part in tableParts)
        {
            // Split yields empty strings at the edges and between adjacent matches; these are
            // skipped.
            if (string.IsNullOrWhiteSpace(part))
            {
                continue;
            }
            if (part.TrimStart().StartsWith("<table", StringComparison.OrdinalIgnoreCase))
            {
                // BuildHtmlTable returns null for a table with no parsable cells, and such a table
                // is dropped.
                var tableView = BuildHtmlTable(part);
                if (tableView != null)
                {
                    views.Add(tableView);
                }
            }
            else
            {
                // The same captured-split technique isolates img tags, so each image sits between
                // the text blocks around it.
                var imgParts = System.Text.RegularExpressions.Regex.Split(part, @"(?is)(<img[^>]*>)");
                foreach (var sub in imgParts)
                {
                    if (string.IsNullOrWhiteSpace(sub))
                    {
                        continue;
                    }
                    if (sub.TrimStart().StartsWith("<img", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only a quoted src is captured; an unquoted or missing one gives an empty
                        // string, BuildRemoteImage returns null, and the image is left out.
                        var src = System.Text.RegularExpressions.Regex.Match(sub, @"(?is)src\s*=\s*[""']([^""']+)[""']").Groups[1].Value;
                        var image = BuildRemoteImage(src, 0, fillWidth: true);
                        if (image != null)
                        {
                            views.Add(image);
                        }
                    }
                    else
                    {
                        foreach (var label in BuildHtmlTextBlocks(sub))
                        {
                            views.Add(label);
                        }
                    }
                }
            }
        }

        return views;
    }

    private static IEnumerable<View> BuildHtmlTextBlocks(string html)
    {
        // Each non-empty line becomes its own Label so paragraph and line breaks survive as
        // separate blocks.
        var ink = (Color)Application.Current!.Resources["WelsatroInk"];
        var blocks = new List<View>();

        // Strip tags but keep each block as its own label so line breaks survive.
        var text = System.Text.RegularExpressions.Regex.Replace(html, @"(?is)<li[^>]*>", "\n•\u00A0");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?is)<br\s*/?>", "\n");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?is)</(p|div|li|ul|ol|h[1-6]|tr)>", "\n");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?is)<[^>]+>", string.Empty);

        // Entities are decoded after the tags are stripped, so an encoded "&lt;" becomes literal
        // text and is never taken for a tag.
        foreach (var rawLine in WebUtility.HtmlDecode(text).Split('\n'))
        {
            // Runs of spaces and tabs collapse to one space per line and blank lines are dropped,
            // so "<p>A</p><p></p><p>B</p>" gives two labels.
            var line = System.Text.RegularExpressions.Regex.Replace(rawLine, @"[ \t]+", " ").Trim();
            if (line.Length == 0)
            {
                continue;
            }
            blocks.Add(new Label { Text = line, FontSize = 14, TextColor = ink, LineHeight = 1.4 });
        }

        return blocks;
    }

    /// <summary>
    /// Renders an HTML <c>&lt;table&gt;</c> as a bordered grid with the first row styled as a header.
    /// Returns <c>null</c> when no rows/cells can be parsed.
    /// </summary>
    private static View? BuildHtmlTable(string tableHtml)
    {
        // Rows come from tr elements; a table with none returns null.
        var rowMatches = System.Text.RegularExpressions.Regex.Matches(tableHtml, @"(?is)<tr[^>]*>(.*?)</tr>");
        if (rowMatches.Count == 0)
        {
            return null;
        }

        var rows = new List<List<string>>();
        int maxColumns = 0;
        foreach (System.Text.RegularExpressions.Match rowMatch in rowMatches)
        {
            var cells = new List<string>();
            // Both th and td count as cells; header styling comes from position, not tag type.
            foreach (System.Text.RegularExpressions.Match cellMatch in System.Text.RegularExpressions.Regex.Matches(rowMatch.Groups[1].Value, @"(?is)<t[hd][^>]*>(.*?)</t[hd]>"))
            {
                // Inner tags are replaced with a space rather than removed so words from adjacent
                // elements do not merge; whitespace is collapsed after decoding.
                var plain = System.Text.RegularExpressions.Regex.Replace(cellMatch.Groups[1].Value, @"(?is)<[^>]+>", " ");
                plain = WebUtility.HtmlDecode(plain);
                plain = System.Text.RegularExpressions.Regex.Replace(plain, @"\s+", " ").Trim();
                cells.Add(plain);
            }
            // Rows without any cells are skipped, and maxColumns tracks the widest remaining row.
            if (cells.Count > 0)
            {
                rows.Add(cells);
                maxColumns = Math.Max(maxColumns, cells.Count);
            }
        }

        // An empty rows list means no row had a cell, so there is nothing to draw.
        if (rows.Count == 0 || maxColumns == 0)
        {
            return null;
        }

        var border = (Color)Application.Current!.Resources["WelsatroBorder"];
        var bg = (Color)Application.Current.Resources["WelsatroGray100"];
        var white = (Color)Application.Current.Resources["WelsatroWhite"];
        var ink = (Color)Application.Current.Resources["WelsatroInk"];

        // Zero spacing makes the 1-pixel cell borders touch, forming continuous grid lines.
        var grid = new Grid { ColumnSpacing = 0, RowSpacing = 0 };
        for (int c = 0; c < maxColumns; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }
        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (int r = 0; r < rows.Count; r++)
        {
            for (int c = 0; c < maxColumns; c++)
            {
                // Short rows are padded with blank bordered cells. Example: rows of 3 and 2 cells
                // give a 3-column grid whose second row ends in an empty cell.
                var text = c < rows[r].Count ? rows[r][c] : string.Empty;
                var cell = new Border
                {
                    Stroke = border,
                    StrokeThickness = 1,
                    BackgroundColor = r == 0 ? bg : white,
                    Padding = new Thickness(8, 6),
                    Content = new Label
                    {
                        Text = text,
                        FontSize = 13,
                        FontAttributes = r == 0 ? FontAttributes.Bold : FontAttributes.None,
                        TextColor = ink,
                    },
                };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }

        return grid;
    }

    /// <summary>
    /// Flattens HTML to one plain string for the passage length test, the collapsed preview and the
    /// instructions overlay; blank input returns an empty string.
    /// </summary>
    private static string StripHtmlToText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        var text = System.Text.RegularExpressions.Regex.Replace(html, @"(?is)<li[^>]*>", "\n•\u00A0");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?is)<br\s*/?>", "\n");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?is)</(p|div|li|ul|ol|h[1-6])>", "\n");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?is)<[^>]+>", string.Empty);
        text = WebUtility.HtmlDecode(text);
        text = System.Text.RegularExpressions.Regex.Replace(text, @"[ \t]+", " ");
        // Spaces around each newline are removed so lines do not start or end with a space.
        text = System.Text.RegularExpressions.Regex.Replace(text, @" *\n *", "\n");
        return text.Trim();
    }

    private void OnToggleNavigatorTapped(object sender, TappedEventArgs e)
    {
        // The navigator is rebuilt every time it opens, so its answered and current markers
        // reflect the latest state; closing only hides it.
        var willShow = !NavigatorPanel.IsVisible;
        if (willShow)
        {
            BuildNavigator();
        }

        NavigatorPanel.IsVisible = willShow;
        NavigatorBackdrop.IsVisible = willShow;
    }

    private void CloseNavigator()
    {
        NavigatorPanel.IsVisible = false;
        NavigatorBackdrop.IsVisible = false;
    }

    /// <summary>
    /// Called after answers change, such as a deselect, so an open panel does not show stale
    /// markers.
    /// </summary>
    private void RefreshNavigatorIfOpen()
    {
        if (NavigatorPanel.IsVisible)
        {
            BuildNavigator();
        }
    }

    /// <summary>
    /// Grouping keeps sections in the order they first appear among the questions.
    /// </summary>
    private void BuildNavigator()
    {
        NavigatorSectionsContainer.Children.Clear();
        var questions = _session?.Questions ?? [];
        if (questions.Count == 0)
        {
            return;
        }

        var sectionOrder = new List<string>();
        var buckets = new Dictionary<string, (string Name, List<int> Indices)>();
        for (int i = 0; i < questions.Count; i++)
        {
            var q = questions[i];
            // The key is the SectionId when present, otherwise the section name, otherwise
            // "__all__" for unsectioned questions.
            var key = q.SectionId?.ToString() ?? (string.IsNullOrWhiteSpace(q.SectionName) ? "__all__" : q.SectionName!);
            if (!buckets.TryGetValue(key, out var bucket))
            {
                // An unnamed section is titled by its position. Example: an unnamed SectionId 7
                // followed by a section named "Maths" gives "Section 1" then "Maths"; unsectioned
                // questions are titled "Questions".
                var name = string.IsNullOrWhiteSpace(q.SectionName)
                    ? (key == "__all__" ? "Questions" : $"Section {sectionOrder.Count + 1}")
                    : q.SectionName!;
                bucket = (name, []);
                buckets[key] = bucket;
                sectionOrder.Add(key);
            }
            // The tuple is a copy, but its Indices list is the same object stored in the
            // dictionary, so this Add updates the bucket.
            bucket.Indices.Add(i);
        }

        foreach (var key in sectionOrder)
        {
            var (name, indices) = buckets[key];
            NavigatorSectionsContainer.Children.Add(BuildNavigatorSectionCard(name, indices));
        }
    }

    private View BuildNavigatorSectionCard(string title, List<int> indices)
    {
        var border = (Color)Application.Current!.Resources["WelsatroBorder"];
        var white = (Color)Application.Current.Resources["WelsatroWhite"];
        var ink = (Color)Application.Current.Resources["WelsatroInk"];

        var card = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Stroke = border,
            StrokeThickness = 1,
            BackgroundColor = white,
            Padding = new Thickness(14),
        };

        var stack = new VerticalStackLayout { Spacing = 10 };
        stack.Children.Add(new Label
        {
            Text = title,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = ink,
        });

        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        const int columns = 5;
        for (int c = 0; c < columns; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }
        // Rows are the question count divided by five, rounded up; 12 questions give 3 rows, and
        // index 7 in the list lands at row 1, column 2.
        int rows = (int)Math.Ceiling(indices.Count / (double)columns);
        for (int r = 0; r < rows; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (int i = 0; i < indices.Count; i++)
        {
            var cell = BuildNavigatorCell(indices[i]);
            Grid.SetRow(cell, i / columns);
            Grid.SetColumn(cell, i % columns);
            grid.Children.Add(cell);
        }

        stack.Children.Add(grid);
        card.Content = stack;
        return card;
    }

    private View BuildNavigatorCell(int index)
    {
        var q = _session!.Questions[index];
        var gold = (Color)Application.Current!.Resources["WelsatroGold"];
        var border = (Color)Application.Current.Resources["WelsatroBorder"];
        var ink = (Color)Application.Current.Resources["WelsatroInk"];
        var white = (Color)Application.Current.Resources["WelsatroWhite"];

        // The current question gets a 2-pixel gold border; an answered one gets a gold fill with
        // white bold text.
        bool current = index == _currentQuestionIndex;
        bool answered = IsAnswered(q);

        var cell = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Stroke = current ? gold : border,
            StrokeThickness = current ? 2 : 1,
            BackgroundColor = answered ? gold : (Color)Application.Current.Resources["WelsatroGray100"],
            HeightRequest = 44,
            Padding = 0,
        };

        cell.Content = new Label
        {
            Text = (q.QuestionNumber > 0 ? q.QuestionNumber : index + 1).ToString(),
            FontSize = 14,
            FontAttributes = answered || current ? FontAttributes.Bold : FontAttributes.None,
            TextColor = answered ? white : ink,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
        };

        var tap = new TapGestureRecognizer
        {
            Command = new Microsoft.Maui.Controls.Command(() =>
            {
                CloseNavigator();
                // The jump is not awaited; the navigator is closed first so it is already hidden
                // when the new question appears.
                _ = JumpToQuestionAsync(index);
            }),
        };
        cell.GestureRecognizers.Add(tap);

        return cell;
    }

    private async Task JumpToQuestionAsync(int index)
    {
        // The save is awaited before ShowQuestion, so it completes before the view moves to the
        // new index.
        await SaveCurrentAnswerAsync();
        ShowQuestion(index);
    }

    /// <summary>
    /// Both dictionaries are keyed by AttemptQuestionId; current selections are checked first, then
    /// any non-blank saved answer field counts as answered.
    /// </summary>
    private bool IsAnswered(ExamAttemptQuestionDto q)
    {
        if (_selectedIndicesByQuestion.TryGetValue(q.AttemptQuestionId, out var selected) && selected.Count > 0)
        {
            return true;
        }

        if (_answers.TryGetValue(q.AttemptQuestionId, out var answer))
        {
            if (!string.IsNullOrWhiteSpace(answer.SelectedOptionIds)) return true;
            if (!string.IsNullOrWhiteSpace(answer.TextAnswer)) return true;
            if (answer.NumericalAnswer.HasValue) return true;
            if (!string.IsNullOrWhiteSpace(answer.MatchAnswers)) return true;
        }

        return false;
    }

    private void OnDeselectTapped(object sender, TappedEventArgs e)
    {
        var questions = _session?.Questions;
        // Does nothing when there is no session or the current index is out of range.
        if (questions is null || _currentQuestionIndex < 0 || _currentQuestionIndex >= questions.Count)
        {
            return;
        }

        var q = questions[_currentQuestionIndex];
        // Entries are emptied in place rather than removed, so IsAnswered now reports false for
        // this question.
        if (_selectedIndicesByQuestion.TryGetValue(q.AttemptQuestionId, out var selected))
        {
            selected.Clear();
        }
        if (_answers.TryGetValue(q.AttemptQuestionId, out var answer))
        {
            answer.SelectedOptionIds = null;
            answer.TextAnswer = null;
            answer.NumericalAnswer = null;
            answer.MatchAnswers = null;
        }

        // The input is rebuilt so the cleared selection shows at once, and an open navigator drops
        // its answered marker.
        BuildAnswerInput(q);
        RefreshNavigatorIfOpen();
    }

    private void OnInstructionsTapped(object sender, TappedEventArgs e)
    {
        // Instructions go through the same plain-text flattening as passages; missing exam info or
        // blank instructions show a fixed message.
        var text = StripHtmlToText(_examInfo?.Exam?.Instructions);
        InstructionsTextLabel.Text = string.IsNullOrWhiteSpace(text)
            ? "No instructions were provided for this exam."
            : text;
        InstructionsOverlay.IsVisible = true;
    }

    private void OnInstructionsCloseTapped(object sender, TappedEventArgs e)
    {
        InstructionsOverlay.IsVisible = false;
    }

    private void ShowOnly(View visibleView)
    {
        // The animation is started but not awaited, so callers carry on and may change labels
        // while it runs.
        _ = TransitionHelper.ShowOnlyAnimatedAsync(
            visibleView,
            LoadingView, ErrorView, InfoView, TakingView, ResultView);
    }

    /// <summary>
    /// Each tap closes one layer: first the instructions overlay, then the navigator, and only then
    /// stops the timer and invokes _onClose.
    /// </summary>
    private void OnCloseTapped(object sender, TappedEventArgs e)
    {
        if (InstructionsOverlay.IsVisible)
        {
            InstructionsOverlay.IsVisible = false;
            return;
        }

        if (NavigatorPanel.IsVisible)
        {
            CloseNavigator();
            return;
        }

        StopExamTimer();
        _onClose();
    }
}
