/*
 * Builds the dashboard page's whole visual tree in code rather than markup. The root grid stacks
 * three overlapping layers: the scrolling content, a loading skeleton and an error card. The
 * skeleton and error layers start hidden, so switching between them depends on toggling IsVisible.
 * Named elements are stored in fields and registered in the page's name scope. Colors come from
 * the page's own resources first, then the application's. Taps on the link-style borders go to
 * OnOpenScheduleTapped, OnOpenCoursesTapped or OnRetryTapped, and the promo, offline, empty-state
 * and no-live-sessions panels all start hidden.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Components.Shared;
using RoundRectangle = Microsoft.Maui.Controls.Shapes.RoundRectangle;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class DashboardSection
{
    /// <summary>
    /// The MemberNotNull attributes tell nullable analysis that every listed field is set once this
    /// method returns, so it must run before any of them is read. Register fills StyleId only when
    /// it is still null. Resource throws when a key is missing from both dictionaries. The content
    /// grid's minimum height is bound to the scroll view's height, so the footer in the Auto row
    /// sits at the bottom when the content is short. The footer is hidden on phones. StatCardsGrid,
    /// LiveSessionsContainer, ContinueLearningContainer and SkeletonStack are left empty here.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(RootScrollView))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(RootStack))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PromoBannerContainer))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(OfflineBanner))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(OfflineBannerLabel))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StatCardsGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(LiveSessionsSection))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(LiveSessionsHeading))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ScheduleSeeAllButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ScheduleSeeAllLabel))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NoLiveSessionsBorder))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NoLiveSessionsGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NoLiveSessionsIcon))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NoLiveSessionsText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NoLiveSessionsTitle))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NoLiveSessionsBody))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NoLiveSessionsLink))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NoLiveSessionsLinkLabel))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(LiveSessionsContainer))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(LowerGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ContinueLearningPane))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ContinueLearningHeading))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(CoursesSeeAllButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(CoursesSeeAllLabel))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ContinueLearningContainer))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ContinueLearningEmptyView))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ExamPane))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ExamHeading))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ExamRingHost))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ExamRingView))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ExamAveragePercentLabel))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ExamAverageCaption))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ExamsTakenLabel))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ExamsPassedLabel))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SkeletonView))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SkeletonStack))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ErrorView))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ErrorLabel))]
    private void InitializeComponent()
    {
        INameScope nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);

        void Register(Element element, string name)
        {
            nameScope.RegisterName(name, element);
            element.StyleId ??= name;
        }

        object Resource(string key) =>
            Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key];

        RoundRectangle Rounded(double radius) => new RoundRectangle { CornerRadius = new CornerRadius(radius) };

        void AddTap(View view, EventHandler<TappedEventArgs> handler)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += handler;
            view.GestureRecognizers.Add(tap);
        }

        void AddHoverStates(VisualElement element, object normalBackground, object pointerOverBackground)
        {
            var group = new VisualStateGroup { Name = "CommonStates" };
            var normal = new VisualState { Name = "Normal" };
            normal.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = normalBackground });
            group.States.Add(normal);
            var pointerOver = new VisualState { Name = "PointerOver" };
            pointerOver.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = pointerOverBackground });
            group.States.Add(pointerOver);
            VisualStateManager.GetVisualStateGroups(element).Add(group);
        }

        var rootGrid = new Grid();
        rootGrid.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroSidebarBg"));

        // Main scrolling content
        RootScrollView = new ScrollView();
        Register(RootScrollView, "RootScrollView");

        var contentGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto))
        };
        contentGrid.SetBinding(VisualElement.MinimumHeightRequestProperty, new Binding("Height", source: RootScrollView));

        RootStack = new VerticalStackLayout { Padding = new Thickness(24), Spacing = 24 };
        Register(RootStack, "RootStack");
        Grid.SetRow(RootStack, 0);

        PromoBannerContainer = new Border
        {
            IsVisible = false,
            StrokeShape = Rounded(12),
            StrokeThickness = 1,
            Padding = new Thickness(0),
            HorizontalOptions = LayoutOptions.Fill
        };
        Register(PromoBannerContainer, "PromoBannerContainer");
        PromoBannerContainer.SetValue(Border.StrokeProperty, Resource("WelsatroBorder"));
        PromoBannerContainer.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroWhite"));
        RootStack.Children.Add(PromoBannerContainer);

        OfflineBanner = new Border
        {
            IsVisible = false,
            StrokeShape = Rounded(10),
            StrokeThickness = 1,
            Padding = new Thickness(14, 10)
        };
        Register(OfflineBanner, "OfflineBanner");
        OfflineBanner.SetValue(Border.StrokeProperty, Resource("WelsatroAmberBorder"));
        OfflineBanner.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroAmberBg"));

        var offlineGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 10
        };
        var offlineIcon = new Label
        {
            Text = "!",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            WidthRequest = 18,
            HorizontalTextAlignment = TextAlignment.Center
        };
        Grid.SetColumn(offlineIcon, 0);
        offlineIcon.SetValue(Label.TextColorProperty, Resource("WelsatroAmberText"));
        offlineGrid.Children.Add(offlineIcon);

        OfflineBannerLabel = new Label
        {
            Text = "You're offline — showing your last loaded dashboard. Some information may be out of date.",
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center
        };
        Register(OfflineBannerLabel, "OfflineBannerLabel");
        Grid.SetColumn(OfflineBannerLabel, 1);
        OfflineBannerLabel.SetValue(Label.TextColorProperty, Resource("WelsatroAmberText"));
        offlineGrid.Children.Add(OfflineBannerLabel);

        OfflineBanner.Content = offlineGrid;
        RootStack.Children.Add(OfflineBanner);

        StatCardsGrid = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        Register(StatCardsGrid, "StatCardsGrid");
        RootStack.Children.Add(StatCardsGrid);

        // Upcoming live sessions
        LiveSessionsSection = new VerticalStackLayout { Spacing = 12 };
        Register(LiveSessionsSection, "LiveSessionsSection");

        var liveSessionsHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 12
        };

        LiveSessionsHeading = new Label
        {
            Text = "Upcoming Live Sessions",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        Register(LiveSessionsHeading, "LiveSessionsHeading");
        Grid.SetColumn(LiveSessionsHeading, 0);
        LiveSessionsHeading.SetValue(Label.TextColorProperty, Resource("WelsatroInk"));
        liveSessionsHeader.Children.Add(LiveSessionsHeading);

        ScheduleSeeAllButton = new Border
        {
            StrokeShape = Rounded(8),
            Stroke = Brush.Transparent,
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(12, 8),
            MinimumHeightRequest = 44,
            VerticalOptions = LayoutOptions.Center
        };
        Register(ScheduleSeeAllButton, "ScheduleSeeAllButton");
        Grid.SetColumn(ScheduleSeeAllButton, 1);
        SemanticProperties.SetHint(ScheduleSeeAllButton, "Opens the full live session schedule");
        AddTap(ScheduleSeeAllButton, OnOpenScheduleTapped);
        AddHoverStates(ScheduleSeeAllButton, Colors.Transparent, Resource("WelsatroActiveBg"));

        ScheduleSeeAllLabel = new Label
        {
            Text = "See all",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        Register(ScheduleSeeAllLabel, "ScheduleSeeAllLabel");
        ScheduleSeeAllLabel.SetValue(Label.TextColorProperty, Resource("WelsatroGold"));
        ScheduleSeeAllButton.Content = ScheduleSeeAllLabel;
        liveSessionsHeader.Children.Add(ScheduleSeeAllButton);

        LiveSessionsSection.Children.Add(liveSessionsHeader);

        NoLiveSessionsBorder = new Border
        {
            IsVisible = false,
            StrokeShape = Rounded(12),
            StrokeThickness = 1,
            Padding = new Thickness(18)
        };
        Register(NoLiveSessionsBorder, "NoLiveSessionsBorder");
        NoLiveSessionsBorder.SetValue(Border.StrokeProperty, Resource("WelsatroBorder"));
        NoLiveSessionsBorder.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroWhite"));

        NoLiveSessionsGrid = new Grid { ColumnSpacing = 14, RowSpacing = 12 };
        Register(NoLiveSessionsGrid, "NoLiveSessionsGrid");

        NoLiveSessionsIcon = new Border
        {
            StrokeShape = Rounded(12),
            StrokeThickness = 1,
            WidthRequest = 44,
            HeightRequest = 44,
            Padding = new Thickness(0),
            VerticalOptions = LayoutOptions.Start
        };
        Register(NoLiveSessionsIcon, "NoLiveSessionsIcon");
        NoLiveSessionsIcon.SetValue(Border.StrokeProperty, Resource("WelsatroBorder"));
        NoLiveSessionsIcon.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroGray100"));

        var noLiveSessionsIconLabel = new Label
        {
            Text = "S",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        noLiveSessionsIconLabel.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        NoLiveSessionsIcon.Content = noLiveSessionsIconLabel;
        NoLiveSessionsGrid.Children.Add(NoLiveSessionsIcon);

        NoLiveSessionsText = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        Register(NoLiveSessionsText, "NoLiveSessionsText");

        NoLiveSessionsTitle = new Label
        {
            Text = "No live sessions scheduled right now",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        };
        Register(NoLiveSessionsTitle, "NoLiveSessionsTitle");
        NoLiveSessionsTitle.SetValue(Label.TextColorProperty, Resource("WelsatroInk"));
        NoLiveSessionsText.Children.Add(NoLiveSessionsTitle);

        NoLiveSessionsBody = new Label
        {
            Text = "Your instructor hasn't scheduled any upcoming live classes for your enrolled courses. Check back soon.",
            FontSize = 12
        };
        Register(NoLiveSessionsBody, "NoLiveSessionsBody");
        NoLiveSessionsBody.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        NoLiveSessionsText.Children.Add(NoLiveSessionsBody);

        NoLiveSessionsGrid.Children.Add(NoLiveSessionsText);

        NoLiveSessionsLink = new Border
        {
            StrokeShape = Rounded(8),
            Stroke = Brush.Transparent,
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(12, 8),
            MinimumHeightRequest = 44,
            VerticalOptions = LayoutOptions.Center
        };
        Register(NoLiveSessionsLink, "NoLiveSessionsLink");
        SemanticProperties.SetHint(NoLiveSessionsLink, "Opens the full live session schedule");
        AddTap(NoLiveSessionsLink, OnOpenScheduleTapped);
        AddHoverStates(NoLiveSessionsLink, Colors.Transparent, Resource("WelsatroActiveBg"));

        NoLiveSessionsLinkLabel = new Label
        {
            Text = "View full schedule",
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        Register(NoLiveSessionsLinkLabel, "NoLiveSessionsLinkLabel");
        NoLiveSessionsLinkLabel.SetValue(Label.TextColorProperty, Resource("WelsatroGold"));
        NoLiveSessionsLink.Content = NoLiveSessionsLinkLabel;
        NoLiveSessionsGrid.Children.Add(NoLiveSessionsLink);

        NoLiveSessionsBorder.Content = NoLiveSessionsGrid;
        LiveSessionsSection.Children.Add(NoLiveSessionsBorder);

        LiveSessionsContainer = new VerticalStackLayout { Spacing = 10 };
        Register(LiveSessionsContainer, "LiveSessionsContainer");
        LiveSessionsSection.Children.Add(LiveSessionsContainer);

        RootStack.Children.Add(LiveSessionsSection);

        // Continue learning and exam performance
        LowerGrid = new Grid { ColumnSpacing = 20, RowSpacing = 20 };
        Register(LowerGrid, "LowerGrid");

        ContinueLearningPane = new VerticalStackLayout { Spacing = 12 };
        Register(ContinueLearningPane, "ContinueLearningPane");

        var continueLearningHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 12
        };

        ContinueLearningHeading = new Label
        {
            Text = "Continue Learning",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        Register(ContinueLearningHeading, "ContinueLearningHeading");
        Grid.SetColumn(ContinueLearningHeading, 0);
        ContinueLearningHeading.SetValue(Label.TextColorProperty, Resource("WelsatroInk"));
        continueLearningHeader.Children.Add(ContinueLearningHeading);

        CoursesSeeAllButton = new Border
        {
            StrokeShape = Rounded(8),
            Stroke = Brush.Transparent,
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(12, 8),
            MinimumHeightRequest = 44,
            VerticalOptions = LayoutOptions.Center
        };
        Register(CoursesSeeAllButton, "CoursesSeeAllButton");
        Grid.SetColumn(CoursesSeeAllButton, 1);
        SemanticProperties.SetHint(CoursesSeeAllButton, "Opens your full course list");
        AddTap(CoursesSeeAllButton, OnOpenCoursesTapped);
        AddHoverStates(CoursesSeeAllButton, Colors.Transparent, Resource("WelsatroActiveBg"));

        CoursesSeeAllLabel = new Label
        {
            Text = "See all",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        Register(CoursesSeeAllLabel, "CoursesSeeAllLabel");
        CoursesSeeAllLabel.SetValue(Label.TextColorProperty, Resource("WelsatroGold"));
        CoursesSeeAllButton.Content = CoursesSeeAllLabel;
        continueLearningHeader.Children.Add(CoursesSeeAllButton);

        ContinueLearningPane.Children.Add(continueLearningHeader);

        ContinueLearningContainer = new Grid { ColumnSpacing = 14, RowSpacing = 14 };
        Register(ContinueLearningContainer, "ContinueLearningContainer");
        ContinueLearningPane.Children.Add(ContinueLearningContainer);

        ContinueLearningEmptyView = new Border
        {
            IsVisible = false,
            StrokeShape = Rounded(12),
            StrokeThickness = 1,
            Padding = new Thickness(24)
        };
        Register(ContinueLearningEmptyView, "ContinueLearningEmptyView");
        ContinueLearningEmptyView.SetValue(Border.StrokeProperty, Resource("WelsatroBorder"));
        ContinueLearningEmptyView.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroWhite"));

        var emptyStack = new VerticalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center };

        var emptyTitle = new Label
        {
            Text = "Nothing in progress yet",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        };
        emptyTitle.SetValue(Label.TextColorProperty, Resource("WelsatroInk"));
        emptyStack.Children.Add(emptyTitle);

        var emptyBody = new Label
        {
            Text = "Open a course and start watching — your progress will show up here.",
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.Center
        };
        emptyBody.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        emptyStack.Children.Add(emptyBody);

        var browseCoursesButton = new Border
        {
            StrokeShape = Rounded(8),
            StrokeThickness = 1,
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(16, 10),
            MinimumHeightRequest = 44,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 4, 0, 0)
        };
        browseCoursesButton.SetValue(Border.StrokeProperty, Resource("WelsatroGold"));
        AddTap(browseCoursesButton, OnOpenCoursesTapped);
        AddHoverStates(browseCoursesButton, Colors.Transparent, Resource("WelsatroActiveBg"));

        var browseCoursesLabel = new Label
        {
            Text = "Browse my courses",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold
        };
        browseCoursesLabel.SetValue(Label.TextColorProperty, Resource("WelsatroGold"));
        browseCoursesButton.Content = browseCoursesLabel;
        emptyStack.Children.Add(browseCoursesButton);

        ContinueLearningEmptyView.Content = emptyStack;
        ContinueLearningPane.Children.Add(ContinueLearningEmptyView);

        LowerGrid.Children.Add(ContinueLearningPane);

        ExamPane = new VerticalStackLayout { Spacing = 12 };
        Register(ExamPane, "ExamPane");

        var examCard = new Border
        {
            StrokeShape = Rounded(12),
            StrokeThickness = 1,
            Padding = new Thickness(20)
        };
        examCard.SetValue(Border.StrokeProperty, Resource("WelsatroBorder"));
        examCard.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroWhite"));

        var examStack = new VerticalStackLayout { Spacing = 18 };

        ExamHeading = new Label
        {
            Text = "Exam Performance",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        };
        Register(ExamHeading, "ExamHeading");
        ExamHeading.SetValue(Label.TextColorProperty, Resource("WelsatroInk"));
        examStack.Children.Add(ExamHeading);

        ExamRingHost = new Grid
        {
            HeightRequest = 168,
            WidthRequest = 168,
            HorizontalOptions = LayoutOptions.Center
        };
        Register(ExamRingHost, "ExamRingHost");

        ExamRingView = new GraphicsView();
        Register(ExamRingView, "ExamRingView");
        ExamRingHost.Children.Add(ExamRingView);

        var examAverageStack = new VerticalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Spacing = 0
        };

        ExamAveragePercentLabel = new Label
        {
            FontSize = 28,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center
        };
        Register(ExamAveragePercentLabel, "ExamAveragePercentLabel");
        ExamAveragePercentLabel.SetValue(Label.TextColorProperty, Resource("WelsatroInk"));
        examAverageStack.Children.Add(ExamAveragePercentLabel);

        ExamAverageCaption = new Label
        {
            Text = "AVERAGE",
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center
        };
        Register(ExamAverageCaption, "ExamAverageCaption");
        ExamAverageCaption.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        examAverageStack.Children.Add(ExamAverageCaption);

        ExamRingHost.Children.Add(examAverageStack);
        examStack.Children.Add(ExamRingHost);

        var examCountsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 10
        };

        var takenStack = new VerticalStackLayout { Spacing = 2, HorizontalOptions = LayoutOptions.Center };
        Grid.SetColumn(takenStack, 0);

        ExamsTakenLabel = new Label
        {
            Text = "0",
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center
        };
        Register(ExamsTakenLabel, "ExamsTakenLabel");
        ExamsTakenLabel.SetValue(Label.TextColorProperty, Resource("WelsatroInk"));
        takenStack.Children.Add(ExamsTakenLabel);

        var takenCaption = new Label
        {
            Text = "Taken",
            FontSize = 11,
            HorizontalOptions = LayoutOptions.Center
        };
        takenCaption.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        takenStack.Children.Add(takenCaption);

        examCountsGrid.Children.Add(takenStack);

        var divider = new BoxView { WidthRequest = 1 };
        Grid.SetColumn(divider, 1);
        divider.SetValue(BoxView.ColorProperty, Resource("WelsatroBorder"));
        examCountsGrid.Children.Add(divider);

        var passedStack = new VerticalStackLayout { Spacing = 2, HorizontalOptions = LayoutOptions.Center };
        Grid.SetColumn(passedStack, 2);

        ExamsPassedLabel = new Label
        {
            Text = "0",
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center
        };
        Register(ExamsPassedLabel, "ExamsPassedLabel");
        ExamsPassedLabel.SetValue(Label.TextColorProperty, Resource("WelsatroGreenText"));
        passedStack.Children.Add(ExamsPassedLabel);

        var passedCaption = new Label
        {
            Text = "Passed",
            FontSize = 11,
            HorizontalOptions = LayoutOptions.Center
        };
        passedCaption.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        passedStack.Children.Add(passedCaption);

        examCountsGrid.Children.Add(passedStack);
        examStack.Children.Add(examCountsGrid);

        examCard.Content = examStack;
        ExamPane.Children.Add(examCard);
        LowerGrid.Children.Add(ExamPane);

        RootStack.Children.Add(LowerGrid);
        contentGrid.Children.Add(RootStack);

        var footer = new AppFooter
        {
            IsVisible = DeviceInfo.Idiom != DeviceIdiom.Phone
        };
        Grid.SetRow(footer, 1);
        contentGrid.Children.Add(footer);

        RootScrollView.Content = contentGrid;
        rootGrid.Children.Add(RootScrollView);

        // Loading placeholder
        SkeletonView = new ScrollView { IsVisible = false };
        Register(SkeletonView, "SkeletonView");
        SkeletonView.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroSidebarBg"));

        SkeletonStack = new VerticalStackLayout { Padding = new Thickness(24), Spacing = 24 };
        Register(SkeletonStack, "SkeletonStack");
        SkeletonView.Content = SkeletonStack;
        rootGrid.Children.Add(SkeletonView);

        // Error view
        ErrorView = new Grid { IsVisible = false, Padding = new Thickness(24) };
        Register(ErrorView, "ErrorView");
        ErrorView.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroSidebarBg"));

        var errorCard = new Border
        {
            StrokeShape = Rounded(12),
            StrokeThickness = 1,
            Padding = new Thickness(28),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 440
        };
        errorCard.SetValue(Border.StrokeProperty, Resource("WelsatroBorder"));
        errorCard.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroWhite"));

        var errorStack = new VerticalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center };

        var errorTitle = new Label
        {
            Text = "Couldn't load your dashboard",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        };
        errorTitle.SetValue(Label.TextColorProperty, Resource("WelsatroInk"));
        errorStack.Children.Add(errorTitle);

        ErrorLabel = new Label
        {
            FontSize = 13,
            HorizontalTextAlignment = TextAlignment.Center
        };
        Register(ErrorLabel, "ErrorLabel");
        ErrorLabel.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        errorStack.Children.Add(ErrorLabel);

        var retryButton = new Border
        {
            StrokeShape = Rounded(8),
            Stroke = Brush.Transparent,
            Padding = new Thickness(20, 12),
            MinimumHeightRequest = 44,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        retryButton.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroGold"));
        AddTap(retryButton, OnRetryTapped);
        AddHoverStates(retryButton, Resource("WelsatroGold"), Resource("WelsatroGoldDark"));

        var retryLabel = new Label
        {
            Text = "Try again",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold
        };
        retryLabel.SetValue(Label.TextColorProperty, Resource("WelsatroWhite"));
        retryButton.Content = retryLabel;
        errorStack.Children.Add(retryButton);

        errorCard.Content = errorStack;
        ErrorView.Children.Add(errorCard);
        rootGrid.Children.Add(ErrorView);

        Content = rootGrid;
    }
}
