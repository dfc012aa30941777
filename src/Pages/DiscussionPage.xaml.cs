/*
 * Shows one product's discussion thread, lets the current student post a comment, and lets them
 * delete their own comments that have no reply yet. The constructor starts LoadAsync without
 * awaiting it. LoadAsync checks connectivity, fetches the list through DiscussionApiService, and
 * passes the result to RenderComments or RenderMessage. Both of those first clear CommentList,
 * keeping LoadingView, and then add a message label or one card per item built by
 * BuildCommentCard. After a successful post or delete, LoadAsync runs again and rebuilds the whole
 * list instead of editing it in place.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages;

public partial class DiscussionPage : ContentPage
{
    private readonly DiscussionApiService _api = new();
    private readonly Guid _productId;
    private readonly Guid _currentUserId;
    /// <summary>
    /// Blocks a second post while AddCommentAsync is still pending. It is set before that await and
    /// cleared right after it.
    /// </summary>
    private bool _posting;

    public DiscussionPage(Guid productId)
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);

        _productId     = productId;
        // With no tracked user this falls back to Guid.Empty, so the ownership check in
        // BuildCommentCard then matches only comments whose StudentId is also Guid.Empty.
        _currentUserId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;

        // A constructor can't await, so the task is discarded and loading continues after the page
        // is built.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        LoadingView.IsVisible = true;

        // Only NetworkAccess.Internet counts as online. Any other state shows the offline message
        // without calling the service.
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            RenderMessage("You're offline. Discussion is available when you're connected to the internet.");
            return;
        }

        var list = await _api.GetDiscussionsAsync(_productId);
        LoadingView.IsVisible = false;

        // Null means the request failed. An empty list is a success and gets its own message in
        // RenderComments.
        if (list is null)
        {
            RenderMessage("Couldn't load the discussion. Please try again.");
            return;
        }

        RenderComments(list);
    }

    private void RenderMessage(string message)
    {
        LoadingView.IsVisible = false;
        ClearComments();
        CommentList.Children.Add(new Label
        {
            Text = message,
            FontSize = 13,
            TextColor = (Color)Application.Current!.Resources["WelsatroGray500"],
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 40, 0, 0)
        });
    }

    /// <summary>
    /// Walks the children backward so that RemoveAt doesn't shift the indexes of children that
    /// haven't been checked yet.
    /// </summary>
    private void ClearComments()
    {
        // Keep the LoadingView element; remove any previously rendered content.
        for (int i = CommentList.Children.Count - 1; i >= 0; i--)
        {
            if (!ReferenceEquals(CommentList.Children[i], LoadingView))
                CommentList.Children.RemoveAt(i);
        }
    }

    private void RenderComments(ProductDiscussionListDto list)
    {
        ClearComments();

        // No items gives an empty-state label instead of cards.
        if (list.Items.Count == 0)
        {
            CommentList.Children.Add(new Label
            {
                Text = "No comments yet. Be the first to start the discussion.",
                FontSize = 13,
                TextColor = (Color)Application.Current!.Resources["WelsatroGray500"],
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 40, 0, 0)
            });
            return;
        }

        foreach (var item in list.Items)
            CommentList.Children.Add(BuildCommentCard(item));
    }

    /// <summary>
    /// Each card is a bordered stack holding a header grid, the comment text, an optional admin
    /// reply block and an optional Delete link. In the header, the name takes the star column and
    /// the time takes the auto column, so the time keeps its natural width and the name fills the
    /// rest.
    /// </summary>
    private View BuildCommentCard(ProductDiscussionDto item)
    {
        // Top row: student's name + relative time.
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        // A null or whitespace-only name is shown as "Student".
        var nameLabel = new Label
        {
            Text = string.IsNullOrWhiteSpace(item.StudentName) ? "Student" : item.StudentName,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current!.Resources["WelsatroInk"]
        };
        Grid.SetColumn(nameLabel, 0);
        header.Children.Add(nameLabel);

        var timeLabel = new Label
        {
            Text = FormatTime(item.StudentCommentedAt),
            FontSize = 11,
            TextColor = (Color)Application.Current!.Resources["WelsatroGray500"],
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(timeLabel, 1);
        header.Children.Add(timeLabel);

        var body = new VerticalStackLayout { Spacing = 6 };
        body.Children.Add(header);

        body.Children.Add(new Label
        {
            Text = item.StudentsComment,
            FontSize = 14,
            TextColor = (Color)Application.Current!.Resources["WelsatroInk"]
        });

        // Nested admin reply card — only when an admin has replied.
        if (item.HasReply)
        {
            var replyInner = new VerticalStackLayout { Spacing = 3 };

            // Without a replier name the heading is just "Reply"; otherwise it reads "<name>
            // replied".
            replyInner.Children.Add(new Label
            {
                Text = string.IsNullOrWhiteSpace(item.RepliedByName)
                    ? "Reply"
                    : $"{item.RepliedByName} replied",
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Application.Current!.Resources["WelsatroGreenText"]
            });

            replyInner.Children.Add(new Label
            {
                Text = item.Reply,
                FontSize = 13,
                TextColor = (Color)Application.Current!.Resources["WelsatroInk"]
            });

            var replyBorder = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
                Stroke = Colors.Transparent,
                BackgroundColor = (Color)Application.Current!.Resources["WelsatroGray100"],
                Padding = new Thickness(10, 8),
                Margin = new Thickness(0, 4, 0, 0),
                Content = replyInner
            };
            body.Children.Add(replyBorder);
        }

        // Only show the delete affordance on this student's own un-replied comment.
        if (item.StudentId == _currentUserId && !item.HasReply)
        {
            var deleteLabel = new Label
            {
                Text = "Delete",
                FontSize = 12,
                TextColor = (Color)Application.Current!.Resources["WelsatroRedText"],
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 2, 0, 0)
            };
            // The lambda captures this card's item, so each Delete link removes its own comment's
            // Id.
            var tap = new TapGestureRecognizer
            {
                Command = new Command(async () => await DeleteAsync(item))
            };
            deleteLabel.GestureRecognizers.Add(tap);
            body.Children.Add(deleteLabel);
        }

        return new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Stroke = (Color)Application.Current!.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Color)Application.Current!.Resources["WelsatroWhite"],
            Padding = new Thickness(12, 10),
            Content = body
        };
    }

    /// <summary>
    /// Asks for confirmation first. The service's boolean result decides what happens next: true
    /// reloads the list, false shows an alert and leaves the list as it is.
    /// </summary>
    private async Task DeleteAsync(ProductDiscussionDto item)
    {
        var confirm = await DisplayAlert(
            "Delete comment",
            "Delete your comment? This can't be undone.",
            "Delete",
            "Cancel");

        if (!confirm) return;

        var ok = await _api.DeleteCommentAsync(item.Id);
        if (ok)
        {
            await LoadAsync();
        }
        else
        {
            await DisplayAlert(
                "Couldn't delete",
                "This comment can't be deleted (an admin may have already replied).",
                "OK");
        }
    }

    private async void OnPostTapped(object? sender, TappedEventArgs e)
    {
        // Ignores taps while a post is in flight.
        if (_posting) return;

        // Trims the text. A null, empty or whitespace-only entry sends nothing and shows no
        // message.
        var text = CommentEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;

        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            await DisplayAlert("Offline", "You need an internet connection to post a comment.", "OK");
            return;
        }

        _posting = true;
        PostButtonLabel.Text = "Posting…";

        // Only the success flag and the error text are used; the middle tuple value is discarded.
        var (ok, _, error) = await _api.AddCommentAsync(_productId, text);

        _posting = false;
        PostButtonLabel.Text = "Post";

        if (ok)
        {
            // The entry is cleared only on success, so failed text stays for a retry.
            CommentEntry.Text = string.Empty;
            await LoadAsync();
            // Scrolls back to the top once the rebuilt list is in place.
            await CommentScroll.ScrollToAsync(0, 0, animated: true);
        }
        else
        {
            // A null error falls back to a generic message.
            await DisplayAlert("Couldn't post", error ?? "Please try again.", "OK");
        }
    }

    /// <summary>
    /// Age is Now minus t. DateTimeOffset subtraction accounts for offsets, so the local conversion
    /// only matters for the date string. For example, 90 minutes gives TotalMinutes 90, which is
    /// not under 60, and TotalHours 1.5, which is under 24, so the result is "1h ago". Eight days
    /// falls through to a date in "dd MMM yyyy" form. A future timestamp gives a negative diff and
    /// shows "just now".
    /// </summary>
    private static string FormatTime(DateTimeOffset t)
    {
        var local = t.ToLocalTime();
        var diff = DateTimeOffset.Now - t;

        if (diff.TotalMinutes < 1)  return "just now";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalHours < 24)   return $"{(int)diff.TotalHours}h ago";
        if (diff.TotalDays < 7)     return $"{(int)diff.TotalDays}d ago";
        return local.ToString("dd MMM yyyy");
    }

    private async void OnCloseTapped(object? sender, TappedEventArgs e)
    {
        // Closes by popping the modal stack, which matches the page having been shown with
        // PushModalAsync.
        await Navigation.PopModalAsync();
    }
}
