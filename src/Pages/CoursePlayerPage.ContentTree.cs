/*
 * Renders the course player's content list in one of two ways: as nested level, subject and topic
 * accordions built from `_mergedTree`, or as a drill-down grid of folder tiles. The accordion
 * builders recurse through the tree and share one `rendered` set, so each content id appears at
 * most once; contents that no level claims go into a trailing "General" accordion. The folder view
 * keeps its navigation state in `_folderRoots` and `_folderPath`. A tile tap pushes a folder onto
 * the path, the back row pops one, and each change redraws the whole list. Every render clears
 * `ContentListContainer` before adding the optional offline banner and the new views.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using WelriNix.Maui.Student.Services;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage : ContentPage
{
    /// <summary>
    /// Requires `_mergedTree` to be non-null. `flat` maps content ids to their content records.
    /// Levels are rendered first so that `rendered` holds every id the tree claimed before the
    /// leftovers are computed.
    /// </summary>
    private void RenderTreeList()
    {
        ContentListContainer.Children.Clear();
        if (_showOfflineBannerForFilter) AddOfflineBanner();
        var flat = BuildFlatByContentId();
        var rendered = new HashSet<Guid>();

        // Contents not referenced by any level become a trailing "General"
        // accordion. (Computed after the loop because rendered must be complete.)

        foreach (var lvl in _mergedTree!)
        {
            // Each call adds the ids it draws to `rendered`, so an earlier level claims a shared
            // content before a later level can. A null result means nothing under that level
            // passed the filter, and the level is left out.
            var accordion = BuildLevelAccordion(lvl, flat, rendered);
            if (accordion is not null) ContentListContainer.Children.Add(accordion);
        }

        // The leftovers are re-filtered here because only the level builders applied the filter to
        // the contents they claimed.
        var remaining = flat
            .Where(kv => !rendered.Contains(kv.Key))
            .Select(kv => kv.Value)
            .Where(ContentMatchesFilter)
            .ToList();
        if (remaining.Count > 0)
        {
            // The General accordion starts expanded only when the container is still empty. The
            // offline banner counts as a child, so when the banner is shown General starts
            // collapsed even if no level accordion was added.
            ContentListContainer.Children.Add(BuildGeneralAccordion(remaining, expanded: ContentListContainer.Children.Count == 0));
        }
    }

    // Renders a CourseLevelTreeDto as an accordion with a nested
    // VerticalStackLayout for sub-levels + subjects/contents. Returns
    // null if the level (and all descendants) have no items to render after
    // filter.
    private View? BuildLevelAccordion(CourseLevelTreeDto lvl, IReadOnlyDictionary<Guid, StudentCourseContentDto> flat, HashSet<Guid> rendered)
    {
        // The level's body is visible from the start only while a filter is active, so that
        // matches are not hidden inside collapsed accordions.
        var innerStack = new VerticalStackLayout { Spacing = 8, IsVisible = IsFilterActive };

        var lessons = 0;
        var subjectCount = 0;
        var topicCount = 0;

        // Subjects directly under this level (renders inline as sub-accordions).
        foreach (var subj in lvl.Subjects)
        {
            // The subject builder reports its lesson and topic counts through out parameters, and
            // they are added to the totals only when the subject actually rendered.
            var subjAccordion = BuildSubjectAccordion(subj, flat, rendered, out var subjLessons, out var subjTopicCount);
            if (subjAccordion is not null)
            {
                innerStack.Children.Add(subjAccordion);
                subjectCount++;
                lessons += subjLessons;
                topicCount += subjTopicCount;
            }
        }

        // Loose contents directly under this level.
        foreach (var content in lvl.Contents)
        {
            // The conditions are checked in order, so `rendered.Add` runs only for a content that
            // exists in `flat` and matches the filter. If the same id appears again later in the
            // tree, `Add` returns false and the second row is skipped.
            if (flat.TryGetValue(content.Id, out var sc) && ContentMatchesFilter(sc) && rendered.Add(content.Id))
            {
                innerStack.Children.Add(BuildContentRow(sc));
                lessons++;
            }
        }

        // Child levels recurse — each becomes a nested accordion.
        foreach (var childLvl in lvl.Children)
        {
            // Child levels are processed after this level's own subjects and contents, depth
            // first. Their items are not added to this level's subject, topic or lesson totals.
            var childAccordion = BuildLevelAccordion(childLvl, flat, rendered);
            if (childAccordion is not null) innerStack.Children.Add(childAccordion);
        }

        // A level that has no rendered subjects, contents or child levels returns null, and the
        // caller then omits it.
        if (innerStack.Children.Count == 0) return null;

        // A subject count of zero is passed for subjects and topics, and their summaries are
        // labelled with "topic" instead of "subject".
        var summary = BuildSummary(subjectCount, topicCount, lessons, "subject");
        return WrapAccordion(lvl.Name, summary, innerStack, true);
    }

    private View? BuildSubjectAccordion(SubjectTreeDto subj, IReadOnlyDictionary<Guid, StudentCourseContentDto> flat, HashSet<Guid> rendered, out int lessons, out int topicsRendered)
    {
        lessons = 0;
        topicsRendered = 0;
        // Unlike level and topic bodies, a subject's body is always visible once its accordion is
        // shown.
        var innerStack = new VerticalStackLayout { Spacing = 8, IsVisible = true };

        // Subjects can have Topic children OR Lesson children directly. Render
        // topics first (structured), then loose lessons.
        foreach (var topic in subj.Topics)
        {
            // Topics are rendered before the subject's loose contents, so any id listed in both
            // places appears under the topic.
            var topicAccordion = BuildTopicAccordion(topic, flat, rendered, out var topicLessons);
            if (topicAccordion is not null)
            {
                innerStack.Children.Add(topicAccordion);
                topicsRendered++;
                lessons += topicLessons;
            }
        }

        foreach (var content in subj.Contents)
        {
            if (flat.TryGetValue(content.Id, out var sc) && ContentMatchesFilter(sc) && rendered.Add(content.Id))
            {
                innerStack.Children.Add(BuildContentRow(sc));
                lessons++;
            }
        }

        if (innerStack.Children.Count == 0) return null;

        // Show "N topic(s)" + lesson count.
        var summary = BuildSummary(0, topicsRendered, lessons, "topic");
        return WrapAccordion(subj.Name, summary, innerStack, true);
    }

    private View? BuildTopicAccordion(TopicTreeDto topic, IReadOnlyDictionary<Guid, StudentCourseContentDto> flat, HashSet<Guid> rendered, out int lessons)
    {
        lessons = 0;
        // Topics render as inner stacks of lessons, visible while a filter is active.
        var innerStack = new VerticalStackLayout { Spacing = 8, IsVisible = IsFilterActive };
        foreach (var content in topic.Contents)
        {
            if (flat.TryGetValue(content.Id, out var sc) && ContentMatchesFilter(sc) && rendered.Add(content.Id))
            {
                innerStack.Children.Add(BuildContentRow(sc));
                lessons++;
            }
        }

        if (innerStack.Children.Count == 0) return null;

        var label = topic.Name;
        // The lesson count is pluralised, so 1 gives "1 lesson" and 3 gives "3 lessons".
        var sub = $"{lessons} {(lessons == 1 ? "lesson" : "lessons")}";
        return WrapAccordion(label, sub, innerStack, false);
    }

    /// <summary>
    /// The caller passes contents that are already filtered, and `expanded` sets only the starting
    /// visibility of the body.
    /// </summary>
    private View BuildGeneralAccordion(List<StudentCourseContentDto> contents, bool expanded)
    {
        var innerStack = new VerticalStackLayout { Spacing = 8, IsVisible = expanded };
        foreach (var c in contents)
        {
            innerStack.Children.Add(BuildContentRow(c));
        }
        const string label = "General";
        var sub = $"{contents.Count} {(contents.Count == 1 ? "lesson" : "lessons")}";
        return WrapAccordion(label, sub, innerStack, true);
    }

    // ── Folder grid (Section view) ───────────────────────────────────
    // Backs the legacy `CourseSection` / `SectionItem` model. When the course
    // has a Subject → Topic → Content tree the renderer above handles it.
    private void RenderFoldersRoot()
    {
        // `TreeActive` chooses the tree-based or section-based folder builder. This method always
        // rebuilds `_folderRoots`, whereas `RenderFolderLevel` builds the roots only when they are
        // null.
        _folderRoots = TreeActive ? BuildFolderTreeFromTree() : BuildFolderTreeFromSections();
        RenderFolderLevel();
    }

    private void RenderFolderLevel()
    {
        _folderRoots ??= TreeActive ? BuildFolderTreeFromTree() : BuildFolderTreeFromSections();

        ContentListContainer.Children.Clear();
        if (_showOfflineBannerForFilter) AddOfflineBanner();

        List<FolderNode> subFolders;
        List<StudentCourseContentDto> folderContents;

        // When search text is present, the method returns early. The back row and the folder grid
        // are then left out.
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            // Search bypasses folder context — show a flat list of matching
            // lessons across the whole tree.
            var allContents = new List<StudentCourseContentDto>();
            // Contents are deduplicated by their integer `Id`, so a lesson reachable through
            // several folders is listed only once in the results.
            var seen = new HashSet<int>();
            foreach (var root in _folderRoots ?? new())
                CollectFolderContents(root, allContents, seen);

            var matches = allContents.Where(ContentMatchesFilter).ToList();
            if (matches.Count == 0)
            {
                ContentListContainer.Children.Add(new Label
                {
                    Text = "No lessons match your search.",
                    FontSize = 13,
                    TextColor = (Color)Application.Current!.Resources["WelsatroGray500"],
                    Margin = new Thickness(4, 12)
                });
            }
            else
            {
                foreach (var c in matches)
                    ContentListContainer.Children.Add(BuildContentRow(c));
            }
            return;
        }

        // Normal browse — current folder's sub-folders + contents.
        if (_folderPath.Count > 0)
            ContentListContainer.Children.Add(BuildFolderBackRow());

        // At the root the list shows only the root folders and no loose contents. Deeper down it
        // shows the children and contents of the last folder on the path.
        var folderChildren = _folderPath.Count == 0
            ? (_folderRoots ?? new List<FolderNode>())
            : _folderPath[^1].Children;
        var folderContentsList = _folderPath.Count == 0
            ? new List<StudentCourseContentDto>()
            : _folderPath[^1].Contents;

        subFolders = folderChildren;
        folderContents = folderContentsList;

        if (subFolders.Count > 0)
            ContentListContainer.Children.Add(BuildFolderGrid(subFolders));

        foreach (var c in folderContents.Where(ContentMatchesFilter))
            ContentListContainer.Children.Add(BuildContentRow(c));

        // This placeholder also appears when a folder has contents but none of them pass the
        // filter.
        if (subFolders.Count == 0 && !folderContents.Any(ContentMatchesFilter))
        {
            ContentListContainer.Children.Add(new Label
            {
                Text = "Nothing here.",
                FontSize = 13,
                TextColor = (Color)Application.Current!.Resources["WelsatroGray500"],
                Margin = new Thickness(4, 12)
            });
        }
    }

    // Flatten every content under a folder (recursively). Used by search to
    // bypass the current drill-down context.
    private void CollectFolderContents(FolderNode folder, List<StudentCourseContentDto> into, HashSet<int> seen)
    {
        // The traversal is depth first: a folder's own contents are collected before its
        // children's. `seen.Add` returns false for an id already collected, so duplicates are
        // skipped.
        foreach (var c in folder.Contents)
            if (seen.Add(c.Id)) into.Add(c);
        foreach (var child in folder.Children)
            CollectFolderContents(child, into, seen);
    }

    // Wrapping flex layout of folder tiles.
    private View BuildFolderGrid(List<FolderNode> folders)
    {
        var grid = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Row,
            AlignItems = FlexAlignItems.End,
            Margin = new Thickness(0, 0, 0, 4)
        };
        foreach (var f in folders)
        {
            var tile = BuildFolderTile(f);
            // A relative basis of 0.31 gives each tile about 31% of the row, which fits roughly
            // three per row. The 150 minimum width makes narrow screens wrap to fewer tiles per
            // row.
            FlexLayout.SetBasis(tile, new Microsoft.Maui.Layouts.FlexBasis(0.31f, true));
            tile.MinimumWidthRequest = 150;
            tile.Margin = new Thickness(0, 0, 10, 10);
            grid.Children.Add(tile);
        }
        return grid;
    }

    private View BuildFolderTile(FolderNode folder)
    {
        var color = ResolveFolderColor(folder);
        var cover = TryBuildFolderCover(folder);
        var lessonCount = CountFolderLessons(folder);
        var subCount = folder.Children.Count;

        var title = new Label
        {
            Text = folder.Title,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current!.Resources["WelsatroInk"],
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 2
        };
        // Children can be either sub-folders or standalone lessons. Show both
        // counts when there are sub-folders.
        var subtitleText = subCount > 0
            ? $"{subCount} {(subCount == 1 ? "sub-section" : "sub-sections")} · {lessonCount} {(lessonCount == 1 ? "lesson" : "lessons")}"
            : $"{lessonCount} {(lessonCount == 1 ? "lesson" : "lessons")}";
        var subtitle = new Label
        {
            Text = subtitleText,
            FontSize = 12,
            TextColor = (Color)Application.Current!.Resources["WelsatroGray500"],
            LineBreakMode = LineBreakMode.TailTruncation
        };

        // When a cover image URL exists, show it; otherwise fall back to a
        // folder icon on a background tinted with the folder color.
        View coverView;
        if (cover != null)
        {
            // Padding is zero so the image fills the rounded frame. The fallback frame below keeps
            // the default padding around its icon.
            coverView = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                Stroke = Colors.Transparent,
                StrokeThickness = 0,
                BackgroundColor = color.WithAlpha(0.12f),
                HeightRequest = 96,
                Padding = 0,
                HorizontalOptions = LayoutOptions.Fill,
                Content = cover
            };
        }
        else
        {
            coverView = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                Stroke = Colors.Transparent,
                StrokeThickness = 0,
                BackgroundColor = color.WithAlpha(0.12f),
                HeightRequest = 96,
                HorizontalOptions = LayoutOptions.Fill,
                Content = new Label
                {
                    Text = "📁",
                    FontSize = 34,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            };
        }

        var inner = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(14, 14) };
        inner.Children.Add(coverView);
        inner.Children.Add(title);
        inner.Children.Add(subtitle);

        var border = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            BackgroundColor = color.WithAlpha(0.10f),
            Stroke = color.WithAlpha(0.35f),
            StrokeThickness = 1,
            Content = inner
        };

        var tap = new TapGestureRecognizer();
        // `_folderPath` acts as the navigation stack. Tapping a tile appends its folder and
        // redraws that folder's level from scratch.
        tap.Tapped += (_, _) =>
        {
            _folderPath.Add(folder);
            RenderFolderLevel();
        };
        border.GestureRecognizers.Add(tap);
        return border;
    }

    private Color ResolveFolderColor(FolderNode folder)
    {
        // An explicit colour is trimmed and given a leading '#' if it lacks one, so "1E88E5"
        // becomes "#1E88E5". If `Color.FromArgb` throws on the value, the palette fallback is
        // used.
        if (!string.IsNullOrWhiteSpace(folder.Color))
        {
            var raw = folder.Color.Trim();
            if (!raw.StartsWith('#')) raw = "#" + raw;
            try { return Color.FromArgb(raw); }
            catch { /* fall through to default */ }
        }
        // The fallback indexes `FolderColors` with `ColorIndex` modulo the palette length, so
        // larger indexes cycle back through the palette.
        return Color.FromArgb(FolderColors[folder.ColorIndex % FolderColors.Length]);
    }

    // Returns an image view for the folder's cover, or null if no URL
    // is set / the URI is malformed.
    private View? TryBuildFolderCover(FolderNode folder)
    {
        if (string.IsNullOrWhiteSpace(folder.ImageUrl)) return null;
        // Only absolute URIs are accepted. Relative or malformed values return null, and the tile
        // then shows the folder icon.
        if (!Uri.TryCreate(folder.ImageUrl, UriKind.Absolute, out var uri)) return null;

        var img = new Image
        {
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        // Any exception while building the image source also returns null, which makes the caller
        // fall back to the icon tile.
        try { img.Source = ImageSource.FromUri(uri); }
        catch { return null; }
        return img;
    }

    private View BuildFolderBackRow()
    {
        // The breadcrumb joins the titles on the path, so a path of "Algebra" then "Equations"
        // reads "Algebra  ›  Equations".
        var path = string.Join("  ›  ", _folderPath.Select(f => f.Title));

        var label = new Label
        {
            Text = "‹  Back",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current!.Resources["WelsatroGold"],
            VerticalOptions = LayoutOptions.Center
        };

        var pathLabel = new Label
        {
            Text = path,
            FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation,
            TextColor = (Color)Application.Current!.Resources["WelsatroGray500"],
            VerticalOptions = LayoutOptions.Center
        };

        // The first column sizes to the "Back" text, and the star column gives the breadcrumb the
        // remaining width so that it truncates at the tail.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 12,
            Padding = new Thickness(4, 8, 4, 12)
        };
        // `Grid.Add` takes the view, then the column, then the row.
        grid.Add(label, 0, 0);
        grid.Add(pathLabel, 1, 0);

        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            // The guard keeps `RemoveAt` from throwing if the path has already been emptied when
            // the tap arrives. The list is redrawn either way.
            if (_folderPath.Count > 0)
                _folderPath.RemoveAt(_folderPath.Count - 1);
            RenderFolderLevel();
        };
        grid.GestureRecognizers.Add(tap);

        return grid;
    }
}
