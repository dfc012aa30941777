using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// Exam screen for "exam"-type content.
///
/// Three states drive the whole lifecycle:
///
///   1. Pre-Exam — loads the exam info. If there's an active attempt, shows a
///      "Resume Exam" CTA; otherwise "Start Exam".
///
///   2. Taking Exam — header with name, question meta and a timer badge; a
///      question card; footer navigation; and the Section Navigator.
///      When the timer runs out the exam is submitted automatically.
///
///   3. Post-Submission — the result is rendered in an in-panel result view.
///
/// Failures surface as friendly errors; CrashLogger gets the technical detail.
/// </summary>
public partial class ExamView : ContentView
{
    private readonly int _courseContentId;
    private readonly Action _onClose;

    private readonly ExamApiService _api = new();

    private ExamInfoPageDto? _examInfo;
    private ExamAttemptSessionDto? _session;
    private readonly Dictionary<Guid, SaveAttemptAnswerRequest> _answers = new();
    private int _currentQuestionIndex;
    private string? _examName;

    // Per-question multi-select state: the selected option indices, keyed by question.
    private readonly Dictionary<Guid, HashSet<int>> _selectedIndicesByQuestion = new();

    // The exam timer. Counts down to a deadline taken from the server's
    // remaining time, else the attempt's StartedAt + duration, else the
    // locally cached seconds-remaining snapshot.
    private IDispatcherTimer? _examTimer;
    private DateTimeOffset? _examDeadline;
    private bool _isSubmitting;

    // Proctoring pause state.
    private bool _isExamPausedForProctoring;
    private DateTimeOffset? _proctoringPausedAt;

    // Passage panel state: the section's shared passage renders in a card
    // above the question card, with a collapsed preview for long text.
    private const int PassagePreviewCharLimit = 300;
    private bool _passageExpanded;


    public ExamView(int courseContentId, Action onClose, Action<Guid>? onAttemptStarted = null)
    {
        InitializeComponent();
        _courseContentId = courseContentId;
        _onClose = onClose;
        _onAttemptStarted = onAttemptStarted;
        // Discarded on purpose: LoadInfoAsync catches its own exceptions and shows the error view,
        // so the constructor does not wait on it.
        _ = LoadInfoAsync();
    }

    // Notified with the AttemptId once an attempt is started or resumed.
    // Optional for callers that don't care.
    private readonly Action<Guid>? _onAttemptStarted;



