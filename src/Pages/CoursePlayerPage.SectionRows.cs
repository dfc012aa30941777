using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls.Shapes;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage : ContentPage
{
    // Builds a section together with its nested sub-sections:
    //   → section header + direct content rows (BuildSectionView)
    //   → when child sections remain, a 3-column Grid:
    //       col-0: 2px spine BoxView
    //       col-1: 12px gap
    //       col-2: stacked child section views
    // Sections with no matching content anywhere in their subtree return null.
    private View BuildNestedSectionView(
        StudentCourseSectionDto section,
        int depth,
        Dictionary<int, List<StudentCourseSectionDto>> childrenByParent,
        Dictionary<int, List<StudentCourseContentDto>> matchingBySection)
    {
        var directContents = matchingBySection.TryGetValue(section.Id, out var sc) ? sc : new List<StudentCourseContentDto>();
        var children = childrenByParent.TryGetValue(section.Id, out var cc) ? cc : new List<StudentCourseSectionDto>();

        // Drop sections with neither direct content nor child sections.
        if (directContents.Count == 0 && children.Count == 0) return null;

        // Compute nested child views first so empty subtrees can be skipped.
        var childViews = new List<View>();
        if (children.Count > 0)
        {
            foreach (var child in children)
            {
                // Recurses once per nesting level; a parent id cycle in childrenByParent would
                // recurse without end, since no visited set is kept.
                var cv = BuildNestedSectionView(child, depth + 1, childrenByParent, matchingBySection);
                if (cv != null) childViews.Add(cv);
            }
        }

        // Drop sections whose direct content and child views are all empty
        // after filtering, so a filter/search pass doesn't draw empty husks.
        if (directContents.Count == 0 && childViews.Count == 0) return null;

        var outerStack = new VerticalStackLayout { Spacing = 8 };

        // Snapshot of just this section's direct content so BuildSectionView
        // renders the header and rows unchanged at every depth.
        var sectionSnapshotForRender = new StudentCourseSectionDto
        {
            Id = section.Id,
            Title = section.Title,
            ParentId = section.ParentId,
            Contents = directContents,
        };

        View conditionalBlock = null;

        if (childViews.Count > 0)
        {
            // Child block with a tree-line spine on the left.
            var conditionalContent = new VerticalStackLayout { Spacing = 8 };
            foreach (var cv in childViews) conditionalContent.Children.Add(cv);

            var spine = new BoxView
            {
                WidthRequest = 2,
                Color = (Color)Application.Current.Resources["WelsatroBorder"],
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Fill,
            };

            var conditionalGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(2)),
                    new ColumnDefinition(new GridLength(12)),
                    new ColumnDefinition(GridLength.Star),
                },
            };
            // The spine goes in column 0 and the child views in column 2, leaving column 1 as a
            // blank 12px gap that produces the indent; nested depths add up because each level
            // wraps the next in the same grid.
            Microsoft.Maui.Controls.Grid.SetColumn(spine, 0);
            conditionalGrid.Children.Add(spine);
            Microsoft.Maui.Controls.Grid.SetColumn(conditionalContent, 2);
            conditionalGrid.Children.Add(conditionalContent);
            conditionalBlock = conditionalGrid;
        }

        // The lesson count of all descendant sections is shown in the
        // header summary when this section has sub-sections.
        int descendantCount = 0;
        if (children.Count > 0)
        {
            // Counts only lessons below this section, never its own direct rows. Example: children
            // holding 2 and 3 matching lessons, one of which has a grandchild with 1, gives 6.
            descendantCount = CountMatchingDescendantContents(
                section, childrenByParent, matchingBySection);
        }
        outerStack.Children.Add(BuildSectionView(
            sectionSnapshotForRender, depth, conditionalBlock,
            childViews.Count, descendantCount));

        if (conditionalBlock != null)
        {
            outerStack.Children.Add(conditionalBlock);
        }

        return outerStack;
    }

    /// <summary>
    /// Walks every descendant with an explicit stack, not recursion, and adds each one's matching
    /// content count. The starting section's own contents are not counted. Order of visiting does
    /// not affect the sum.
    /// </summary>
    private static int CountMatchingDescendantContents(
        StudentCourseSectionDto section,
        Dictionary<int, List<StudentCourseSectionDto>> childrenByParent,
        Dictionary<int, List<StudentCourseContentDto>> matchingBySection)
    {
        int count = 0;
        var stack = new Stack<int>();
        stack.Push(section.Id);

        while (stack.Count > 0)
        {
            var currentSectionId = stack.Pop();
            // A section id missing from childrenByParent is a leaf, so there is nothing to push.
            if (!childrenByParent.TryGetValue(currentSectionId, out var children))
            {
                continue;
            }

            foreach (var child in children)
            {
                if (matchingBySection.TryGetValue(child.Id, out var contents))
                {
                    count += contents.Count;
                }

                // Children are pushed even when they have no matching content, because their own
                // descendants may still match.
                stack.Push(child.Id);
            }
        }

        return count;
    }

    private bool ContentMatchesFilter(StudentCourseContentDto content)
    {
        // _activeTypeFilter is compared with the normalized type key, so it must hold a normalized
        // key or "all".
        if (_activeTypeFilter != "all" && NormalizeTypeKey(content.ContentType) != _activeTypeFilter)
        {
            return false;
        }

        // Match anywhere (not just the prefix) so the search box can jump to a
        // lesson mid-title.

        if (_searchText.Length > 0)
        {
            var title = content.Title ?? string.Empty;
            // Ordinal, case-insensitive matching avoids culture-specific casing; a null title
            // becomes empty and so never matches a non-empty search.
            if (title.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
        }

        return true;
    }

    private View BuildSectionView(StudentCourseSectionDto section) => BuildSectionView(section, depth: 0);

    // Root sections (depth <= 0) render with a slightly larger title font in the ink color; nested child sections (depth >= 1) use the compact size in gray. Indentation is handled by the parent nested-view column, not by this method.
    private View BuildSectionView(StudentCourseSectionDto section, int depth) => BuildSectionView(section, depth, nestedChildrenBlock: null, childSectionCount: 0, descendantLessonCount: 0);

    // nestedChildrenBlock + childSectionCount are set by BuildNestedSectionView
    // when this section has sub-sections — the header then shows a sub-section
    // summary and the chevron also toggles the children block.
    private View BuildSectionView(StudentCourseSectionDto section, int depth, View nestedChildrenBlock, int childSectionCount, int descendantLessonCount)
    {
        // Both are needed: a block passed with a count of zero falls back to the plain count
        // summary.
        var isConditional = nestedChildrenBlock != null && childSectionCount > 0;
        // Any depth at or below zero renders as a root section.
        var isRoot = depth <= 0;
        var sectionStack = new VerticalStackLayout { Spacing = 8 };

        var authoredActiveContent = new VerticalStackLayout
        {
            Spacing = 8,
            IsVisible = true,
        };

        // Null contents render as a header with no rows rather than throwing.
        foreach (var content in (section.Contents ?? new List<StudentCourseContentDto>()))
        {
            authoredActiveContent.Children.Add(BuildContentRow(content));
        }

        var chevron = new Label
        {
            Text = "⌃",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current.Resources["WelsatroGray500"],
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };

        var chevronBg = new Border
        {
            WidthRequest = 28,
            HeightRequest = 28,
            Padding = 0,
            StrokeThickness = 0,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroGray100"],
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Content = chevron,
            VerticalOptions = LayoutOptions.Center,
        };

        var sectionGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };

        var sectionTitleStack = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
        };
        sectionTitleStack.Children.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(section.Title) ? "Section" : section.Title,
            FontSize = isRoot ? 15 : 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = isRoot
                ? (Color)Application.Current.Resources["WelsatroInk"]
                : (Color)Application.Current.Resources["WelsatroGray500"],
        });

        if (isConditional)
        {
            // Section has sub-sections — show how many, so the user knows
            // the row carries more content beneath it.
            var summaryText = childSectionCount == 1
                ? "1 sub-section"
                : $"{childSectionCount} sub-sections";
            // Append the number of lessons found in descendant sections.
            if (descendantLessonCount > 0)
            {
                // A descendant count of zero leaves the summary as just the sub-section count.
                summaryText += descendantLessonCount == 1
                    ? " · 1 lesson"
                    : $" · {descendantLessonCount} lessons";
            }
            sectionTitleStack.Children.Add(new Label
            {
                Text = summaryText,
                FontSize = 11,
                TextColor = (Color)Application.Current.Resources["WelsatroGray500"],
            });
        }
        else
        {
            var countSummary = BuildSectionCountSummary(section);
            if (!string.IsNullOrWhiteSpace(countSummary))
            {
                sectionTitleStack.Children.Add(new Label
                {
                    Text = countSummary,
                    FontSize = 11,
                    TextColor = (Color)Application.Current.Resources["WelsatroGray500"],
                });
            }
        }

        Microsoft.Maui.Controls.Grid.SetColumn(sectionTitleStack, 0);
        sectionGrid.Children.Add(sectionTitleStack);

        Microsoft.Maui.Controls.Grid.SetColumn(chevronBg, 1);
        sectionGrid.Children.Add(chevronBg);

        // Tapping the header toggles this section's direct content panel and,
        // when present, the nested children block.
        View childBlock = nestedChildrenBlock;
        sectionGrid.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() =>
            {
                // Expansion state is read from the direct content panel, not the chevron, so the
                // panel and the children block always flip together even if the chevron text is
                // changed elsewhere.
                var willExpand = !authoredActiveContent.IsVisible;
                authoredActiveContent.IsVisible = willExpand;
                // childBlock is the same instance that BuildNestedSectionView adds after this
                // header, so hiding it here collapses the whole subtree below the header.
                if (childBlock != null) childBlock.IsVisible = willExpand;
                chevron.Text = willExpand ? "⌃" : "⌄";
            }),
        });

        sectionStack.Children.Add(sectionGrid);
        sectionStack.Children.Add(authoredActiveContent);

        return sectionStack;
    }

    private View BuildContentRow(StudentCourseContentDto content)
    {
        // The whole row (icon + title + meta + arrow) is one tappable surface with a single recognizer on the row Border, so taps land reliably across the full strip.
        var row = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            Stroke = (Color)Application.Current.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroWhite"],
            Padding = new Thickness(12, 10),
        };

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
        };

        // Type icon — solid Gray100 circular 32px badge with no stroke.
        var typeIconBadge = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
            Stroke = Colors.Transparent,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroGray100"],
            WidthRequest = 32,
            HeightRequest = 32,
            Padding = 0,
            VerticalOptions = LayoutOptions.Center,
            Content = BuildContentTypeIcon(content.ContentType),
        };
        Microsoft.Maui.Controls.Grid.SetColumn(typeIconBadge, 0);
        grid.Children.Add(typeIconBadge);

        var leftStack = new VerticalStackLayout { Spacing = 2 };
        leftStack.Children.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(content.Title) ? "Untitled lesson" : content.Title,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current.Resources["WelsatroInk"],
        });

        // Meta line: human content-type name + duration (m:ss, or h:mm:ss when an hour or longer).
        var metaParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(content.ContentType))
        {
            metaParts.Add(ContentTypeDisplay(content.ContentType));
        }
        if (!string.IsNullOrWhiteSpace(content.Duration) && TimeSpan.TryParse(content.Duration, out var d))
        {
            // Hours only counts the hours within one day, so a duration of a day or more shows
            // without the days. Example: "01:05:09" shows as 1:05:09, "00:04:30" shows as 4:30.
            metaParts.Add(d.Hours > 0 ? d.ToString("h\\:mm\\:ss") : d.ToString("m\\:ss"));
        }
        if (metaParts.Count > 0)
        {
            leftStack.Children.Add(new Label
            {
                Text = string.Join(" · ", metaParts),
                FontSize = 11,
                TextColor = (Color)Application.Current.Resources["WelsatroGray500"],
            });
        }

        Microsoft.Maui.Controls.Grid.SetColumn(leftStack, 1);
        grid.Children.Add(leftStack);

        var ct = (content.ContentType ?? string.Empty).Trim().ToLowerInvariant();
        // Types are trimmed and lowercased first, so " Video " matches too. Progress applies to
        // four types; only video and audio draw the bar and the attempts label, while pdf and
        // scorm show just the opens-left label.
        var hasProgress = ct == "video" || ct == "pdf" || ct == "audio" || ct == "scorm";
        var usesProgressBar = ct == "video" || ct == "audio";

        var progressTrack = new Border
        {
            HeightRequest = 4,
            StrokeThickness = 0,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroGray100"],
            StrokeShape = new RoundRectangle { CornerRadius = 2 },
            IsVisible = false,
            Margin = new Thickness(0, 4, 0, 0),
        };
        var progressFill = new BoxView
        {
            Color = (Color)Application.Current.Resources["WelsatroGold"],
            HorizontalOptions = LayoutOptions.Start,
            WidthRequest = 0,
            CornerRadius = 2,
        };
        progressTrack.Content = progressFill;

        var opensLeftLabel = new Label
        {
            FontSize = 10,
            TextColor = (Color)Application.Current.Resources["WelsatroGray500"],
            IsVisible = false,
        };
        var maxAttemptsLabel = new Label
        {
            FontSize = 10,
            TextColor = (Color)Application.Current.Resources["WelsatroGray500"],
            IsVisible = false,
        };

        if (usesProgressBar)
        {
            leftStack.Children.Add(progressTrack);
        }

        if (hasProgress)
        {
            leftStack.Children.Add(opensLeftLabel);
            // Registered by content id, so building a second row for the same lesson replaces the
            // earlier label in the map.
            _opensLeftLabels[content.Id] = opensLeftLabel;
        }

        if (usesProgressBar)
        {
            leftStack.Children.Add(maxAttemptsLabel);
        }

        if (hasProgress)
        {
            // Started without awaiting so the row is returned at once; the progress views are
            // created hidden and are filled in when the lookup finishes.
            _ = ApplyContentProgressAsync(
                content,
                progressTrack,
                progressFill,
                opensLeftLabel,
                maxAttemptsLabel,
                usesProgressBar,
                hasProgress);
        }

        var statusTickStack = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        var completionTick = new WelriNix.Maui.Student.Components.Shared.SuccessCheckIcon
        {
            WidthRequest = 20,
            HeightRequest = 20,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false,
        };

        if (usesProgressBar)
        {
            statusTickStack.Children.Add(completionTick);
            // The completion tick is shown only for video and audio rows, even though pdf and
            // scorm also report progress.
            _ = ApplyCompletionTickAsync(content, completionTick);
        }

        var contentType = (content.ContentType ?? string.Empty).Trim().ToLowerInvariant();
        var isDownloadableType = contentType == "video" || contentType == "audio"
                              || contentType == "pdf" || contentType == "scorm";

        if (_downloadEnabled && isDownloadableType)
        {
            var downloadLabel = new Label
            {
                Text = "↓",
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Application.Current.Resources["WelsatroGray500"],
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 24,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            downloadLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => _ = OnDownloadTappedAsync(content, downloadLabel))
            });
            statusTickStack.Children.Add(downloadLabel);
            // Tracked by content id so later download state changes can find this glyph; a
            // duplicate id keeps only the latest row's glyph.
            _downloadGlyphs[content.Id] = downloadLabel;
            _ = ApplyDownloadStateAsync(content.Id, downloadLabel);
        }

        statusTickStack.Children.Add(new Label
        {
            Text = "›",
            FontSize = 16,
            TextColor = (Color)Application.Current.Resources["WelsatroGray500"],
            VerticalOptions = LayoutOptions.Center,
        });
        Microsoft.Maui.Controls.Grid.SetColumn(statusTickStack, 2);
        grid.Children.Add(statusTickStack);

        row.Content = grid;

        // Tap any part of the row (icon, title, arrow, padding) to launch
        // the content.
        row.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => _ = OnContentTappedAsync(content, row))
        });

        // Maps the row Border back to its lesson so code that only holds the view can find the
        // content.
        _rowContent[row] = content;
        return row;
    }

    // Switches the download glyph to a trash icon when the content is already
    // available offline: an indexed scorm package whose file exists, a scorm
    // record file on disk, or a downloaded media file.
    private async Task ApplyDownloadStateAsync(int courseContentId, Label downloadLabel)
    {
        // With no signed-in user, Guid.Empty is used as the user key.
        var scormRecord = await OfflineDownloadIndex.FindAsync(
            ActiveUserTracker.CurrentUserId ?? Guid.Empty, courseContentId);
        // The indexed record counts only for scorm and only when its file is still on disk; a
        // stale index entry falls through to the later checks.
        if (scormRecord?.ContentType == "scorm"
            && File.Exists(scormRecord.LocalPath))
        {
            downloadLabel.Text = "🗑";
            downloadLabel.TextColor = (Color)Application.Current.Resources["WelsatroRedText"];
            return;
        }

        // Fallback: a scorm record file exists on disk.
        var recordPath = GetScormRecordPath(courseContentId);
        if (File.Exists(recordPath))
        {
            downloadLabel.Text = "🗑";
            downloadLabel.TextColor = (Color)Application.Current.Resources["WelsatroRedText"];
            return;
        }

        // Show the remove action once the content is downloaded through the
        // offline manager.
        if (await _offlineManager.IsDownloadedAsync(ActiveUserTracker.CurrentUserId ?? Guid.Empty, courseContentId))
        {
            downloadLabel.Text = "🗑";
            downloadLabel.TextColor = (Color)Application.Current.Resources["WelsatroRedText"];
        }
    }
}
