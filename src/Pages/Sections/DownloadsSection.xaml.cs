/*
 * Builds the student's downloads screen. LoadAsync reads the current user's offline index and
 * tries to fetch their courses to map course ids to titles. It then shows exactly one of three
 * views: loading, empty, or a list of cards, newest download first. Each card's Play pushes a
 * player page for its record. Delete asks for confirmation, removes the download, releases the
 * server download lock once no download for that course is left, and then reruns LoadAsync to
 * rebuild the list from the index.
 */
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// Student's downloaded-content library. Reads the per-user offline index, shows each
/// download with its course, download date and expiry, and lets them play or delete
/// each download from inside the app.
/// </summary>
public partial class DownloadsSection : ContentView
{
    private readonly OfflineDownloadManager _offlineManager = new();
    private readonly CoursesApiService _coursesApi = new();

    public DownloadsSection()
    {
        InitializeComponent();
        // The load is started without awaiting, because a constructor cannot await; the loading
        // view stays up until LoadAsync switches views.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        ShowOnly(LoadingView);
        var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
        var records = await OfflineDownloadIndex.LoadAllForUserAsync(userId);
        // Maps course id to course title. It stays empty if the courses call fails or throws, and
        // rows then show the raw course id instead.
        var courseTitles = new Dictionary<string, string>();
        try
        {
            // Fetching titles is optional: any exception is swallowed so the offline list still
            // appears without a network connection.
            var (success, _, myCourses) = await _coursesApi.GetMyCoursesAsync();
            if (success)
                foreach (var course in myCourses)
                    if (!string.IsNullOrWhiteSpace(course.CourseId) && !string.IsNullOrWhiteSpace(course.CourseTitle))
                        courseTitles[course.CourseId] = course.CourseTitle;
        }
        catch (Exception) { }

        // An empty index goes straight to the empty state, without building any rows.
        if (records.Count == 0)
        {
            ShowOnly(EmptyStateView);
            return;
        }

        // A failure while building rows is logged and the screen falls back to the empty state
        // rather than staying on the spinner.
        try
        {
            BuildList(records.OrderByDescending(r => r.DownloadedAt).ToList(), courseTitles);
            ShowOnly(DownloadsListContainer);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "DownloadsSection.LoadAsync");
            ShowOnly(EmptyStateView);
        }
    }

    /// <summary>
    /// Views are compared by reference, so passing any view other than these three hides all of
    /// them.
    /// </summary>
    private void ShowOnly(View visible)
    {
        LoadingView.IsVisible = visible == LoadingView;
        EmptyStateView.IsVisible = visible == EmptyStateView;
        DownloadsListContainer.IsVisible = visible == DownloadsListContainer;
    }

    private void BuildList(List<OfflineDownloadRecord> records, Dictionary<string, string> courseTitles)
    {
        // Clearing first lets LoadAsync be called again, for example after a delete, without
        // duplicating rows.
        DownloadsListContainer.Children.Clear();
        foreach (var record in records)
            DownloadsListContainer.Children.Add(BuildDownloadRow(record, courseTitles));
    }

    private View BuildDownloadRow(OfflineDownloadRecord record, Dictionary<string, string> courseTitles)
    {
        // Theme colours are looked up by key in the application resources, and the cast expects
        // each entry to be a Color.
        var ink = (Color)Application.Current!.Resources["WelsatroInk"];
        var gray500 = (Color)Application.Current.Resources["WelsatroGray500"];
        var gold = (Color)Application.Current.Resources["WelsatroGold"];
        var redText = (Color)Application.Current.Resources["WelsatroRedText"];

        var card = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Stroke = (Color)Application.Current.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroWhite"],
            Padding = 16
        };
        // Three columns: the fixed-size type badge, the stretching text block, and the auto-sized
        // action buttons.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 14
        };

        var typeBadge = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Stroke = Colors.Transparent,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroGray100"],
            WidthRequest = 44,
            HeightRequest = 44,
            Padding = 0,
            Content = BuildContentTypeIcon(record.ContentType)
        };
        Grid.SetColumn(typeBadge, 0);
        grid.Children.Add(typeBadge);

        var middle = new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center };
        middle.Children.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(record.Title) ? "Untitled" : record.Title,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = ink,
            LineBreakMode = LineBreakMode.TailTruncation
        });
        // Falls back to the record's own CourseId when no title was fetched, so the meta line is
        // never blank for a known id.
        var courseTitle = courseTitles.GetValueOrDefault(record.CourseId, record.CourseId);
        // A download counts as expired from the exact moment it reaches ExpiresAt. Expired rows
        // show "Expired" in red text.
        var isExpired = record.ExpiresAt <= DateTimeOffset.Now;
        var expiryText = isExpired ? "Expired" : $"Expires {FormatRelativeExpiry(record.ExpiresAt)}";
        var meta = new HorizontalStackLayout { Spacing = 6 };
        meta.Children.Add(new Label { Text = courseTitle, FontSize = 12, TextColor = gray500 });
        meta.Children.Add(new Label { Text = "·", FontSize = 12, TextColor = gray500 });
        // Formats the download date as day, abbreviated month and year, for example "03 Mar 2024".
        meta.Children.Add(new Label { Text = $"Downloaded {record.DownloadedAt:dd MMM yyyy}", FontSize = 12, TextColor = gray500 });
        middle.Children.Add(meta);
        middle.Children.Add(new Label
        {
            Text = expiryText,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = isExpired ? redText : gray500
        });
        Grid.SetColumn(middle, 1);
        grid.Children.Add(middle);

        var actions = new HorizontalStackLayout { Spacing = 10, VerticalOptions = LayoutOptions.Center };
        var playBtn = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Stroke = Colors.Transparent,
            BackgroundColor = gold,
            Padding = new Thickness(16, 8),
            Content = new Label { Text = "Play", FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Colors.White }
        };
        // The record travels as the command parameter and is cast back inside the handler. The
        // returned task is discarded, so the tap does not wait for navigation to finish.
        playBtn.GestureRecognizers.Add(new TapGestureRecognizer
        {
            CommandParameter = record,
            Command = new Command(param => _ = OnPlayTappedAsync((OfflineDownloadRecord)param!))
        });
        actions.Children.Add(playBtn);

        var deleteBtn = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Stroke = (Color)Application.Current.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(14, 8),
            Content = new Label { Text = "Delete", FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = gray500 }
        };
        deleteBtn.GestureRecognizers.Add(new TapGestureRecognizer
        {
            CommandParameter = record,
            Command = new Command(param => _ = OnDeleteTappedAsync((OfflineDownloadRecord)param!))
        });
        actions.Children.Add(deleteBtn);

        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        card.Content = grid;
        return card;
    }

    /// <summary>
    /// Tiny vector-style icon per content type, drawn in a shared gray.
    /// </summary>
    private static View BuildContentTypeIcon(string contentType)
    {
        var gray = (Color)Application.Current!.Resources["WelsatroGray500"];
        // Trimming and lower-casing let values such as " Video " or "AUDIO" match. Anything that
        // is not video or audio gets the generic document glyph.
        switch (contentType.Trim().ToLowerInvariant())
        {
            case "video":
                return new Label { Text = "▶", FontSize = 15, TextColor = gray, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(2,0,0,0) };
            case "audio":
                // Four thin bars of different heights, aligned to the bottom, draw a small
                // level-meter icon for audio.
                var bars = new HorizontalStackLayout { Spacing = 2, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
                bars.Children.Add(new BoxView { WidthRequest = 3, HeightRequest = 9, Color = gray, VerticalOptions = LayoutOptions.End });
                bars.Children.Add(new BoxView { WidthRequest = 3, HeightRequest = 16, Color = gray, VerticalOptions = LayoutOptions.End });
                bars.Children.Add(new BoxView { WidthRequest = 3, HeightRequest = 7, Color = gray, VerticalOptions = LayoutOptions.End });
                bars.Children.Add(new BoxView { WidthRequest = 3, HeightRequest = 12, Color = gray, VerticalOptions = LayoutOptions.End });
                return bars;
            default:
                return new Label { Text = "▤", FontSize = 17, TextColor = gray, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        }
    }

    /// <summary>
    /// Only called for downloads that have not expired yet, so remaining is positive.
    /// </summary>
    private static string FormatRelativeExpiry(DateTimeOffset expiresAt)
    {
        var remaining = expiresAt - DateTimeOffset.Now;
        // Whole units are truncated. 2.7 days gives "in 2 days", 1.5 days gives "in 1 day", 5 h 40
        // min gives "in 5 hours", and 40 minutes gives "soon".
        if (remaining.TotalDays >= 1) { var d = (int)remaining.TotalDays; return $"in {d} day{(d == 1 ? "" : "s")}"; }
        if (remaining.TotalHours >= 1) { var h = (int)remaining.TotalHours; return $"in {h} hour{(h == 1 ? "" : "s")}"; }
        return "soon";
    }

    private async Task OnPlayTappedAsync(OfflineDownloadRecord record)
    {
        // Navigates through the first window's root page. If there is no page or no Navigation,
        // the tap does nothing.
        if (Application.Current?.Windows[0].Page?.Navigation is not { } nav) return;
        await nav.PushAsync(new DownloadedContentPlayerPage(record));
    }

    private async Task OnDeleteTappedAsync(OfflineDownloadRecord record)
    {
        // The confirmation dialog needs a page to host it. Without one, nothing is deleted.
        if (Application.Current?.Windows[0].Page is not { } page) return;
        var name = string.IsNullOrWhiteSpace(record.Title) ? "this download" : record.Title;
        var confirmed = await page.DisplayAlert(
            "Delete download",
            $"Remove \"{name}\" from this device? You can download it again later if it's still available.",
            "Delete", "Cancel");
        if (!confirmed) return;

        // The order matters. The files are deleted first, so the index reread in the lock check no
        // longer contains this record. LoadAsync runs last to redraw the list.
        await _offlineManager.DeleteAsync(record.UserId, record.CourseContentId);
        await ReleaseCourseLockIfNoDownloadsAsync(record.UserId, record.CourseId);
        await LoadAsync();
    }

    /// <summary>
    /// If this was the student's last download for the course, release the server
    /// download lock for it. Best-effort.
    /// </summary>
    private async Task ReleaseCourseLockIfNoDownloadsAsync(Guid userId, string courseId)
    {
        try
        {
            // Rereads the user's index after the delete instead of counting rows in the current
            // list.
            var remaining = await OfflineDownloadIndex.LoadAllForUserAsync(userId);
            // Course ids are compared ordinally, which is case-sensitive. Only when no record for
            // the course is left is the unlock request sent. Any error in the check or the request
            // is ignored.
            if (remaining.Count(r => string.Equals(r.CourseId, courseId, StringComparison.Ordinal)) == 0)
                await new OfflineDrmApiService().SetDownloadLockAsync(courseId, "unlock");
        }
        catch (Exception) { }
    }
}
