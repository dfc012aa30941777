/*
 * Runs the exam-taking screen: the countdown's urgency colours and its stop-and-save on leave, the
 * proctoring warning and hard pause, and the rendering of one question at a time with an answer
 * editor chosen by question type. Answers live in _answers, keyed by attempt question id. Editors
 * and tap handlers change those answer objects in place, and the Next and Previous handlers send
 * the current one through _api before moving. Option selections are also kept as index sets in
 * _selectedIndicesByQuestion, which the option rows read when they redraw. The pause and resume
 * methods share _examTimer, _examDeadline, _isExamPausedForProctoring and _proctoringPausedAt, and
 * resume depends on the deadline that pause leaves in place.
 */
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class ExamView : ContentView
{
    /// <summary>
    /// Applies the low-time highlight on the countdown: turns it red when
    /// urgent, back to the normal colours otherwise.
    /// </summary>
    void ApplyTimerUrgency(bool urgent) {
        if (urgent) {
            // The urgent colours are fixed values; the normal state reads the theme resources
            // WelsatroInk and WelsatroGray100.
            TimerLabel.TextColor = Color.FromArgb("#C0392B");
            TimerBadge.BackgroundColor = Color.FromArgb("#FDECEA");
        } else {
            // The casts assume Application.Current is set and that both resource keys hold Color
            // values; otherwise they throw.
            TimerLabel.TextColor = (Color)Application.Current!.Resources["WelsatroInk"];
            TimerBadge.BackgroundColor = (Color)Application.Current!.Resources["WelsatroGray100"];
        }
    }

    /// <summary>
    /// Shows the exam's question count / total marks / passing % while taking.
    /// The per-question marks stay on the question card — this is the
    /// exam-level summary.
    /// </summary>
    void UpdateTakingHeaderMeta() {
        ExamConfigDto? cfg = _examInfo?.Exam;
        var parts = new List<string>();

        // A loaded question list takes priority over the config's TotalQuestions, which is used
        // only when the list is null. An empty list gives 0, so no question chip is shown.
        int? questionCount = _session?.Questions?.Count ?? cfg?.TotalQuestions;
        if (questionCount is int qc and > 0) {
            // 1 becomes "1 question" and 12 becomes "12 questions".
            parts.Add($"{qc} question{(qc == 1 ? "" : "s")}");
        }

        if (cfg?.TotalMarks is decimal total and > 0) {
            // The decimal comparison treats 1.00 as equal to 1, so a total of 1.00 reads "1 mark"
            // and 2.5 reads "2.5 marks".
            parts.Add($"{FormatMarks(total)} mark{(total == 1 ? "" : "s")}");
        }

        if (cfg?.PassingPercentage is decimal pass and > 0) {
            parts.Add($"{FormatMarks(pass)}% to pass");
        }

        // With all three parts this reads, for example, "20 questions  ·  50 marks  ·  40% to
        // pass". With no parts the label is hidden rather than left blank.
        TakingExamMetaLabel.Text = string.Join("  ·  ", parts);
        TakingExamMetaLabel.IsVisible = parts.Count > 0;
    }

    /// <summary>
    /// Drops the decimals when it's already a whole number (10.00 → "10",
    /// 1.50 → "1.5") so the header chips read cleanly.
    /// </summary>
    static string FormatMarks(decimal value) =>
        value % decimal.One == decimal.Zero
            ? ((long)value).ToString()
            : value.ToString("0.##");

    /// <summary>
    /// Clearing _examDeadline here means a later StopTimerOnLeave has nothing to save, and
    /// ResumeAfterProctoring restarts no timer.
    /// </summary>
    void StopExamTimer() {
        _examTimer?.Stop();
        _examTimer = null;
        _examDeadline = null;
    }

    /// <summary>
    /// Called when the student leaves the exam screen (back / other tab).
    /// Stops the visible countdown so it isn't left ticking on another screen.
    /// </summary>
    public void StopTimerOnLeave() {
        // Save the remaining time first so re-entering the exam can resume
        // instead of treating the attempt as timed out. Skipped while
        // proctoring-paused: the deadline-based pause/resume bookkeeping has
        // shifted it.
        if (!_isExamPausedForProctoring && _examDeadline is { } deadline && _session?.AttemptId is { } attemptId) {
            // Measured against the local clock. A deadline of 10:30:00 checked at 10:25:30 gives
            // 270 seconds. An already expired attempt saves nothing.
            double remaining = (deadline - DateTimeOffset.Now).TotalSeconds;
            if (remaining > 0) {
                ExamTimerStateCache.SaveRemaining(attemptId, remaining);
            }
        }

        // This must come after the save because StopExamTimer nulls the deadline that the save
        // reads.
        StopExamTimer();
    }

    /// <summary>
    /// Shows a non-blocking warning banner at the top of the exam (e.g. "Please
    /// stay in fullscreen mode"). Ignored while the exam is already paused.
    /// </summary>
    public void ShowProctoringWarning(string reason) {
        if (_isExamPausedForProctoring) {
            return;
        }
        // A period is appended to the reason. "Face not visible" becomes "Face not visible. Return
        // to the camera view…".
        ProctoringWarningLabel.Text = $"{reason}. Return to the camera view or the exam will pause and the timer will hold.";
        ProctoringWarningBanner.IsVisible = true;
    }

    /// <summary>
    /// Hard-pauses the exam (e.g. camera obscured, multiple faces detected):
    /// stops the countdown timer, shows a blocking overlay, and locks the
    /// exam screen. Calling again while already paused just updates the
    /// overlay message.
    /// </summary>
    public void PauseForProctoring(string reason) {
        // The message is built before the paused check so that a repeated call can refresh the
        // overlay text.
        string overlayMessage = $"{reason}. The exam and its timer are paused. Return to the camera view to continue.";

        if (_isExamPausedForProctoring) {
            ProctoringOverlayLabel.Text = overlayMessage;
            return;
        }

        // The pause start time is what ResumeAfterProctoring uses to push the deadline back.
        _isExamPausedForProctoring = true;
        _proctoringPausedAt = DateTimeOffset.Now;

        // Only the timer is discarded, not through StopExamTimer, because _examDeadline must
        // survive for the resume shift.
        _examTimer?.Stop();
        _examTimer = null;

        // The blocking overlay replaces any warning banner that was showing.
        ProctoringWarningBanner.IsVisible = false;
        ProctoringOverlayLabel.Text = overlayMessage;
        ProctoringOverlay.IsVisible = true;
        // Disabling TakingView blocks the answer controls and the footer navigation while the
        // overlay is up.
        TakingView.IsEnabled = false;
    }

    /// <summary>
    /// Lifts the proctoring hard pause: shifts the deadline forward by however
    /// long the pause lasted and restarts the countdown.
    /// </summary>
    public void ResumeAfterProctoring() {
        // If no hard pause happened, only a warning was showing, so clearing the banner is all
        // that resume needs to do.
        if (!_isExamPausedForProctoring) {
            ProctoringWarningBanner.IsVisible = false;
            return;
        }

        _isExamPausedForProctoring = false;

        // The deadline moves by the length of the pause. With a deadline of 10:30, a pause at
        // 10:20 and a resume at 10:23, the new deadline is 10:33. With no deadline, no timer is
        // restarted.
        if (_examDeadline is { } deadline && _proctoringPausedAt is { } pausedAt) {
            _examDeadline = deadline + (DateTimeOffset.Now - pausedAt);

            // A new timer is created because the pause discarded the old one, so only one tick
            // handler is running.
            _examTimer = Dispatcher.CreateTimer();
            _examTimer.Interval = TimeSpan.FromSeconds(1);
            _examTimer.Tick += (_, _) => OnExamTimerTick();
            _examTimer.Start();

            // An immediate tick updates the countdown without waiting for the first one-second
            // interval.
            OnExamTimerTick();
        }

        _proctoringPausedAt = null;
        ProctoringOverlay.IsVisible = false;
        TakingView.IsEnabled = true;
        ProctoringWarningBanner.IsVisible = false;
    }

    // -----------------------------------------------------------------
    // Question navigation
    // -----------------------------------------------------------------

    /// <summary>
    /// Seeds the in-memory answer map from whatever the server returned with
    /// the session. A resumed attempt therefore starts out already checked off
    /// in the navigator and showing its saved selections.
    /// </summary>
    void LoadAnswersFromSession() {
        // Both maps are cleared so that nothing from an earlier session carries into this one.
        _answers.Clear();
        _selectedIndicesByQuestion.Clear();

        foreach (ExamAttemptQuestionDto question in _session?.Questions ?? []) {
            // Entries are keyed by AttemptQuestionId, so a repeated id keeps the last question's
            // values. A null review flag becomes false.
            _answers[question.AttemptQuestionId] = new SaveAttemptAnswerRequest {
                AttemptQuestionId = question.AttemptQuestionId,
                SelectedOptionIds = question.SelectedOptionIds,
                TextAnswer = question.TextAnswer,
                NumericalAnswer = question.NumericalAnswer,
                MatchAnswers = question.MatchAnswers,
                IsMarkedForReview = question.IsMarkedForReview ?? false,
            };

            // Compute where the resumed selection lands in this question's
            // options so the selected-index map mirrors the server's selection.
            var selectedIds = ParseOptionIds(question.SelectedOptionIds);
            // An index set is stored only when at least one id parses and the question has
            // options. Otherwise GetSelectedIndices later starts the question with an empty set.
            // With options [A, B, C] and saved ids for C and A, the result is {0, 2}.
            if (selectedIds.Count > 0 && question.Options is { Count: > 0 } resumedOptions) {
                var indices = new HashSet<int>();
                for (int i = 0; i < question.Options.Count; i++) {
                    if (selectedIds.Contains(question.Options[i].Id)) {
                        indices.Add(i);
                    }
                }
                _selectedIndicesByQuestion[question.AttemptQuestionId] = indices;
            }
        }
    }

    void ShowQuestion(int index) {
        List<ExamAttemptQuestionDto> questions = _session?.Questions ?? [];
        // An out-of-range index is ignored, and the current question and _currentQuestionIndex
        // stay as they were.
        if (questions.Count == 0 || index < 0 || index >= questions.Count) {
            return;
        }

        _currentQuestionIndex = index;
        ExamAttemptQuestionDto question = questions[index];

        TakingExamTitleLabel.Text = string.IsNullOrWhiteSpace(_examName) ? "Exam" : _examName!;
        // The display is 1-based. Index 2 of 10 shows "3 of 10" and sets the progress bar to 0.3.
        QuestionProgressLabel.Text = $"{index + 1} of {questions.Count}";
        QuestionsNavButtonLabel.Text = $"Questions ({index + 1} of {questions.Count})";
        ExamProgressBar.Progress = questions.Count > 0 ? (double)(index + 1) / questions.Count : 0;

        // A missing or non-positive QuestionNumber falls back to the question's position.
        int questionNumber = question.QuestionNumber > 0 ? question.QuestionNumber : index + 1;
        QuestionNumberLabel.Text = $"Q {questionNumber} )";
        // The per-question marks chip is hidden when marks are null or not positive.
        if (question.Marks is decimal qMarks and > 0) {
            QuestionMarksLabel.Text = $"{FormatMarks(qMarks)} mark{(qMarks == 1 ? "" : "s")}";
            QuestionMarksLabel.IsVisible = true;
        } else {
            QuestionMarksLabel.IsVisible = false;
        }

        ShowPassage(question);

        string questionText = StripHtmlToText(question.QuestionText);
        QuestionTextLabel.Text = string.IsNullOrWhiteSpace(questionText) ? "(no question text)" : questionText;
        ShowImage(QuestionImage, question.QuestionImageUrl);

        // Previous is hidden on the first question and Next on the last.
        PreviousButton.IsVisible = index > 0;
        NextButton.IsVisible = index < questions.Count - 1;

        // The editor is rebuilt for the newly shown question before the navigator is refreshed.
        BuildAnswerInput(question);
        RefreshNavigatorIfOpen();
        // The scroll goes back to the top without animation, and the returned task is not awaited.
        QuestionScroll.ScrollToAsync(0, 0, false);
    }

    /// <summary>
    /// Renders the answer editor for the current question's type.
    /// </summary>
    void BuildAnswerInput(ExamAttemptQuestionDto question) {
        // Old controls are removed each time because option taps call this method again to redraw
        // the selection state.
        AnswerInputContainer.Children.Clear();

        // An empty answer is created and stored so that every handler below changes the same
        // instance that SaveCurrentAnswerAsync later reads.
        if (!_answers.TryGetValue(question.AttemptQuestionId, out SaveAttemptAnswerRequest? answer)) {
            answer = new SaveAttemptAnswerRequest { AttemptQuestionId = question.AttemptQuestionId };
            _answers[question.AttemptQuestionId] = answer;
        }

        // The type id is trimmed and lowercased, so " MultiCorrect" matches "multicorrect". An
        // unknown type gets single-select when it has options and free text otherwise.
        string questionTypeId = (question.QuestionTypeId ?? string.Empty).Trim().ToLowerInvariant();
        switch (questionTypeId) {
            case "objective":
            case "truefalse":
                BuildSingleSelectOptions(question, answer);
                break;

            case "multicorrect":
                BuildMultiSelectOptions(question, answer);
                break;

            case "fillintheblank":
            case "subjective":
                BuildTextInput(answer);
                break;

            case "numericalanswer":
                BuildNumericalInput(answer);
                break;

            case "matchthepair":
                BuildMatchFallback(answer);
                break;

            default:
                if (question.Options is { Count: > 0 }) {
                    BuildSingleSelectOptions(question, answer);
                } else {
                    BuildTextInput(answer);
                }
                break;
        }
    }

    void BuildSingleSelectOptions(ExamAttemptQuestionDto question, SaveAttemptAnswerRequest answer) {
        var options = question.Options ?? [];
        // This set is the one stored in _selectedIndicesByQuestion, so changing it inside the tap
        // handler updates the shared state.
        var selected = GetSelectedIndices(question.AttemptQuestionId);

        for (int i = 0; i < options.Count; i++) {
            ExamAttemptOptionDto option = options[i];
            // The for-loop variable is a single shared variable. Without this copy, every tap
            // handler would see options.Count.
            int index = i;
            bool isSelected = selected.Contains(index);
            AnswerInputContainer.Children.Add(BuildOptionRow(i + 1, option.OptionText, option.OptionImageUrl, false, isSelected, () => {
                selected.Clear();
                selected.Add(index);
                // Tapping replaces any earlier choice. The answer holds that one option's Guid as
                // a string, which is the form ParseOptionIds reads back.
                answer.SelectedOptionIds = option.Id.ToString();
                BuildAnswerInput(question);
                RefreshNavigatorIfOpen();
            }));
        }
    }

    void BuildMultiSelectOptions(ExamAttemptQuestionDto question, SaveAttemptAnswerRequest answer) {
        var options = question.Options ?? [];
        var selected = GetSelectedIndices(question.AttemptQuestionId);

        for (int i = 0; i < options.Count; i++) {
            ExamAttemptOptionDto option = options[i];
            int index = i;
            bool isSelected = selected.Contains(index);
            // Tapping toggles the option's index in the shared set and rewrites SelectedOptionIds
            // as comma-separated Guids. Picking options 1 and 3 gives "id1,id3".
            AnswerInputContainer.Children.Add(BuildOptionRow(i + 1, option.OptionText, option.OptionImageUrl, true, isSelected, () => {
                if (selected.Contains(index)) {
                    selected.Remove(index);
                    answer.SelectedOptionIds = string.Join(",", selected.Select(idx => options[idx].Id.ToString()));
                } else {
                    selected.Add(index);
                    answer.SelectedOptionIds = string.Join(",", selected.OrderBy(idx => idx).Select(idx => options[idx].Id.ToString()));
                }
                // The whole editor is redrawn so every row reflects the updated selection.
                BuildAnswerInput(question);
                RefreshNavigatorIfOpen();
            }));
        }
    }

    HashSet<int> GetSelectedIndices(Guid attemptQuestionId) {
        // A new empty set is stored on first use so that later changes by callers are kept.
        if (!_selectedIndicesByQuestion.TryGetValue(attemptQuestionId, out HashSet<int>? selected)) {
            selected = [];
            _selectedIndicesByQuestion[attemptQuestionId] = selected;
        }
        return selected;
    }

    static HashSet<Guid> ParseOptionIds(string? raw) {
        var ids = new HashSet<Guid>();
        if (string.IsNullOrWhiteSpace(raw)) {
            return ids;
        }

        // Blank and whitespace-only pieces are dropped and strings that are not Guids are skipped.
        // A repeated id collapses into one entry.
        foreach (string part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            if (Guid.TryParse(part, out Guid id)) {
                ids.Add(id);
            }
        }
        return ids;
    }

    static View BuildOptionRow(int number, string? text, string? imageUrl, bool isMulti, bool isSelected, Action onTap) {
        var gold = (Color)Application.Current!.Resources["WelsatroGold"];
        var borderColor = (Color)Application.Current!.Resources["WelsatroBorder"];
        var ink = (Color)Application.Current!.Resources["WelsatroInk"];

        var card = new Border {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Stroke = isSelected ? gold : borderColor,
            StrokeThickness = isSelected ? 2 : 1,
            BackgroundColor = isSelected
                ? (Color)Application.Current!.Resources["WelsatroActiveBg"]
                : (Color)Application.Current!.Resources["WelsatroWhite"],
            Padding = new Thickness(14, 10),
        };

        var numberLabel = new Label {
            Text = $"{number}.",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = ink,
            VerticalOptions = LayoutOptions.Center,
        };

        // On a 22×22 marker, a radius of 11 draws a circle for single-select and a radius of 4
        // draws a rounded square for multi-select.
        var marker = new Border {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = isMulti ? 4 : 11 },
            Stroke = isSelected ? gold : borderColor,
            StrokeThickness = 1.5,
            BackgroundColor = isSelected ? gold : Colors.Transparent,
            WidthRequest = 22,
            HeightRequest = 22,
            Padding = 0,
            VerticalOptions = LayoutOptions.Center,
        };
        marker.Content = isSelected
            ? new Label {
                Text = "✓",
                TextColor = Colors.White,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
            }
            : null;

        var body = new VerticalStackLayout {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center,
        };
        if (!string.IsNullOrWhiteSpace(text)) {
            body.Children.Add(new Label {
                Text = text,
                FontSize = 14,
                TextColor = ink,
                FontAttributes = isSelected ? FontAttributes.Bold : FontAttributes.None,
                VerticalOptions = LayoutOptions.Center,
            });
        }

        // The image is added only when BuildRemoteImage returns one.
        Image? image = BuildRemoteImage(imageUrl, 280, false);
        if (image is not null) {
            body.Children.Add(image);
        }

        // This placeholder keeps an option that has neither text nor image visible and tappable.
        if (body.Children.Count == 0) {
            body.Children.Add(new Label { Text = "(option)", FontSize = 14, TextColor = ink });
        }

        // The number and marker columns take only the width they need, and the option body takes
        // the rest.
        var grid = new Grid {
            ColumnDefinitions = {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 10,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(numberLabel, 0);
        grid.Children.Add(numberLabel);
        Grid.SetColumn(marker, 1);
        grid.Children.Add(marker);
        Grid.SetColumn(body, 2);
        grid.Children.Add(body);

        card.Content = grid;
        // The tap recognizer sits on the whole card, so tapping anywhere on the row runs onTap.
        card.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(onTap) });
        return card;
    }

    void BuildTextInput(SaveAttemptAnswerRequest answer) {
        var editor = new Editor {
            Placeholder = "Type your answer…",
            Text = answer.TextAnswer,
            AutoSize = EditorAutoSizeOption.TextChanges,
            HeightRequest = 100,
            BackgroundColor = Colors.Transparent,
            TextColor = (Color)Application.Current!.Resources["WelsatroInk"],
        };
        // Each edit goes straight into the stored answer. Nothing is sent to the server until the
        // student navigates.
        editor.TextChanged += (_, e) => answer.TextAnswer = e.NewTextValue;
        AnswerInputContainer.Children.Add(WrapInBorder(editor));
    }

    void BuildNumericalInput(SaveAttemptAnswerRequest answer) {
        var entry = new Entry {
            Placeholder = "Enter a number…",
            Text = answer.NumericalAnswer?.ToString(),
            Keyboard = Keyboard.Numeric,
            BackgroundColor = Colors.Transparent,
            TextColor = (Color)Application.Current!.Resources["WelsatroInk"],
        };
        entry.TextChanged += (_, e) => {
            // Empty or unparsable text stores null rather than keeping the last valid number.
            // Parsing follows the current culture's decimal separator.
            answer.NumericalAnswer = decimal.TryParse(e.NewTextValue, out decimal parsed) ? parsed : null;
        };
        AnswerInputContainer.Children.Add(WrapInBorder(entry));
    }

    void BuildMatchFallback(SaveAttemptAnswerRequest answer) {
        AnswerInputContainer.Children.Add(new Label {
            Text = "Matching questions aren't fully supported in this app yet — enter your answer as text below.",
            FontSize = 12,
            TextColor = (Color)Application.Current!.Resources["WelsatroGray500"],
        });

        var editor = new Editor {
            Placeholder = "Enter match answers…",
            Text = answer.MatchAnswers,
            AutoSize = EditorAutoSizeOption.TextChanges,
            HeightRequest = 80,
            BackgroundColor = Colors.Transparent,
            TextColor = (Color)Application.Current!.Resources["WelsatroInk"],
        };
        // Matching answers are kept as raw text in MatchAnswers, with no structure applied.
        editor.TextChanged += (_, e) => answer.MatchAnswers = e.NewTextValue;
        AnswerInputContainer.Children.Add(WrapInBorder(editor));
    }

    /// <summary>
    /// Text, numeric and match editors all share this rounded, bordered look.
    /// </summary>
    static Border WrapInBorder(View content) => new() {
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
        Stroke = (Color)Application.Current!.Resources["WelsatroBorder"],
        StrokeThickness = 1,
        BackgroundColor = (Color)Application.Current!.Resources["WelsatroWhite"],
        Padding = new Thickness(14, 10),
        Content = content,
    };

    // -----------------------------------------------------------------
    // Footer navigation + submit
    // -----------------------------------------------------------------

    async void OnNextTapped(object sender, TappedEventArgs e) {
        await SaveCurrentAnswerAsync();
        // The save runs even on the last question. With no question list, the `?? 1` makes the
        // bound 0, so no move happens.
        if (_currentQuestionIndex < (_session?.Questions?.Count ?? 1) - 1) {
            ShowQuestion(_currentQuestionIndex + 1);
        }
    }

    async void OnPreviousTapped(object sender, TappedEventArgs e) {
        await SaveCurrentAnswerAsync();
        // Like Next, Previous saves first, so the answer is sent even on the first question, where
        // no move follows.
        if (_currentQuestionIndex > 0) {
            ShowQuestion(_currentQuestionIndex - 1);
        }
    }

    /// <summary>
    /// Sends the current answer to the server before moving on. A save failure
    /// banners but still lets the student navigate — the answer stays in memory.
    /// </summary>
    async Task SaveCurrentAnswerAsync() {
        // Nothing is sent when there is no session or the current index is outside the question
        // list.
        if (_session is null || _session.Questions is not { } questions
            || _currentQuestionIndex < 0 || _currentQuestionIndex >= questions.Count) {
            return;
        }

        ExamAttemptQuestionDto question = questions[_currentQuestionIndex];
        // An answer is missing only if BuildAnswerInput never ran for this question.
        if (!_answers.TryGetValue(question.AttemptQuestionId, out SaveAttemptAnswerRequest? answer)) {
            return;
        }

        (bool ok, string? error, _) = await _api.SaveAnswerAsync(_session.AttemptId, answer);
        // A failed save shows the status banner and a later success hides it again. Navigation
        // goes ahead either way.
        TakingStatusBorder.IsVisible = !ok;
        if (!ok) {
            TakingStatusLabel.Text = error ?? "Couldn't save your answer.";
        }
    }

    async void OnSubmitTapped(object sender, TappedEventArgs e) => await SubmitExamAsync(false);
}
