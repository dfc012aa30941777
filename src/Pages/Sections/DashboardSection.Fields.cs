/*
 * Declares the section's named controls as plain private fields with no initializers, so each
 * stays null until the layout code assigns it. Renaming or removing a field means changing that
 * assignment as well.
 */
namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// The named elements the hand-built InitializeComponent (DashboardSection.Layout.cs) assigns; the section
/// has no XAML to generate them.
/// </summary>
public partial class DashboardSection
{
    private ScrollView RootScrollView, SkeletonView;
    /// <summary>
    /// NoLiveSessionsText is a stack layout, not a label, so callers add children to it rather than
    /// set Text.
    /// </summary>
    private VerticalStackLayout RootStack, LiveSessionsSection, NoLiveSessionsText, LiveSessionsContainer,
        ContinueLearningPane, ExamPane, SkeletonStack;
    /// <summary>
    /// The see-all buttons and the link are Borders, so they have no Clicked event.
    /// </summary>
    private Border PromoBannerContainer, OfflineBanner, ScheduleSeeAllButton, NoLiveSessionsBorder, NoLiveSessionsIcon,
        NoLiveSessionsLink, CoursesSeeAllButton, ContinueLearningEmptyView;
    private Label OfflineBannerLabel, LiveSessionsHeading, ScheduleSeeAllLabel, NoLiveSessionsTitle, NoLiveSessionsBody,
        NoLiveSessionsLinkLabel, ContinueLearningHeading, CoursesSeeAllLabel, ExamHeading, ExamAveragePercentLabel,
        ExamAverageCaption, ExamsTakenLabel, ExamsPassedLabel, ErrorLabel;
    private Grid StatCardsGrid, NoLiveSessionsGrid, LowerGrid, ContinueLearningContainer, ExamRingHost, ErrorView;
    private GraphicsView ExamRingView;
}
