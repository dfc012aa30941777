/*
 * Shows one course's sections and lessons to a student and opens a tapped lesson in an overlay.
 * The constructor starts LoadAsync, which fetches the course detail, moves between the loading,
 * error, empty and content states, and groups sections by ParentId. It then renders them through
 * BuildNestedSectionView, which recurses into child sections and uses BuildSectionView and
 * BuildContentRow for headers and lesson rows. Tapping a row runs OnContentTappedAsync: it may
 * first demand a proctoring identity check, then finds the lesson in the course playlist and
 * mounts a PDF, video or exam view in its host, and each host's close callback fades it out and
 * clears it. The _isOpeningContent flag keeps a second tap from starting while one is being
 * handled.
 */
using Microsoft.Maui.Controls.Shapes;
using WelriNix.Maui.Student.Services.Api;
using System.Collections.Generic;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class CourseDetailView : ContentView
{
    private readonly CoursesApiService _api = new();
    private readonly ProctoringApiService _proctoringApi = new();
    private readonly string _courseId;
    /// <summary>
    /// Course-level switch: a non-exam lesson needs proctoring only when both this and the lesson's
    /// own EnableProctoring are true, while exam-type lessons need it regardless.
    /// </summary>
    private readonly bool _courseEnableProctoring;
    private readonly Action _onBack;
    /// <summary>
    /// Set while a tap is being handled; OnContentTappedAsync returns at once while it is true, so
    /// rapid taps open at most one item, and every path that sets it clears it again.
    /// </summary>
    private bool _isOpeningContent;

    public CourseDetailView(string courseId, string courseTitle, bool courseEnableProctoring, Action onBack)
    {
        InitializeComponent();

        _courseId = courseId;
        _courseEnableProctoring = courseEnableProctoring;
        _onBack = onBack;

        // Filled in right away so the header isn't blank while loading; LoadAsync replaces it with
        // the fetched title only when that title is non-blank.
        CourseTitleLabel.Text = string.IsNullOrWhiteSpace(courseTitle)
            ? "Course"
            : courseTitle;

        // Populated from the fetched detail's Description below.
        CourseDescriptionLabel.IsVisible = false;

        // Started without awaiting because a constructor cannot await; the loading state stays up
        // until LoadAsync switches to another state view.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The loading state goes up before the network call, and ShowOnlyAsync hides the other
        // state views.
        await ShowOnlyAsync(LoadingView);

        var (success, errorMessage, course) = await _api.GetCourseDetailAsync(_courseId);

        // A reported success with a null course is handled as a failure too; the API's message is
        // shown when present, otherwise a generic one.
        if (!success || course is null)
        {
            ErrorLabel.Text = errorMessage ?? "Couldn't load this course. Please try again.";
            await ShowOnlyAsync(ErrorView);
            return;
        }

        if (!string.IsNullOrWhiteSpace(course.Title))
        {
            CourseTitleLabel.Text = course.Title;
        }

        if (!string.IsNullOrWhiteSpace(course.Description))
        {
            CourseDescriptionLabel.Text = course.Description;
            CourseDescriptionLabel.IsVisible = true;
        }

        // A null Sections becomes an empty list so the checks below need no null guard.
        var sections = course.Sections?.ToList() ?? [];

        // The empty state is chosen when there are no sections or every section has zero contents;
        // for example, three sections whose Contents are all null or empty show EmptyView even if
        // they nest.
        if (sections.Count == 0 || sections.All(s => (s.Contents?.Count ?? 0) == 0))
        {
            await ShowOnlyAsync(EmptyView);
            return;
        }

        // Build a tree from ParentId: top-level sections (ParentId == null) are
        // rendered in API order; children nest under their parent in an indented
        // column. Children whose declared ParentId doesn't match any section in
        // the list are treated as top-level rather than dropped.
        var topLevel = new List<StudentCourseSectionDto>();
        // Keyed by parent id; each list keeps the API order because children are appended as they
        // are met.
        var childrenByParent = new Dictionary<int, List<StudentCourseSectionDto>>();
        foreach (var section in sections)
        {
            if (section.ParentId is int parentId)
            {
                if (!childrenByParent.TryGetValue(parentId, out var list))
                {
                    list = [];
                    childrenByParent[parentId] = list;
                }
                list.Add(section);
            }
            else
            {
                topLevel.Add(section);
            }
        }

        // Cleared first so a repeated load doesn't add duplicate section views.
        ContentContainer.Children.Clear();
        foreach (var section in topLevel)
        {
            // Depth 0 marks a top-level header; the builder returns null for sections with nothing
            // to render, and those are skipped.
            var view = BuildNestedSectionView(section, depth: 0, childrenByParent);
            if (view is not null)
                ContentContainer.Children.Add(view);
        }

        // Orphaned children (no matching parent in the list) still get rendered.
        var seenIds = new HashSet<int>(sections.Select(s => s.Id));
        // Children of each parent id that is missing from the fetched sections are rendered at
        // depth 0 after the real top-level sections. Example: with sections 1 and 2 where section
        // 2 has ParentId 9, id 9 isn't in seenIds, so section 2 is appended after section 1's
        // view.
        foreach (var (parentId, childList) in childrenByParent)
        {
            if (seenIds.Contains(parentId))
                continue;
            foreach (var child in childList)
            {
                var view = BuildNestedSectionView(child, depth: 0, childrenByParent);
                if (view is not null)
                    ContentContainer.Children.Add(view);
            }
        }

        await ShowOnlyAsync(ContentContainer);
    }

    /// <summary>
    /// Builds a section and its descendants recursively and returns null when the whole subtree
    /// holds no lessons; children are built before the parent decides whether to render itself.
    /// </summary>
    private View? BuildNestedSectionView(StudentCourseSectionDto section, int depth, Dictionary<int, List<StudentCourseSectionDto>> childrenByParent)
    {
        var contents = section.Contents ?? [];
        // Children are looked up by this section's Id in the map that LoadAsync built.
        var childSections = childrenByParent.TryGetValue(section.Id, out var list) ? list : [];

        // A section with neither direct contents nor any renderable child sections
        // contributes nothing — skip it rather than render an empty header.
        if (contents.Count == 0 && childSections.Count == 0)
            return null;

        var childViews = new List<View>();
        foreach (var child in childSections)
        {
            var childView = BuildNestedSectionView(child, depth + 1, childrenByParent);
            if (childView is not null)
                childViews.Add(childView);
        }

        // The earlier check only saw that child sections exist; this one drops a parent whose
        // children all came back null, such as a wrapper whose only child has empty Contents.
        if (contents.Count == 0 && childViews.Count == 0)
            return null;

        // Count the full descendant tree's lessons (not just this section's direct
        // contents) for a parent section, so a wrapper-with-only-nested-children
        // still shows up with a meaningful lesson count.
        int totalDescendantLessons = 0;
        // Example: a parent with two children holding 3 and 2 lessons, one of which has a
        // grandchild with 1, gets 6; the parent's own direct contents are not part of this count.
        if (childSections.Count > 0)
        {
            totalDescendantLessons = CountDescendantContents(section, childrenByParent);
        }

        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Children.Add(BuildSectionView(section, depth, hasChildren: childSections.Count > 0, childSectionCount: childSections.Count, descendantLessonCount: totalDescendantLessons));

        if (childViews.Count > 0)
        {
            var innerStack = new VerticalStackLayout { Spacing = 8 };
            foreach (var cv in childViews)
                innerStack.Children.Add(cv);

            // A 2-wide vertical rule in column 0 and a 12-wide gap in column 1 indent the nested
            // children, and each nesting level adds another such grid.
            var indent = new BoxView
            {
                WidthRequest = 2,
                Color = (Color)Application.Current!.Resources["WelsatroBorder"],
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Fill
            };

            var indented = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(2)),
                    new ColumnDefinition(new GridLength(12)),
                    new ColumnDefinition(GridLength.Star)
                }
            };
            Grid.SetColumn(indent, 0);
            indented.Children.Add(indent);
            Grid.SetColumn(innerStack, 2);
            indented.Children.Add(innerStack);

            stack.Children.Add(indented);
        }

        return stack;
    }

    private static int CountDescendantContents(StudentCourseSectionDto section, Dictionary<int, List<StudentCourseSectionDto>> childrenByParent)
    {
        var total = 0;
        // Depth-first walk with an explicit stack of ids instead of recursion: the children of
        // each popped id add their direct content counts and are pushed to be expanded in turn.
        var stack = new Stack<int>();
        stack.Push(section.Id);
        while (stack.Count > 0)
        {
            var currentId = stack.Pop();
            if (childrenByParent.TryGetValue(currentId, out var children))
            {
                foreach (var child in children)
                {
                    total += child.Contents?.Count ?? 0;
                    stack.Push(child.Id);
                }
            }
        }
        return total;
    }

    private View BuildSectionView(StudentCourseSectionDto section)
        => BuildSectionView(section, depth: 0);

    private View BuildSectionView(StudentCourseSectionDto section, int depth)
        => BuildSectionView(section, depth, hasChildren: false, childSectionCount: 0, descendantLessonCount: 0);

    /// <summary>
    /// Builds the header label, an optional caption and one row per direct content; top-level
    /// headers use font size 16 and nested ones 14.
    /// </summary>
    private View BuildSectionView(StudentCourseSectionDto section, int depth, bool hasChildren, int childSectionCount, int descendantLessonCount)
    {
        var isTopLevel = depth == 0;
        var stack = new VerticalStackLayout { Spacing = 8 };

        stack.Children.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(section.Title) ? "Section" : section.Title,
            FontSize = isTopLevel ? 16 : 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current!.Resources["WelsatroInk"]
        });

        // The caption appears only for sections with children; for example, 2 children and 5
        // descendant lessons give "2 sub-sections · 5 lessons", and the lesson part is left off
        // when the count is 0.
        if (hasChildren && childSectionCount > 0)
        {
            var caption = childSectionCount == 1 ? "1 sub-section" : $"{childSectionCount} sub-sections";
            if (descendantLessonCount > 0)
            {
                caption += descendantLessonCount == 1 ? " · 1 lesson" : $" · {descendantLessonCount} lessons";
            }

            stack.Children.Add(new Label
            {
                Text = caption,
                FontSize = 12,
                TextColor = (Color)Application.Current!.Resources["WelsatroGray500"]
            });
        }

        foreach (var content in section.Contents ?? [])
        {
            stack.Children.Add(BuildContentRow(content));
        }

        return stack;
    }

    /// <summary>
    /// The row shows the title and metadata on the left and a chevron on the right, and the whole
    /// bordered row is the tap target.
    /// </summary>
    private View BuildContentRow(StudentCourseContentDto content)
    {
        var row = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Stroke = (Color)Application.Current!.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Color)Application.Current!.Resources["WelsatroGray100"],
            Padding = new Thickness(14, 10)
        };

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };

        var info = new VerticalStackLayout { Spacing = 2 };
        info.Children.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(content.Title) ? "Untitled lesson" : content.Title,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current!.Resources["WelsatroInk"]
        });

        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(content.ContentType))
            meta.Add(content.ContentType);
        // The duration is parsed with TimeSpan.TryParse and left out when the text doesn't parse;
        // for example, "01:05:30" shows as 1:05:30 and "00:04:07" as 4:07.
        if (!string.IsNullOrWhiteSpace(content.Duration)
            && TimeSpan.TryParse(content.Duration, out var duration))
        {
            meta.Add(duration.Hours > 0
                ? duration.ToString(@"h\:mm\:ss")
                : duration.ToString(@"m\:ss"));
        }

        if (meta.Count > 0)
        {
            info.Children.Add(new Label
            {
                Text = string.Join(" · ", meta),
                FontSize = 11,
                TextColor = (Color)Application.Current!.Resources["WelsatroGray500"]
            });
        }

        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var trailing = new HorizontalStackLayout
        {
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center
        };
        var chevron = new Label
        {
            Text = "›",
            FontSize = 18,
            TextColor = (Color)Application.Current!.Resources["WelsatroGray500"],
            VerticalOptions = LayoutOptions.Center
        };
        trailing.Children.Add(chevron);
        Grid.SetColumn(trailing, 1);
        grid.Children.Add(trailing);

        row.Content = grid;
        // The tap starts OnContentTappedAsync without awaiting its Task.
        row.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => OnContentTappedAsync(content))
        });

        return row;
    }

    private async Task OnContentTappedAsync(StudentCourseContentDto content)
    {
        if (_isOpeningContent)
            return;

        _isOpeningContent = true;

        // Proctoring gate: exam-type content always needs it (matched case-insensitively), and
        // other content only when both the course and the lesson enable it.
        if (string.Equals(content.ContentType, "exam", StringComparison.OrdinalIgnoreCase)
            || (_courseEnableProctoring && content.EnableProctoring))
        {
            ShowStatus("Checking proctoring requirements…");
            var (proctorOk, _, proctorData) = await _proctoringApi.GetProctoringIdentityAsync();

            // A failed identity call or a blank SignatureUrl sends the user to security settings;
            // the flag is cleared here because this return comes before the try/finally below.
            if (!proctorOk || string.IsNullOrWhiteSpace(proctorData?.SignatureUrl))
            {
                HideStatus();
                _isOpeningContent = false;
                AppNavigation.RequestSecuritySettings(
                    "This content requires proctoring. Please set up 2FA Authentication before continuing.");
                return;
            }

            HideStatus();
            // Waits until the verification overlay reports a result; a false result ends the tap
            // without loading the playlist.
            var verified = await ShowProctoringVerificationAsync(proctorData.SignatureUrl);
            if (!verified)
            {
                _isOpeningContent = false;
                return;
            }
        }

        ShowStatus($"Opening {(string.IsNullOrWhiteSpace(content.Title) ? "content" : content.Title)}…");

        try
        {
            // The playlist is fetched on each tap and searched across all its sections for the
            // item whose CourseContentId equals the tapped content's Id.
            var (success, errorMessage, playlist) = await _api.GetCoursePlaylistAsync(_courseId);

            if (!success || playlist is null)
            {
                ShowStatus(errorMessage ?? "Couldn't load the playlist.", isError: true);
                return;
            }

            var playlistItem = playlist.Sections
                ?.SelectMany(s => s.Items ?? [])
                .FirstOrDefault(c => c.CourseContentId == content.Id);

            if (playlistItem is null)
            {
                ShowStatus("Couldn't find this item in the playlist.", isError: true);
                return;
            }

            // The playlist's ContentType takes precedence over the course detail's.
            var playbackType = (playlistItem.ContentType ?? content.ContentType ?? string.Empty).Trim().ToLowerInvariant();
            // Example: a playlist type of " PDF " becomes "pdf" after trimming and lowercasing; a
            // null playlist type falls back to the detail's type, and if both are null the empty
            // string reaches the unsupported-type message.
            if (playbackType == "pdf")
            {
                var (sessionSuccess, sessionError, session) = await _api.GetContentPlaybackAsync(playlistItem.CourseContentId);

                if (!sessionSuccess || session is null || string.IsNullOrWhiteSpace(session.PdfViewToken))
                {
                    ShowStatus(sessionError ?? "Couldn't load this document.", isError: true);
                    return;
                }

                // The view token is escaped before it becomes a path segment.
                var pdfUrl = $"https://media.example/api/playback/pdf-stream/{Uri.EscapeDataString(session.PdfViewToken)}";
                HideStatus();
                // The host starts transparent and is made visible before it fades in over the
                // list; the video and exam branches follow the same steps.
                PdfViewerHost.Content = new PdfViewerView(pdfUrl, OnPdfViewerClosed);
                PdfViewerHost.Opacity = 0;
                PdfViewerHost.IsVisible = true;
                await PdfViewerHost.FadeTo(1, 200, Easing.CubicIn);
                return;
            }

            if (playbackType == "video")
            {
                var (sessionSuccess, sessionError, session) = await _api.GetContentPlaybackAsync(playlistItem.CourseContentId);

                if (!sessionSuccess || session is null || string.IsNullOrWhiteSpace(session.StreamUrl))
                {
                    ShowStatus(sessionError ?? "Couldn't load this video.", isError: true);
                    return;
                }

                HideStatus();
                // Video also needs a non-blank StreamUrl in the playback session; the player gets
                // the whole session and the course id.
                PlayerHost.Content = new VideoPlayerView(session, OnPlayerClosed, courseId: _courseId);
                PlayerHost.Opacity = 0;
                PlayerHost.IsVisible = true;
                await PlayerHost.FadeTo(1, 200, Easing.CubicIn);
                return;
            }

            if (playbackType == "exam")
            {
                HideStatus();
                // Exams need no playback session; the exam view gets the content id directly.
                ExamHost.Content = new ExamView(playlistItem.CourseContentId, OnExamClosed);
                ExamHost.Opacity = 0;
                ExamHost.IsVisible = true;
                await ExamHost.FadeTo(1, 200, Easing.CubicIn);
                return;
            }

            ShowStatus("Playback for this content type isn't built into the app yet.", isError: true);
        }
        finally
        {
            // Clears the flag on every exit from the try, including after an overlay has faded in,
            // so another tap is allowed even while that overlay is open.
            _isOpeningContent = false;
        }
    }

    /// <summary>
    /// Fades the host out, then hides it, drops its content and restores full opacity so the host
    /// isn't left transparent.
    /// </summary>
    private async void OnPlayerClosed()
    {
        await PlayerHost.FadeTo(0, 150, Easing.CubicOut);
        PlayerHost.IsVisible = false;
        PlayerHost.Content = null;
        PlayerHost.Opacity = 1;
    }

    /// <summary>
    /// Same teardown as OnPlayerClosed, for the PDF host.
    /// </summary>
    private async void OnPdfViewerClosed()
    {
        await PdfViewerHost.FadeTo(0, 150, Easing.CubicOut);
        PdfViewerHost.IsVisible = false;
        PdfViewerHost.Content = null;
        PdfViewerHost.Opacity = 1;
    }

    /// <summary>
    /// Same teardown as OnPlayerClosed, for the exam host.
    /// </summary>
    private async void OnExamClosed()
    {
        await ExamHost.FadeTo(0, 150, Easing.CubicOut);
        ExamHost.IsVisible = false;
        ExamHost.Content = null;
        ExamHost.Opacity = 1;
    }

    private Task<bool> ShowProctoringVerificationAsync(string signatureUrl)
    {
        // Turns the callback-based overlay into an awaitable Task: the callback fades and clears
        // the host, then completes the task with the overlay's result, and TrySetResult ignores
        // any later callback.
        var tcs = new TaskCompletionSource<bool>();

        VerificationHost.Content = new ProctoringVerificationView(signatureUrl, async verified =>
        {
            await VerificationHost.FadeTo(0, 150, Easing.CubicOut);
            VerificationHost.IsVisible = false;
            VerificationHost.Content = null;
            VerificationHost.Opacity = 1;
            tcs.TrySetResult(verified);
        });

        VerificationHost.Opacity = 0;
        VerificationHost.IsVisible = true;
        // The fade-in isn't awaited, so the Task returns at once and the caller waits on the
        // user's answer instead.
        _ = VerificationHost.FadeTo(1, 200, Easing.CubicIn);

        return tcs.Task;
    }

    /// <summary>
    /// One banner serves both errors and progress messages, with different text, fill and border
    /// colours, and it stays until HideStatus or the next ShowStatus.
    /// </summary>
    private void ShowStatus(string message, bool isError = false)
    {
        StatusLabel.Text = message;
        StatusLabel.TextColor = isError ? Color.FromArgb("#9A6A2F") : Color.FromArgb("#1E7A4C");
        StatusBorder.BackgroundColor = isError ? Color.FromArgb("#FAF3E8") : Color.FromArgb("#E6F7EE");
        StatusBorder.Stroke = isError ? Color.FromArgb("#F0E0C4") : Color.FromArgb("#BEE8D1");
        StatusBorder.IsVisible = true;
    }

    private void HideStatus() => StatusBorder.IsVisible = false;

    /// <summary>
    /// Gives the helper the view to show along with all four state views it switches between.
    /// </summary>
    private Task ShowOnlyAsync(View visibleView)
        => TransitionHelper.ShowOnlyAnimatedAsync(visibleView, LoadingView, ErrorView, EmptyView, ContentContainer);

    /// <summary>
    /// Leaving this view is left to the owner's callback.
    /// </summary>
    private void OnBackTapped(object? sender, TappedEventArgs e)
    {
        _onBack();
    }
}
