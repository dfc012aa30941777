/*
 * Runs two overlays of the course player page: the proctoring monitor's face-presence events with
 * its snapshot preview, and an inline discussion panel for the current product. Face-presence
 * handlers pass warnings, pauses and resumes to the hosted VideoPlayerView only while this page is
 * on top of the navigation stack. Identity verification shows a view over the player and waits for
 * its callback through a TaskCompletionSource, with a five-minute timeout. Posting and deleting
 * both end by calling LoadDiscussionInlineAsync, which clears the list, fetches up to 50 comments,
 * filters them to the current lecture and builds one card per comment.
 */
using System.Linq;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Networking;
using WelriNix.Maui.Student.Pages.Sections;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage : ContentPage
{
    /// <summary>
    /// Detaches all four handlers before stopping, so a stopped monitor can no longer reach this
    /// page's UI. The field is then cleared and the preview hidden and emptied. With no monitor,
    /// the null checks skip the detach and the stop, and only the preview is reset.
    /// </summary>
    private void StopProctoringMonitor()
    {
        if (_proctoringMonitor != null)
        {
            _proctoringMonitor.SnapshotCaptured -= OnProctoringSnapshotCaptured;
            _proctoringMonitor.FacePresenceWarning -= OnFacePresenceWarning;
            _proctoringMonitor.FacePresenceBlocked -= OnFacePresenceBlocked;
            _proctoringMonitor.FacePresenceRestored -= OnFacePresenceRestored;
        }

        _proctoringMonitor?.Stop();
        _proctoringMonitor = null;
        ProctoringSnapshotBorder.IsVisible = false;
        ProctoringSnapshotImage.Source = null;
    }

    private void OnFacePresenceWarning(string reason)
    {
        // Only react while this page is the one on top of the navigation stack.
        if (Navigation.NavigationStack.LastOrDefault() != this)
        {
            return;
        }

        (PlayerHost.Content as VideoPlayerView)?.ShowProctoringWarning(reason);
    }

    private void OnFacePresenceBlocked(string reason)
    {
        // Same guard as the warning handler: a block that arrives while another page is pushed on
        // top is dropped and does not pause the player.
        if (Navigation.NavigationStack.LastOrDefault() != this)
        {
            return;
        }

        (PlayerHost.Content as VideoPlayerView)?.PauseForProctoring(reason);
    }

    private void OnFacePresenceRestored()
    {
        // A restore that arrives while another page is on top is also dropped, so the player is
        // not resumed from behind that page.
        if (Navigation.NavigationStack.LastOrDefault() != this)
        {
            return;
        }

        (PlayerHost.Content as VideoPlayerView)?.ResumeAfterProctoring();
    }

    /// <summary>
    /// The border becomes visible on the first snapshot and is hidden again only by
    /// StopProctoringMonitor.
    /// </summary>
    private void OnProctoringSnapshotCaptured(ImageSource snapshot)
    {
        ProctoringSnapshotImage.Source = snapshot;
        ProctoringSnapshotBorder.IsVisible = true;
    }

    /// <summary>
    /// Shows the identity verification view over the player and waits for its result.
    /// Gives up (returns false) after five minutes without an answer.
    /// </summary>
    private async Task<bool> ShowProctoringVerificationAsync(string photoUrl)
    {
        // Connects the view's callback to this awaiting method. TrySetResult does not throw if the
        // task is already complete, so a repeated callback is ignored.
        var tcs = new TaskCompletionSource<bool>();

        VerificationHost.Content = new ProctoringVerificationView(photoUrl, async verified =>
        {
            // Fades out first, then hides and empties the host and restores Opacity to 1. The next
            // show therefore starts from a known state.
            await VerificationHost.FadeTo(0, 150, Easing.CubicOut);
            VerificationHost.IsVisible = false;
            VerificationHost.Content = null;
            VerificationHost.Opacity = 1;
            tcs.TrySetResult(verified);
        });

        // Opacity starts at 0 so the fade-in begins from transparent. The fade is not awaited, so
        // the timeout below starts at once.
        VerificationHost.Opacity = 0;
        VerificationHost.IsVisible = true;
        _ = VerificationHost.FadeTo(1, 200, Easing.CubicIn);

        // Races the callback against a five-minute delay. On timeout the host is reset like in the
        // callback, but without the fade, and the result is false.
        var finished = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(5)));
        if (finished != tcs.Task)
        {
            VerificationHost.IsVisible = false;
            VerificationHost.Content = null;
            VerificationHost.Opacity = 1;
            return false;
        }

        // tcs.Task has already completed here, so awaiting it only unwraps the verified flag.
        return await tcs.Task;
    }

    private async void OnBackTapped(object sender, TappedEventArgs e)
    {
        // The thumbnail is shown and the heartbeat and check-in are stopped before PopAsync is
        // awaited.
        ShowThumbnail();
        StopLeaseHeartbeatAndCheckin();
        await Navigation.PopAsync();
    }

    private async void OnDiscussionTapped(object sender, TappedEventArgs e)
    {
        // Without a product id there is nothing to load, so the tap is ignored and the overlay
        // stays closed.
        if (_productId is not Guid productId)
        {
            return;
        }

        // When offline, the overlay does not open and an alert is shown instead.
        // LoadDiscussionInlineAsync checks again and shows an inline message for reloads.
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            await DisplayAlert("Offline", "Discussion is available when you're connected to the internet.", "OK");
            return;
        }

        DiscussionOverlay.IsVisible = true;
        await LoadDiscussionInlineAsync(productId);
    }

    private void OnDiscussionCloseTapped(object sender, TappedEventArgs e)
    {
        DiscussionOverlay.IsVisible = false;
    }

    private async Task LoadDiscussionInlineAsync(Guid productId)
    {
        // The spinner is shown and old cards are removed before any early return, so a failed
        // reload never leaves stale comments on screen.
        DiscussionLoading.IsVisible = true;
        DiscussionList.Children.Clear();

        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            DiscussionLoading.IsVisible = false;
            ShowDiscussionMessage("You're offline. Discussion is available when you're connected to the internet.");
            return;
        }

        // Requests page 1 with 50 items and passes the current lecture id when one is set. A null
        // result counts as a load failure.
        var discussions = await _discussionApi.GetDiscussionsAsync(productId, 1, 50, _currentContent?.Id);
        DiscussionLoading.IsVisible = false;

        if (discussions == null)
        {
            ShowDiscussionMessage("Couldn't load the discussion. Please try again.");
            return;
        }

        // With no current lecture, every returned item is shown. Otherwise the items are also
        // filtered here by DiscussionBelongsToCurrentContent.
        var items = _currentContent == null
            ? discussions.Items
            : discussions.Items.Where(DiscussionBelongsToCurrentContent).ToList();

        if (items.Count == 0)
        {
            // The empty-state text depends on whether the list was narrowed to a lecture.
            ShowDiscussionMessage(_currentContent == null
                ? "No comments yet. Be the first to start the discussion."
                : "No comments yet for this lecture. Be the first to start the discussion.");
            return;
        }

        foreach (var item in items)
        {
            DiscussionList.Children.Add(BuildDiscussionCard(item, productId));
        }
    }

    /// <summary>
    /// A comment belongs to the current lecture when its content id matches, or - for comments
    /// without a content id - when it has no lecture name or the lecture name matches the title.
    /// </summary>
    private bool DiscussionBelongsToCurrentContent(ProductDiscussionDto item)
    {
        // The field is read once, so every check below uses the same lecture. Example: a comment
        // with no content id and LectureName " Intro " matches the title "intro" after trimming
        // and a case-insensitive compare. A comment whose content id points to another lecture is
        // excluded even when its name matches.
        var content = _currentContent;
        if (content == null)
        {
            return true;
        }

        if (item.CourseContentId.HasValue)
        {
            return item.CourseContentId.Value == content.Id;
        }

        return string.IsNullOrWhiteSpace(item.LectureName)
            || (!string.IsNullOrWhiteSpace(content.Title)
                && string.Equals(item.LectureName.Trim(), content.Title.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private void ShowDiscussionMessage(string message)
    {
        // Clears the list first, so a message replaces any cards or any earlier message.
        DiscussionList.Children.Clear();
        DiscussionList.Children.Add(new Label
        {
            Text = message,
            FontSize = 13,
            TextColor = (Color)Application.Current!.Resources["WelsatroGray500"],
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 40, 0, 0)
        });
    }

    private View BuildDiscussionCard(ProductDiscussionDto item, Guid productId)
    {
        var resources = Application.Current!.Resources;

        // Builds the card as a rounded border. The header grid gives the name the star column and
        // the relative time the auto-width second column.
        var card = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Stroke = (Color)resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Color)resources["WelsatroWhite"],
            Padding = new Thickness(12, 10)
        };

        var body = new VerticalStackLayout { Spacing = 6 };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        header.Children.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(item.StudentName) ? "Student" : item.StudentName,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)resources["WelsatroInk"]
        });

        var timeLabel = new Label
        {
            Text = FormatDiscussionTime(item.StudentCommentedAt),
            FontSize = 11,
            TextColor = (Color)resources["WelsatroGray500"],
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(timeLabel, 1);
        header.Children.Add(timeLabel);

        body.Children.Add(header);
        body.Children.Add(new Label
        {
            Text = item.StudentsComment,
            FontSize = 14,
            TextColor = (Color)resources["WelsatroInk"]
        });

        if (item.HasReply)
        {
            // A reply is drawn as a grey inset under the comment. Without RepliedByName its
            // heading falls back to "Reply".
            var replyBorder = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Stroke = Colors.Transparent,
                BackgroundColor = (Color)resources["WelsatroGray100"],
                Padding = new Thickness(10, 8),
                Margin = new Thickness(0, 4, 0, 0)
            };

            var replyStack = new VerticalStackLayout { Spacing = 3 };
            replyStack.Children.Add(new Label
            {
                Text = string.IsNullOrWhiteSpace(item.RepliedByName) ? "Reply" : item.RepliedByName + " replied",
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)resources["WelsatroGreenText"]
            });
            replyStack.Children.Add(new Label
            {
                Text = item.Reply,
                FontSize = 13,
                TextColor = (Color)resources["WelsatroInk"]
            });

            replyBorder.Content = replyStack;
            body.Children.Add(replyBorder);
        }

        // Students may delete their own comments until an admin has replied.
        if (item.StudentId == (ActiveUserTracker.CurrentUserId ?? Guid.Empty) && !item.HasReply)
        {
            // The Delete link is added only when the comment's StudentId equals the current user
            // id (or Guid.Empty when no user id is set) and the comment has no reply.
            var deleteLabel = new Label
            {
                Text = "Delete",
                FontSize = 12,
                TextColor = (Color)resources["WelsatroRedText"],
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 2, 0, 0)
            };
            deleteLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () => await DeleteDiscussionAsync(item, productId))
            });
            body.Children.Add(deleteLabel);
        }

        card.Content = body;
        return card;
    }

    private async Task DeleteDiscussionAsync(ProductDiscussionDto item, Guid productId)
    {
        // Nothing is sent unless the user confirms in the dialog.
        if (!await DisplayAlert("Delete comment", "Delete your comment? This can't be undone.", "Delete", "Cancel"))
        {
            return;
        }

        // On success the whole list is reloaded rather than removing one card. On failure the list
        // is left as it was.
        if (await _discussionApi.DeleteCommentAsync(item.Id))
        {
            await LoadDiscussionInlineAsync(productId);
        }
        else
        {
            await DisplayAlert("Couldn't delete", "This comment can't be deleted (an admin may have already replied).", "OK");
        }
    }

    private async void OnDiscussionPostTapped(object sender, TappedEventArgs e)
    {
        // _discussionPosting blocks a second post while one is in progress. Blank or
        // whitespace-only text is also ignored further down.
        if (_discussionPosting || _productId is not Guid productId)
        {
            return;
        }

        var text = DiscussionEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            await DisplayAlert("Offline", "You need an internet connection to post a comment.", "OK");
            return;
        }

        _discussionPosting = true;
        DiscussionPostLabel.Text = "Posting…";

        // The comment is attached to the current lecture id when there is one.
        var (success, _, error) = await _discussionApi.AddCommentAsync(productId, text, _currentContent?.Id, null);

        _discussionPosting = false;
        DiscussionPostLabel.Text = "Post";

        if (success)
        {
            // On success the entry is cleared, the list is reloaded and the scroll view returns to
            // the top.
            DiscussionEntry.Text = string.Empty;
            await LoadDiscussionInlineAsync(productId);
            await DiscussionScroll.ScrollToAsync(0, 0, true);
        }
        else
        {
            // Shows the server's error text when one is returned, and a generic retry message
            // otherwise.
            await DisplayAlert("Couldn't post", error ?? "Please try again.", "OK");
        }
    }

    private static string FormatDiscussionTime(DateTimeOffset time)
    {
        var local = time.ToLocalTime();
        // DateTimeOffset subtraction compares instants, so differing offsets do not change
        // elapsed. A timestamp in the future gives a negative span and "just now".
        var elapsed = DateTimeOffset.Now - time;

        if (elapsed.TotalMinutes < 1)
        {
            return "just now";
        }

        if (elapsed.TotalMinutes < 60)
        {
            return $"{(int)elapsed.TotalMinutes}m ago";
        }

        // Buckets are truncated, not rounded. Example: 90 minutes gives TotalHours 1.5, which
        // prints "1h ago". 3 days 5 hours prints "3d ago".
        if (elapsed.TotalHours < 24)
        {
            return $"{(int)elapsed.TotalHours}h ago";
        }

        if (elapsed.TotalDays < 7)
        {
            return $"{(int)elapsed.TotalDays}d ago";
        }

        // From seven days on, the absolute local date is shown, for example "05 Mar 2024" style
        // with a two-digit day.
        return local.ToString("dd MMM yyyy");
    }
}
