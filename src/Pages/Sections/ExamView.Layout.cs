/*
 * Builds the exam screen in code. InitializeComponent creates each named control through small
 * local helpers, attaches its tap handlers and puts every state view and overlay layer into the
 * same row of one root grid. The order of that final loop sets the drawing order: later children
 * draw over earlier ones, so ProctoringOverlay covers the navigator and the instructions. The
 * fields below are non-null only after InitializeComponent runs, which its MemberNotNull attribute
 * tells the compiler.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls.Shapes;

namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// The view's UI, built in code (ExamView.xaml is another screen and is not built). A close bar on
/// top; below it the five states ShowOnly switches (loading, error, info, taking, result) share one
/// cell with the layers drawn over them: navigator backdrop and panel, instructions overlay and the
/// proctoring overlay.
/// </summary>
public partial class ExamView
{
    /// <summary>
    /// Each label is built by the Text helper, which reads its colour from application resources; a
    /// missing resource key throws while the screen is being built.
    /// </summary>
    private Label ExamTitleLabel, ExamInstructionsLabel, DurationValueLabel, QuestionCountValueLabel, AttemptsValueLabel,
        StartButtonLabel, ErrorLabel, TimerLabel, ProctoringWarningLabel, ProctoringOverlayLabel, TakingExamTitleLabel,
        QuestionProgressLabel, QuestionsNavButtonLabel, QuestionNumberLabel, QuestionMarksLabel, QuestionTextLabel,
        TakingExamMetaLabel, TakingStatusLabel, SubmitButtonLabel, LoadingLabel, ResultStatusLabel, ResultScoreLabel,
        ResultBreakdownLabel, PassageTitleLabel, PassageCollapsedLabel, InstructionsTextLabel;
    private VerticalStackLayout AttemptHistoryContainer, AnswerInputContainer, PassageContentContainer, NavigatorSectionsContainer;
    /// <summary>
    /// These are Borders with a TapGestureRecognizer, not Buttons, so their taps reach the handlers
    /// through Tapped.
    /// </summary>
    private Border StartButton, TimerBadge, ProctoringWarningBanner, PreviousButton, NextButton, TakingStatusBorder,
        ResultStatusBadge, PassageCard, NavigatorPanel;
    /// <summary>
    /// Typed as View so each one can be a ScrollView, Grid, stack or BoxView; switching them only
    /// needs IsVisible.
    /// </summary>
    private View LoadingView, ErrorView, InfoView, TakingView, ResultView, ProctoringOverlay, NavigatorBackdrop, InstructionsOverlay;
    private ProgressBar ExamProgressBar;
    private Image QuestionImage;
    private ScrollView QuestionScroll;
    /// <summary>
    /// The only real Button on the screen, so it is wired through Clicked rather than a gesture
    /// recognizer.
    /// </summary>
    private Button PassageToggleButton;

    /// <summary>
    /// Creates every named element and assigns its field; StyleId carries the name, as x:Name would.
    /// Only LoadingView starts visible; the timer badge, banners, passage card and all layers start
    /// hidden until the code shows them.
    /// </summary>
    [MemberNotNull(nameof(ExamTitleLabel), nameof(ExamInstructionsLabel), nameof(DurationValueLabel), nameof(QuestionCountValueLabel),
        nameof(AttemptsValueLabel), nameof(StartButtonLabel), nameof(ErrorLabel), nameof(TimerLabel), nameof(ProctoringWarningLabel),
        nameof(ProctoringOverlayLabel), nameof(TakingExamTitleLabel), nameof(QuestionProgressLabel), nameof(QuestionsNavButtonLabel),
        nameof(QuestionNumberLabel), nameof(QuestionMarksLabel), nameof(QuestionTextLabel), nameof(TakingExamMetaLabel),
        nameof(TakingStatusLabel), nameof(SubmitButtonLabel), nameof(LoadingLabel), nameof(ResultStatusLabel), nameof(ResultScoreLabel),
        nameof(ResultBreakdownLabel), nameof(PassageTitleLabel), nameof(PassageCollapsedLabel), nameof(InstructionsTextLabel),
        nameof(AttemptHistoryContainer), nameof(AnswerInputContainer), nameof(PassageContentContainer), nameof(NavigatorSectionsContainer),
        nameof(StartButton), nameof(TimerBadge), nameof(ProctoringWarningBanner), nameof(PreviousButton), nameof(NextButton),
        nameof(TakingStatusBorder), nameof(ResultStatusBadge), nameof(PassageCard), nameof(NavigatorPanel), nameof(LoadingView),
        nameof(ErrorView), nameof(InfoView), nameof(TakingView), nameof(ResultView), nameof(ProctoringOverlay), nameof(NavigatorBackdrop),
        nameof(InstructionsOverlay), nameof(ExamProgressBar), nameof(QuestionImage), nameof(QuestionScroll), nameof(PassageToggleButton))]
    private void InitializeComponent()
    {
        static Color C(string key) => (Color)Application.Current!.Resources[key];
        static T Named<T>(T element, string name) where T : Element { element.StyleId = name; return element; }
        static Label Text(string text, double size, string color, bool bold = false) => new()
        {
            Text = text, FontSize = size, TextColor = C(color), FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None
        };
        static Border Box(View? content, string bg, string stroke, Thickness padding, double radius = 8) => new()
        {
            StrokeShape = new RoundRectangle { CornerRadius = radius }, StrokeThickness = 1,
            Stroke = C(stroke), BackgroundColor = C(bg), Padding = padding, Content = content
        };
        static T Tappable<T>(T view, EventHandler<TappedEventArgs> handler) where T : View
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += handler;
            view.GestureRecognizers.Add(tap);
            return view;
        }
        static Border GoldButton(Label label, EventHandler<TappedEventArgs> handler)
        {
            label.TextColor = C("WelsatroWhite");
            label.HorizontalOptions = LayoutOptions.Center;
            return Tappable(Box(label, "WelsatroGold", "WelsatroGold", new Thickness(20, 12)), handler);
        }
        static Border PlainButton(string text, EventHandler<TappedEventArgs> handler) =>
            Tappable(Box(Text(text, 13, "WelsatroInk", true), "WelsatroWhite", "WelsatroBorder", new Thickness(16, 10)), handler);
        static View Stat(string caption, Label value) => new VerticalStackLayout { Spacing = 2, Children = { Text(caption, 12, "WelsatroGray500"), value } };
        static View Centered(params View[] views)
        {
            var stack = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(24), VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
            foreach (var view in views) stack.Children.Add(view);
            return stack;
        }

        // Loading and error
        LoadingLabel = Named(Text("Loading exam…", 14, "WelsatroGray500"), "LoadingLabel");
        LoadingView = Named(Centered(new ActivityIndicator { IsRunning = true, Color = C("WelsatroGold") }, LoadingLabel), "LoadingView");
        ErrorLabel = Named(Text("", 14, "WelsatroRedText"), "ErrorLabel");
        ErrorLabel.HorizontalTextAlignment = TextAlignment.Center;
        ErrorView = Named(Centered(ErrorLabel), "ErrorView");
        ErrorView.IsVisible = false;

        // Info
        ExamTitleLabel = Named(Text("Exam", 22, "WelsatroInk", true), "ExamTitleLabel");
        ExamInstructionsLabel = Named(Text("", 14, "WelsatroGray500"), "ExamInstructionsLabel");
        ExamInstructionsLabel.TextType = TextType.Html;
        DurationValueLabel = Named(Text("—", 16, "WelsatroInk", true), "DurationValueLabel");
        QuestionCountValueLabel = Named(Text("—", 16, "WelsatroInk", true), "QuestionCountValueLabel");
        AttemptsValueLabel = Named(Text("—", 16, "WelsatroInk", true), "AttemptsValueLabel");
        var stats = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star), new(GridLength.Star) } };
        stats.Add(Stat("Duration", DurationValueLabel), 0);
        stats.Add(Stat("Questions", QuestionCountValueLabel), 1);
        stats.Add(Stat("Attempts", AttemptsValueLabel), 2);
        AttemptHistoryContainer = Named(new VerticalStackLayout { Spacing = 6 }, "AttemptHistoryContainer");
        StartButtonLabel = Named(Text("Start Exam", 15, "WelsatroWhite", true), "StartButtonLabel");
        StartButton = Named(GoldButton(StartButtonLabel, OnStartOrResumeTapped), "StartButton");
        InfoView = Named(new ScrollView
        {
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(24), Spacing = 16,
                Children = { ExamTitleLabel, ExamInstructionsLabel, Box(stats, "WelsatroWhite", "WelsatroBorder", new Thickness(16, 12)), AttemptHistoryContainer, StartButton }
            }
        }, "InfoView");

        // Taking: header
        TakingExamTitleLabel = Named(Text("Exam", 18, "WelsatroInk", true), "TakingExamTitleLabel");
        TimerLabel = Named(Text("", 15, "WelsatroInk", true), "TimerLabel");
        TimerBadge = Named(Box(TimerLabel, "WelsatroGray100", "WelsatroBorder", new Thickness(12, 6)), "TimerBadge");
        TimerBadge.IsVisible = false;
        TimerBadge.HorizontalOptions = LayoutOptions.End;
        TakingExamMetaLabel = Named(Text("", 12, "WelsatroGray500"), "TakingExamMetaLabel");
        QuestionProgressLabel = Named(Text("", 13, "WelsatroGray500"), "QuestionProgressLabel");
        QuestionProgressLabel.VerticalOptions = LayoutOptions.Center;
        var instructionsLink = Tappable(Text("Instructions", 13, "WelsatroGold", true), OnInstructionsTapped);
        instructionsLink.VerticalOptions = LayoutOptions.Center;
        QuestionsNavButtonLabel = Named(Text("Questions", 13, "WelsatroInk", true), "QuestionsNavButtonLabel");
        var navButton = Tappable(Box(QuestionsNavButtonLabel, "WelsatroWhite", "WelsatroBorder", new Thickness(12, 6)), OnToggleNavigatorTapped);
        ExamProgressBar = Named(new ProgressBar { ProgressColor = C("WelsatroGold") }, "ExamProgressBar");
        var header = new VerticalStackLayout
        {
            Padding = new Thickness(16, 12), Spacing = 8,
            Children =
            {
                new Grid { Children = { TakingExamTitleLabel, TimerBadge } },
                TakingExamMetaLabel,
                new Grid { Children = { QuestionProgressLabel, new HorizontalStackLayout { Spacing = 14, HorizontalOptions = LayoutOptions.End, Children = { instructionsLink, navButton } } } },
                ExamProgressBar,
            }
        };
        ProctoringWarningLabel = Named(Text("", 13, "WelsatroAmberText"), "ProctoringWarningLabel");
        ProctoringWarningBanner = Named(Box(ProctoringWarningLabel, "WelsatroAmberBg", "WelsatroAmberBorder", new Thickness(14, 10)), "ProctoringWarningBanner");
        ProctoringWarningBanner.IsVisible = false;
        ProctoringWarningBanner.Margin = new Thickness(16, 0, 16, 8);

        // Taking: passage and question
        PassageTitleLabel = Named(Text("", 15, "WelsatroInk", true), "PassageTitleLabel");
        PassageCollapsedLabel = Named(Text("", 14, "WelsatroInk"), "PassageCollapsedLabel");
        PassageContentContainer = Named(new VerticalStackLayout { Spacing = 8 }, "PassageContentContainer");
        PassageToggleButton = Named(new Button { Text = "Read More", TextColor = C("WelsatroGold"), BackgroundColor = Colors.Transparent, Padding = 0, HorizontalOptions = LayoutOptions.Start }, "PassageToggleButton");
        PassageToggleButton.Clicked += OnPassageToggleTapped;
        PassageCard = Named(Box(new VerticalStackLayout { Spacing = 8, Children = { PassageTitleLabel, PassageCollapsedLabel, PassageContentContainer, PassageToggleButton } },
            "WelsatroGray100", "WelsatroBorder", new Thickness(16), 10), "PassageCard");
        PassageCard.IsVisible = false;
        QuestionNumberLabel = Named(Text("", 15, "WelsatroInk", true), "QuestionNumberLabel");
        QuestionMarksLabel = Named(Text("", 12, "WelsatroGray500"), "QuestionMarksLabel");
        QuestionMarksLabel.HorizontalOptions = LayoutOptions.End;
        QuestionTextLabel = Named(Text("", 15, "WelsatroInk"), "QuestionTextLabel");
        QuestionImage = Named(new Image { Aspect = Aspect.AspectFit, IsVisible = false, HorizontalOptions = LayoutOptions.Start, MaximumHeightRequest = 320 }, "QuestionImage");
        AnswerInputContainer = Named(new VerticalStackLayout { Spacing = 10 }, "AnswerInputContainer");
        var clearLink = Tappable(Text("Clear answer", 13, "WelsatroGold", true), OnDeselectTapped);
        clearLink.HorizontalOptions = LayoutOptions.End;
        QuestionScroll = Named(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 0, 16, 16), Spacing = 14,
                Children =
                {
                    PassageCard,
                    Box(new VerticalStackLayout
                    {
                        Spacing = 12,
                        Children = { new Grid { Children = { QuestionNumberLabel, QuestionMarksLabel } }, QuestionTextLabel, QuestionImage, AnswerInputContainer, clearLink }
                    }, "WelsatroWhite", "WelsatroBorder", new Thickness(16), 10),
                }
            }
        }, "QuestionScroll");

        // Taking: save status and footer
        TakingStatusLabel = Named(Text("", 13, "WelsatroRedText"), "TakingStatusLabel");
        TakingStatusBorder = Named(Box(TakingStatusLabel, "WelsatroRedBg", "WelsatroRedBorder", new Thickness(14, 8)), "TakingStatusBorder");
        TakingStatusBorder.IsVisible = false;
        TakingStatusBorder.Margin = new Thickness(16, 0, 16, 8);
        PreviousButton = Named(PlainButton("‹ Previous", OnPreviousTapped), "PreviousButton");
        NextButton = Named(PlainButton("Next ›", OnNextTapped), "NextButton");
        SubmitButtonLabel = Named(Text("Submit Exam", 14, "WelsatroWhite", true), "SubmitButtonLabel");
        var submitButton = GoldButton(SubmitButtonLabel, OnSubmitTapped);
        submitButton.StyleId = "SubmitButton";
        var footer = new Grid { Padding = new Thickness(16, 10), ColumnSpacing = 10, ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) } };
        footer.Add(PreviousButton, 0);
        footer.Add(submitButton, 1);
        footer.Add(NextButton, 2);
        var taking = new Grid { IsVisible = false, RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto) } };
        taking.Add(header, 0, 0);
        taking.Add(ProctoringWarningBanner, 0, 1);
        taking.Add(QuestionScroll, 0, 2);
        taking.Add(TakingStatusBorder, 0, 3);
        taking.Add(footer, 0, 4);
        TakingView = Named(taking, "TakingView");

        // Result
        ResultStatusLabel = Named(Text("", 14, "WelsatroInk", true), "ResultStatusLabel");
        ResultStatusBadge = Named(Box(ResultStatusLabel, "WelsatroGray100", "WelsatroBorder", new Thickness(14, 6), 14), "ResultStatusBadge");
        ResultStatusBadge.HorizontalOptions = LayoutOptions.Center;
        ResultScoreLabel = Named(Text("", 36, "WelsatroInk", true), "ResultScoreLabel");
        ResultScoreLabel.HorizontalOptions = LayoutOptions.Center;
        ResultBreakdownLabel = Named(Text("", 14, "WelsatroGray500"), "ResultBreakdownLabel");
        ResultBreakdownLabel.HorizontalTextAlignment = TextAlignment.Center;
        var doneButton = GoldButton(Text("Done", 14, "WelsatroWhite", true), OnCloseTapped);
        doneButton.StyleId = "DoneButton";
        var resultTitle = Text("Exam submitted", 20, "WelsatroInk", true);
        resultTitle.HorizontalOptions = LayoutOptions.Center;
        ResultView = Named(Centered(resultTitle, ResultStatusBadge, ResultScoreLabel, ResultBreakdownLabel, doneButton), "ResultView");
        ResultView.IsVisible = false;

        // Layers over the states: navigator, instructions, proctoring pause
        NavigatorBackdrop = Named(Tappable(new BoxView { Color = Colors.Black, Opacity = 0.35, IsVisible = false }, OnToggleNavigatorTapped), "NavigatorBackdrop");
        NavigatorSectionsContainer = Named(new VerticalStackLayout { Spacing = 12 }, "NavigatorSectionsContainer");
        var navigatorClose = Tappable(Text("✕", 18, "WelsatroInk", true), OnToggleNavigatorTapped);
        navigatorClose.HorizontalOptions = LayoutOptions.End;
        var navigator = new Grid { RowSpacing = 12, RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
        navigator.Add(new Grid { Children = { Text("Question Navigator", 16, "WelsatroInk", true), navigatorClose } }, 0, 0);
        navigator.Add(new ScrollView { Content = NavigatorSectionsContainer }, 0, 1);
        NavigatorPanel = Named(Box(navigator, "WelsatroSidebarBg", "WelsatroBorder", new Thickness(16), 0), "NavigatorPanel");
        NavigatorPanel.IsVisible = false;
        NavigatorPanel.WidthRequest = 340;
        NavigatorPanel.HorizontalOptions = LayoutOptions.End;

        InstructionsTextLabel = Named(Text("", 14, "WelsatroInk"), "InstructionsTextLabel");
        var instructionsCard = Box(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                Text("Instructions", 18, "WelsatroInk", true),
                new ScrollView { MaximumHeightRequest = 420, Content = InstructionsTextLabel },
                PlainButton("Close", OnInstructionsCloseTapped),
            }
        }, "WelsatroWhite", "WelsatroBorder", new Thickness(20), 12);
        instructionsCard.MaximumWidthRequest = 520;
        instructionsCard.Margin = new Thickness(24);
        instructionsCard.VerticalOptions = LayoutOptions.Center;
        InstructionsOverlay = Named(new Grid { IsVisible = false, BackgroundColor = Color.FromArgb("#80000000"), Children = { instructionsCard } }, "InstructionsOverlay");

        ProctoringOverlayLabel = Named(Text("", 14, "WelsatroInk"), "ProctoringOverlayLabel");
        ProctoringOverlayLabel.HorizontalTextAlignment = TextAlignment.Center;
        var pausedTitle = Text("Exam paused", 20, "WelsatroRedText", true);
        pausedTitle.HorizontalOptions = LayoutOptions.Center;
        ProctoringOverlay = Named(new Grid { IsVisible = false, BackgroundColor = C("WelsatroWhite"), Children = { Centered(pausedTitle, ProctoringOverlayLabel) } }, "ProctoringOverlay");

        // Close bar above everything else
        var closeButton = Tappable(Text("✕ Close", 14, "WelsatroInk", true), OnCloseTapped);
        closeButton.StyleId = "CloseButton";
        var root = new Grid { BackgroundColor = C("WelsatroWhite"), RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
        root.Add(new Grid { Padding = new Thickness(16, 10), Children = { closeButton } }, 0, 0);
        foreach (var view in new[] { LoadingView, ErrorView, InfoView, TakingView, ResultView, NavigatorBackdrop, NavigatorPanel, InstructionsOverlay, ProctoringOverlay })
        {
            root.Add(view, 0, 1);
        }
        Content = root;
    }
}