    private async System.Threading.Tasks.Task LoadInfoAsync()
    {
        ShowOnly(LoadingView);
        try
        {
            // Either a failed call or a missing payload leads to the error view, using the
            // server's message when one is given.
            var (ok, message, info) = await _api.GetExamInfoAsync(_courseContentId);
            if (!ok || info is null)
            {
                ErrorLabel.Text = message ?? "Couldn't load this exam.";
                ShowOnly(ErrorView);
                return;
            }

            _examInfo = info;
            PopulateInfoView(info);
            ShowOnly(InfoView);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "ExamView.LoadInfo");
            ErrorLabel.Text = "Couldn't load this exam. Please try again.";
            ShowOnly(ErrorView);
        }
    }

    private void PopulateInfoView(ExamInfoPageDto info)
    {
        var exam = info.Exam;
        var attempts = info.Attempts;

        _examName = exam?.Name;
        ExamTitleLabel.Text = string.IsNullOrWhiteSpace(exam?.Name) ? "Exam" : exam!.Name;
        ExamInstructionsLabel.IsVisible = !string.IsNullOrWhiteSpace(exam?.Instructions);
        ExamInstructionsLabel.Text = exam?.Instructions;
        DurationValueLabel.Text = exam?.DurationMinutes is not null ? $"{exam.DurationMinutes} min" : "—";
        QuestionCountValueLabel.Text = exam?.TotalQuestions?.ToString() ?? "—";
        // With a cap the label reads "used/max", e.g. "1/3"; with no cap it shows just the used
        // count, or "0".
        AttemptsValueLabel.Text = exam?.MaxAttempts is not null
            ? $"{exam.AttemptsUsed ?? 0}/{exam.MaxAttempts}"
            : (exam?.AttemptsUsed?.ToString() ?? "0");
        var activeAttemptId = attempts?.HasActiveAttempt == true ? attempts.ActiveAttemptId : null;
        StartButtonLabel.Text = activeAttemptId is not null ? "Resume Exam" : "Start Exam";

        // Latest-attempt summary only: the info screen shows just the most
        // recent attempt. Sorted by AttemptNumber desc, ties broken by
        // StartedAt desc.
        AttemptHistoryContainer.Children.Clear();
        // Attempts with no number sort below all numbered ones, and those with no start time sort
        // last among equal numbers.
        var latestAttempt = attempts?.Attempts?
            .OrderByDescending(a => a.AttemptNumber ?? int.MinValue)
            .ThenByDescending(a => a.StartedAt ?? DateTimeOffset.MinValue)
            .FirstOrDefault();
        if (latestAttempt is not null)
        {
            AttemptHistoryContainer.Children.Add(new Label
            {
                Text = "Latest attempt",
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Application.Current!.Resources["WelsatroGray500"],
            });
            AttemptHistoryContainer.Children.Add(BuildAttemptHistoryRow(latestAttempt));
        }

        // Hidden only when the exam says attempts are not allowed and nothing is in progress; a
        // missing CanAttempt still shows the button.
        StartButton.IsVisible = exam?.CanAttempt != false || activeAttemptId is not null;
    }

    private static View BuildAttemptHistoryRow(ExamAttemptSummaryDto attempt)
    {
        var (backgroundKey, borderKey, textColorKey, displayText) = attempt.IsPassed switch
        {
            true => ("WelsatroGreenBg", "WelsatroGreenBorder", "WelsatroGreenText", "Passed"),
            false => ("WelsatroRedBg", "WelsatroRedBorder", "WelsatroRedText", "Failed"),
            null => attempt.Status?.ToLowerInvariant() == "inprogress"
                ? ("WelsatroAmberBg", "WelsatroAmberBorder", "WelsatroAmberText", "In Progress")
                : ("WelsatroGray100", "WelsatroBorder", "WelsatroGray500", attempt.Status ?? "Unknown"),
        };

        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };

        row.Add(new Label
        {
            Text = attempt.SubmittedAt is { } submitted
                ? submitted.ToLocalTime().ToString("dd MMM yyyy, h:mm tt")
                : (attempt.StartedAt is { } started
                    ? $"Started {started.ToLocalTime():dd MMM yyyy}"
                    : "—"),
            FontSize = 12,
            TextColor = (Color)Application.Current!.Resources[textColorKey],
            VerticalOptions = LayoutOptions.Center,
        }, 0);

        row.Add(new Label
        {
            Text = attempt.Percentage is { } pct ? $"{pct:F0}% — {displayText}" : displayText,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current!.Resources[textColorKey],
            VerticalOptions = LayoutOptions.Center,
        }, 1);

        return new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Stroke = (Color)Application.Current!.Resources[borderKey],
            BackgroundColor = (Color)Application.Current!.Resources[backgroundKey],
            StrokeThickness = 1,
            Padding = new Thickness(12, 8),
            Content = row,
        };
    }

    private async void OnStartOrResumeTapped(object? sender, TappedEventArgs e)
    {
        ShowOnly(LoadingView);
        try
        {
            // The same active-attempt rule as the info screen, so the button label and the action
            // it takes always agree.
            var activeAttemptId = _examInfo?.Attempts?.HasActiveAttempt == true ? _examInfo.Attempts.ActiveAttemptId : null;
            var (ok, message, session) = activeAttemptId is { } resumeId
                ? await _api.GetAttemptAsync(resumeId)
                : await _api.StartExamAsync(_courseContentId);

            if (!ok || session is null)
            {
                ErrorLabel.Text = message ?? "Couldn't start this exam.";
                ShowOnly(ErrorView);
                return;
            }

            _session = session;
            // Raised before answers load and the view switches, and only once a session has come
            // back successfully.
            _onAttemptStarted?.Invoke(_session.AttemptId);
            LoadAnswersFromSession();
            UpdateTakingHeaderMeta();
            ShowQuestion(0);
            ShowOnly(TakingView);
            StartExamTimer();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "ExamView.StartOrResume");
            ErrorLabel.Text = "Couldn't start this exam. Please try again.";
            ShowOnly(ErrorView);
        }
    }

    private void StartExamTimer()
    {
        // Stopping any running timer first keeps a second start or resume from leaving two timers
        // ticking and submitting twice.
        StopExamTimer();

        var exam = _examInfo?.Exam;
        // Session carries the bound/duration — fall back to the exam config
        // if the attempt didn't return them.
        var isTimeBound = _session?.IsTimeBound ?? exam?.IsTimeBound ?? false;
        var durationMinutes = _session?.DurationMinutes ?? exam?.DurationMinutes;
        // A zero, negative or missing duration counts as untimed, so the badge stays hidden and
        // nothing is ever auto-submitted.
        if (!isTimeBound || durationMinutes is null or <= 0)
        {
            TimerBadge.IsVisible = false;
            return;
        }
        // The seconds-remaining snapshot a prior launch established is used
        // only when the server reports neither remaining time nor a start time.
        var attemptId = _session?.AttemptId;
        var cached = attemptId is { } a ? ExamTimerStateCache.LoadRemaining(a) : null;
        if (cached is { } cachedSeconds && cachedSeconds > 0
            && _session?.TimeRemainingSeconds is null && _session?.StartedAt is null)
        {
            // The cached snapshot is used only when the server gives no timing at all; a cached
            // 0 or negative value falls through to the full-duration fallback instead.
            _examDeadline = DateTimeOffset.Now.AddSeconds(cachedSeconds);
        }
        else if (_session?.TimeRemainingSeconds is { } remainingSeconds && remainingSeconds > 0)
        {
            _examDeadline = DateTimeOffset.Now.AddSeconds(remainingSeconds);
        }
        else if (_session?.StartedAt is { } startedAt)
        {
            // Only reached when the server seconds are not positive; a StartedAt far
            // enough in the past yields a deadline already passed, so the first tick submits at
            // once.
            _examDeadline = startedAt.AddMinutes(durationMinutes.Value);
        }
        else
        {
            // Last resort with no start time known: the full duration counts from now, e.g. 45
            // minutes gives a deadline 45 minutes ahead.
            _examDeadline = DateTimeOffset.Now.AddMinutes(durationMinutes.Value);
        }
        TimerBadge.IsVisible = true;
        _examTimer = Dispatcher.CreateTimer();
        _examTimer.Interval = TimeSpan.FromSeconds(1);
        _examTimer.Tick += (_, _) => OnExamTimerTick();
        _examTimer.Start();
        // Runs one tick immediately so the badge shows the time at once instead of staying blank
        // for the first second.
        OnExamTimerTick();
    }

    private void OnExamTimerTick()
    {
        // With no deadline set there is nothing to count down, so the tick does nothing.
        if (_examDeadline is not { } deadline) return;

        var remaining = deadline - DateTimeOffset.Now;
        if (remaining <= TimeSpan.Zero)
        {
            // Time is up: clear the cached snapshot and submit automatically.
            TimerLabel.Text = "0:00";
            ApplyTimerUrgency(true);
            if (_session?.AttemptId is { } expiredId)
            {
                // The snapshot is cleared before submitting so a later relaunch of this attempt
                // cannot restore an expired countdown.
                ExamTimerStateCache.Clear(expiredId);
            }
            // The timer stops before the submit call so later ticks cannot reach this branch again
            // and submit repeatedly.
            StopExamTimer();
            SubmitExamAsync(true);
            return;
        }

        var attempt = _session?.AttemptId;
        if (attempt is { } id)
        {
            // Saved on every tick, so after a cold relaunch at most about one second of elapsed
            // time is lost.
            ExamTimerStateCache.SaveRemaining(id, remaining.TotalSeconds);
        }

        // The hours part appears only from one hour up, e.g. 3725 seconds shows "1:02:05" and 125
        // seconds shows "2:05".
        TimerLabel.Text = remaining.Hours > 0
            ? remaining.ToString("h\\:mm\\:ss")
            : remaining.ToString("m\\:ss");

        // The urgent style applies in the final minute, 60 seconds included.
        ApplyTimerUrgency(remaining <= TimeSpan.FromMinutes(1));
    }
}
