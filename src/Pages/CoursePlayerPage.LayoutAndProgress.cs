using System.Net;
using System.Text.RegularExpressions;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage : ContentPage
{
	private void ApplyResponsiveLayout(double width)
	{
		if (width <= 0)
		{
			// A non-positive width falls back to the last known width, or to 1000 if none, which
			// always picks the wide layout.
			width = _lastWidth > 0 ? _lastWidth : 1000;
		}

		// In video fullscreen, the fullscreen layout takes over.
		if (_isVideoFullscreen)
		{
			// Fullscreen returns early, so none of the drawer resets below run while it is active.
			ApplyFullscreenLayout();
			return;
		}

		// Leaving fullscreen: restore the drawer back to its normal layout roles.
		SidebarPane.HorizontalOptions = LayoutOptions.Fill;
		// -1 clears any fixed width, so the sidebar sizes from its grid cell again.
		SidebarPane.WidthRequest = -1;
		SidebarPane.TranslationX = 0;
		FullscreenDrawerScrim.IsVisible = false;
		FullscreenContentsButton.IsVisible = false;

		// Portrait / narrow windows: keep one column with the mini video at top
		// and Contents below it.
		bool isNarrow = width <= 768;
		_isNarrowLayout = isNarrow;

		// Both definition lists are cleared before rebuilding, so repeated calls never pile up
		// extra rows or columns.
		BodyGrid.ColumnDefinitions.Clear();
		BodyGrid.RowDefinitions.Clear();
		SidebarPane.IsVisible = !_sidebarCollapsed;

		if (isNarrow)
		{
			BodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
			BodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			BodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
			Grid.SetRow(MainPane, 0);
			Grid.SetColumn(MainPane, 0);
			Grid.SetRow(SidebarPane, 1);
			Grid.SetColumn(SidebarPane, 0);
			// Video height keeps a 16:9 ratio within 200–420. For example, width 600 gives 337.5,
			// width 300 gives 168.75 and is raised to 200, and width 768 gives 432 and is capped
			// at 420.
			MainPane.HeightRequest = Math.Clamp(width * 9.0 / 16.0, 200, 420);
			SidebarDivider.IsVisible = false;
		}
		else
		{
			// Wide desktop / tablet: main column + sidebar column.
			// Width depends on whether the window is roomy enough for the wider sidebar.
			double sidebarWidth = width > 1100
				? Math.Min(740, width - 800)
				: 300;
			BodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
			// When collapsed, the column is set to zero width rather than removed, so the sidebar
			// keeps column 1 in both states.
			BodyGrid.ColumnDefinitions.Add(new ColumnDefinition(_sidebarCollapsed
				? new GridLength(0)
				: new GridLength(sidebarWidth)));
			BodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
			Grid.SetRow(MainPane, 0);
			Grid.SetColumn(MainPane, 0);
			Grid.SetRow(SidebarPane, 0);
			Grid.SetColumn(SidebarPane, 1);
			MainPane.HeightRequest = -1; // inside column, defer to grid row
			SidebarDivider.IsVisible = !_sidebarCollapsed;
		}
	}

	private void OnContentsToggleTapped(object sender, TappedEventArgs e)
	{
		_sidebarCollapsed = !_sidebarCollapsed;
		// The layout is reapplied with the last width. If that is still 0, the 1000 fallback above
		// applies.
		ApplyResponsiveLayout(_lastWidth);
	}

	private void OnOverviewTabTapped(object sender, TappedEventArgs e) => SetThumbnailTab(overview: true);
	private void OnDetailsTabTapped(object sender, TappedEventArgs e) => SetThumbnailTab(overview: false);

	/// <summary>
	/// Toggles between the "Overview" (description) and "Details" (metadata table) panels.
	/// The active tab gets the gold-filled treatment, the inactive one stays white with a
	/// thin border.
	/// </summary>
	private void SetThumbnailTab(bool overview)
	{
		// If either panel is null, nothing changes, including the tab colours.
		if (OverviewPanel == null || DetailsPanel == null)
		{
			return;
		}
		OverviewPanel.IsVisible = overview;
		DetailsPanel.IsVisible = !overview;

		var gold = (Color)Application.Current.Resources["WelsatroGold"];
		var white = (Color)Application.Current.Resources["WelsatroWhite"];
		var border = (Color)Application.Current.Resources["WelsatroBorder"];
		var gray500 = (Color)Application.Current.Resources["WelsatroGray500"];

		OverviewTab.BackgroundColor = overview ? gold : white;
		OverviewTab.Stroke = overview ? gold : border;
		OverviewTabLabel.TextColor = overview ? white : gray500;

		DetailsTab.BackgroundColor = overview ? white : gold;
		DetailsTab.Stroke = overview ? border : gold;
		DetailsTabLabel.TextColor = overview ? gray500 : white;
	}

	/// <summary>
	/// Fills the Overview (description) and Details (metadata) panels and the meta line
	/// under the course title from the already-loaded course DTO.
	/// </summary>
	private void PopulateCourseInfo(StudentCourseDto course)
	{
		string? durationText = null;
		if (course.TotalDuration is { } total && total.TotalMinutes > 0)
		{
			durationText = FormatCourseDuration(total);
		}
		else if (course.Duration is { } minutes && minutes > 0)
		{
			durationText = $"{minutes} min";
		}

		var metaParts = new List<string>();
		if (!string.IsNullOrWhiteSpace(durationText))
		{
			metaParts.Add(durationText);
		}
		if (course.Instructors is { Count: > 0 })
		{
			var instructorNames = course.Instructors
				.Where(i => !string.IsNullOrWhiteSpace(i.Name))
				.Select(i => i.Name)
				.ToList();
			if (instructorNames.Count > 0)
			{
				metaParts.Add(string.Join(", ", instructorNames));
			}
		}
		if (metaParts.Count > 0)
		{
			OverviewMetaLabel.Text = string.Join("   ·   ", metaParts);
			OverviewMetaLabel.IsVisible = true;
		}
		else
		{
			OverviewMetaLabel.IsVisible = false;
		}

		string? rawDescription = !string.IsNullOrWhiteSpace(course.Description)
			? course.Description
			: (!string.IsNullOrWhiteSpace(course.ShortDescription) ? course.ShortDescription : null);
		OverviewDescriptionLabel.Text = string.IsNullOrWhiteSpace(rawDescription)
			? "No description available."
			: HtmlToDisplayText(rawDescription);

		// The panel is cleared first, so populating again replaces the rows instead of appending
		// to them.
		DetailsPanel.Children.Clear();

		AddDetailRow("Language", course.Language);
		AddDetailRow("Level", course.Level);
		if (course.TotalLessons is { } lessons && lessons > 0)
		{
			AddDetailRow("Total lessons", lessons.ToString());
		}
		if (!string.IsNullOrWhiteSpace(durationText))
		{
			AddDetailRow("Duration", durationText);
		}
		if (course.EnrollmentCount is { } enrollments && enrollments > 0)
		{
			AddDetailRow("Enrolled", $"{enrollments} students");
		}
		if (course.Rating is { } rating && rating > 0)
		{
			AddDetailRow("Rating", $"{rating:F1}{(course.RatingCount is > 0 and var reviews ? $" ({reviews} reviews)" : "")}");
		}
		if (course.EnableCertificate == true)
		{
			AddDetailRow("Certificate", "Included");
		}

		// AddDetailRow skips blank values. A count of 0 therefore means every field was empty or
		// absent, and this placeholder keeps the panel from showing blank.
		if (DetailsPanel.Children.Count == 0)
		{
			AddDetailRow("Details", "Not available");
		}

		SetThumbnailTab(overview: true);
	}

	private void AddDetailRow(string label, string value)
	{
		// Null, empty or whitespace values add nothing at all, neither the row nor its divider.
		if (string.IsNullOrWhiteSpace(value))
		{
			return;
		}

		var row = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(new GridLength(120)),
				new ColumnDefinition(GridLength.Star)
			},
			Padding = new Thickness(0, 10)
		};
		row.Add(new Label
		{
			Text = label,
			FontSize = 13,
			TextColor = (Color)Application.Current.Resources["WelsatroGray500"]
		});
		var valueLabel = new Label
		{
			Text = value,
			FontSize = 13,
			TextColor = (Color)Application.Current.Resources["WelsatroInk"]
		};
		Grid.SetColumn(valueLabel, 1);
		row.Add(valueLabel);
		// Each row adds two children, the row grid and a one-pixel divider.
		DetailsPanel.Children.Add(row);
		DetailsPanel.Children.Add(new BoxView { HeightRequest = 1, Color = (Color)Application.Current.Resources["WelsatroBorder"] });
	}

	private static string FormatCourseDuration(TimeSpan t)
	{
		if (t.TotalHours >= 1)
		{
			// Hours are truncated and the seconds are dropped. For example, 90 minutes shows "1h
			// 30m" and 45 seconds shows "0m".
			return $"{(int)t.TotalHours}h {t.Minutes}m";
		}
		return $"{t.Minutes}m";
	}

	/// <summary>
	/// Converts a possibly-HTML course description to readable plain text for the
	/// Overview panel: strips tags (keeping paragraph/list breaks as newlines) and
	/// decodes common HTML entities.
	/// </summary>
	private static string HtmlToDisplayText(string html)
	{
		if (string.IsNullOrWhiteSpace(html))
		{
			return string.Empty;
		}

		// Line-break and list-item tags are turned into text before the catch-all tag strip at the
		// strip step, which would otherwise remove them with no break.
		var text = Regex.Replace(html, @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		text = Regex.Replace(text, @"<\s*li[^>]*>", "\n•  ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		text = Regex.Replace(text, @"<\s*/\s*(p|div|h[1-6]|tr|ul|ol|table|section)\s*>", "\n\n", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		// Tags are removed before entities are decoded. Because of this order, encoded text such
		// as &lt;b&gt; survives as literal text instead of being stripped as a tag.
		text = Regex.Replace(text, @"<[^>]+>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		text = WebUtility.HtmlDecode(text);
		text = Regex.Replace(text, @"[ \t]+", " ");
		// Spaces around newlines are trimmed before blank-line runs are collapsed, so " \n \n \n"
		// also reduces to a single blank line.
		text = Regex.Replace(text, @" *\n *", "\n");
		text = Regex.Replace(text, @"\n{3,}", "\n\n");
		return text.Trim();
	}

	/// <summary>
	/// Only video and audio content counts toward the course progress, and only when
	/// <see cref="StudentCourseContentDto.IncludeInProgress"/> is not explicitly false.
	/// </summary>
	private static bool CountsTowardProgress(StudentCourseContentDto content)
	{
		if (content.IncludeInProgress == false)
		{
			return false;
		}
		var key = NormalizeTypeKey(content.ContentType);
		return key == "video" || key == "audio";
	}

	private static double ContentDurationSeconds(StudentCourseContentDto content)
	{
		// A value that is missing or doesn't parse as a TimeSpan yields 0. For example, "00:05:30"
		// is 330 seconds. Content with 0 duration is filtered out of the progress count.
		if (string.IsNullOrWhiteSpace(content.Duration) || !TimeSpan.TryParse(content.Duration, out var duration))
		{
			return 0;
		}
		return duration.TotalSeconds;
	}

	/// <summary>
	/// A content counts as completed once the locally persisted watched position reaches
	/// <see cref="CompletionThreshold"/> of its duration.
	/// </summary>
	private static bool IsWatchedEnoughToComplete(double watchedSeconds, double durationSeconds)
	{
		// Zero duration never counts as complete, which also avoids comparing against a threshold
		// of 0.
		return durationSeconds > 0 && watchedSeconds >= durationSeconds * CompletionThreshold;
	}

	/// <summary>
	/// Recomputes the sidebar's completed-progress bar/counter from the course's
	/// progress-counting content (see <see cref="CountsTowardProgress"/>).
	/// </summary>
	private Task RefreshCourseProgressAsync()
	{
		// With no sections loaded, the bar and label are left exactly as they were.
		if (_allSectionsForFilter.Count == 0)
		{
			return Task.CompletedTask;
		}

		// Update the progress controls on the main thread.
		return MainThread.InvokeOnMainThreadAsync(() => UpdateCourseProgressAsync(_allSectionsForFilter));
	}

	private async Task UpdateCourseProgressAsync(List<StudentCourseSectionDto> sections)
	{
		try
		{
			var tracked = sections
				.SelectMany(s => s.Contents ?? new List<StudentCourseContentDto>())
				.Where(CountsTowardProgress)
				.Where(c => ContentDurationSeconds(c) > 0)
				.ToList();

			if (tracked.Count == 0)
			{
				// No timed (video/audio) content warrants a progress bar at all, so
				// don't render one.
				SidebarProgress.IsVisible = false;
				SidebarProgressLabel.IsVisible = false;
				return;
			}

			// With no active user, cached positions are looked up under Guid.Empty.
			var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
			int completed = 0;
			foreach (var content in tracked)
			{
				// The last persisted position on this device decides completion.
				var watchedSeconds = await ContentWatchedSecondsCache.LoadForContentAsync(userId, content.Id) ?? 0;
				if (IsWatchedEnoughToComplete(watchedSeconds, ContentDurationSeconds(content)))
				{
					completed++;
				}
			}

			// tracked.Count is at least 1 here, so the division is safe. For example, 3 of 4 items
			// gives 0.75, shown as "3 of 4 completed · 75%".
			var progress = (double)completed / tracked.Count;
			SidebarProgress.IsVisible = true;
			SidebarProgress.Progress = progress;
			SidebarProgressLabel.Text = $"{completed} of {tracked.Count} completed · {progress * 100:0}%";
			SidebarProgressLabel.IsVisible = true;
		}
		catch (Exception ex)
		{
			// Any failure is only logged. The progress controls keep whatever state they had
			// reached.
			CrashLogger.Log(ex, "CoursePlayerPage.UpdateCourseProgress");
		}
	}

	/// <summary>
	/// Renders the Contents list by grouping sections by their ParentId and building
	/// a nested view for each root section, showing only content that matches the
	/// current filter.
	/// </summary>
	private void RenderFilteredContentList()
	{
		try
		{
			ContentListContainer.Children.Clear();
			_downloadGlyphs.Clear();
			_opensLeftLabels.Clear();

			if (_showOfflineBannerForFilter)
			{
				ContentListContainer.Children.Add(new Border
				{
					StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
					BackgroundColor = (Color)Application.Current.Resources["WelsatroAmberBg"],
					Stroke = (Color)Application.Current.Resources["WelsatroAmberBorder"],
					StrokeThickness = 1,
					Padding = new Thickness(12, 8),
					Content = new Label
					{
						Text = "You're offline — showing a saved copy of this course's content list. Progress and new content may be out of date.",
						FontSize = 12,
						TextColor = (Color)Application.Current.Resources["WelsatroAmberText"]
					}
				});
			}

			// Build a full parent->children map once up front from the full section
			// list; sections without a parent are the roots.
			var roots = new List<StudentCourseSectionDto>();
			// Sections are grouped by ParentId in list order. A section with no ParentId is a
			// root.
			var childrenByParent = new Dictionary<int, List<StudentCourseSectionDto>>();
			foreach (var section in _allSectionsForFilter)
			{
				if (section.ParentId is int parentId)
				{
					if (!childrenByParent.TryGetValue(parentId, out var kids))
					{
						kids = new List<StudentCourseSectionDto>();
						childrenByParent[parentId] = kids;
					}
					kids.Add(section);
				}
				else
				{
					roots.Add(section);
				}
			}

			// Pre-filter each section's own contents up front.
			var filteredContentsBySectionId = _allSectionsForFilter.ToDictionary(
				s => s.Id,
				s => (s.Contents ?? new List<StudentCourseContentDto>())
					.Where(ContentMatchesFilter)
					.ToList());

			bool anyRendered = false;
			foreach (var root in roots)
			{
				// A null result means the section and its descendants had nothing to show under
				// the current filter, so it is skipped.
				var block = BuildNestedSectionView(root, 0, childrenByParent, filteredContentsBySectionId);
				if (block == null)
				{
					continue;
				}
				ContentListContainer.Children.Add(block);
				anyRendered = true;
			}

			// Sections whose parent id matches no known section would otherwise never
			// be rendered, so show them at the top level after the roots.
			var allSectionIds = new HashSet<int>(_allSectionsForFilter.Select(s => s.Id));
			// Only groups whose parent id matches no section in the list are handled here. Their
			// sections are rendered at depth 0 together with their own children.
			foreach (var (parentId, children) in childrenByParent)
			{
				if (allSectionIds.Contains(parentId))
				{
					continue;
				}
				foreach (var orphan in children)
				{
					var orphanView = BuildNestedSectionView(orphan, 0, childrenByParent, filteredContentsBySectionId);
					if (orphanView == null)
					{
						continue;
					}
					ContentListContainer.Children.Add(orphanView);
					anyRendered = true;
				}
			}

			if (!anyRendered)
			{
				ContentListContainer.Children.Add(new Label
				{
					Text = string.IsNullOrWhiteSpace(_searchText) && _activeTypeFilter == "all"
						? "No content to show."
						: "No content matches your filter. Tap \"All\" and clear the search to see everything.",
					FontSize = 13,
					TextColor = (Color)Application.Current.Resources["WelsatroGray500"],
					HorizontalTextAlignment = TextAlignment.Center,
					Margin = new Thickness(0, 30, 0, 0)
				});
			}
		}
		catch (Exception ex)
		{
			CrashLogger.Log(ex, "CoursePlayerPage.RenderFilteredContentList");
		}
	}
}
