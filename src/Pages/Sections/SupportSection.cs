/*
 * Builds the view for one support ticket as a rounded card with a header row (ticket number and
 * colored status badge), then an optional meta line, message, resolution box and attachment row,
 * each added only when its data is non-blank. BuildTicketCard gets the badge colors and text from
 * StatusStyle and delegates the attachment row to BuildAttachmentRow. Tapping that row pushes a
 * modal preview page and reports failures through ShowStatus. Theme colors are read from
 * application resources by key when the card is built, so each key must exist and hold a Color or
 * the cast throws.
 */
using Microsoft.Maui.Controls.Shapes;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class SupportSection
{
    private View BuildTicketCard(MySupportTicketDto ticket)
    {
        // The null-forgiving operator assumes an application instance exists; later lookups in
        // this method reuse Application.Current without it.
        var card = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Stroke = (Color)Application.Current!.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroWhite"],
            Padding = new Thickness(16, 14)
        };

        var stack = new VerticalStackLayout { Spacing = 6 };

        // Top row: ticket number + status badge
        var headerRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        // A blank or whitespace ticket number shows plain "Ticket" with no hash; a number "1042"
        // shows "#1042".
        var numberLabel = new Label
        {
            Text = string.IsNullOrWhiteSpace(ticket.TicketNumber)
                ? "Ticket"
                : "#" + ticket.TicketNumber,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Application.Current.Resources["WelsatroInk"]
        };
        // The star column takes the remaining width, so the badge in the auto column sits at the
        // right edge however long the number is.
        Grid.SetColumn(numberLabel, 0);
        headerRow.Children.Add(numberLabel);

        // StatusStyle returns the badge background, label text and text color as one tuple, so the
        // three always match.
        var (badgeBg, badgeText, badgeFg) = StatusStyle(ticket.Status);
        var badge = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Stroke = Colors.Transparent,
            BackgroundColor = badgeBg,
            Padding = new Thickness(10, 3),
            Content = new Label
            {
                Text = badgeText,
                FontSize = 10,
                FontAttributes = FontAttributes.Bold,
                TextColor = badgeFg
            }
        };
        Grid.SetColumn(badge, 1);
        headerRow.Children.Add(badge);
        stack.Children.Add(headerRow);

        // Category + created date line
        var metaParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(ticket.Category))
            metaParts.Add(ticket.Category);
        // The timestamp is converted to local time before formatting, and the month abbreviation
        // follows the current culture.
        if (ticket.CreatedAt.HasValue)
            metaParts.Add(ticket.CreatedAt.Value.ToLocalTime().ToString("dd MMM yyyy"));
        // The label is skipped when there is neither a category nor a date, so no empty line takes
        // up space; with both, the text reads like "Billing · <date>".
        if (metaParts.Count > 0)
        {
            stack.Children.Add(new Label
            {
                Text = string.Join(" · ", metaParts),
                FontSize = 11,
                TextColor = (Color)Application.Current.Resources["WelsatroGray500"]
            });
        }

        // Message body
        if (!string.IsNullOrWhiteSpace(ticket.Message))
        {
            // Long messages are cut to three lines with a trailing ellipsis, which keeps cards a
            // similar height in a list.
            stack.Children.Add(new Label
            {
                Text = ticket.Message,
                FontSize = 13,
                TextColor = (Color)Application.Current.Resources["WelsatroInk"],
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 3,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }

        // Resolution remarks
        if (!string.IsNullOrWhiteSpace(ticket.ClosingRemarks))
        {
            // Closing remarks get their own shaded inset under a "Resolution" heading and are not
            // truncated, unlike the message.
            var remarksCard = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Stroke = Colors.Transparent,
                BackgroundColor = (Color)Application.Current.Resources["WelsatroGray100"],
                Padding = new Thickness(10, 8),
                Margin = new Thickness(0, 4, 0, 0)
            };
            var resolutionStack = new VerticalStackLayout { Spacing = 3 };
            resolutionStack.Children.Add(new Label
            {
                Text = "Resolution",
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Application.Current.Resources["WelsatroGreenText"]
            });
            resolutionStack.Children.Add(new Label
            {
                Text = ticket.ClosingRemarks,
                FontSize = 13,
                TextColor = (Color)Application.Current.Resources["WelsatroInk"]
            });
            remarksCard.Content = resolutionStack;
            stack.Children.Add(remarksCard);
        }

        // Attachment indicator — tap to preview it in-app.
        if (!string.IsNullOrWhiteSpace(ticket.AttachmentUrl))
        {
            // The file name may be null here; BuildAttachmentRow supplies the fallback text.
            stack.Children.Add(BuildAttachmentRow(ticket.AttachmentUrl, ticket.AttachmentFileName));
        }

        card.Content = stack;
        return card;
    }

    private View BuildAttachmentRow(string attachmentUrl, string? attachmentFileName)
    {
        // A missing or blank file name falls back to the generic "Attachment" label.
        var label = string.IsNullOrWhiteSpace(attachmentFileName)
            ? "Attachment"
            : attachmentFileName;

        var row = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Stroke = (Color)Application.Current!.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Color)Application.Current.Resources["WelsatroGray100"],
            Padding = new Thickness(10, 6),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalOptions = LayoutOptions.Start
        };

        var innerStack = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center
        };
        innerStack.Children.Add(new Label
        {
            Text = "📎",
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center
        });
        // The 260 width cap with middle truncation keeps both the start and the extension of a
        // long file name visible.
        innerStack.Children.Add(new Label
        {
            Text = label,
            FontSize = 12,
            TextColor = (Color)Application.Current.Resources["WelsatroInk"],
            FontAttributes = FontAttributes.Bold,
            MaximumWidthRequest = 260,
            LineBreakMode = LineBreakMode.MiddleTruncation,
            VerticalOptions = LayoutOptions.Center
        });
        row.Content = innerStack;

        var tap = new TapGestureRecognizer();
        // Failures while opening the preview are caught inside the handler, logged to debug output
        // and shown to the user, so they don't propagate out of the tap event.
        tap.Tapped += async (_, _) =>
        {
            try
            {
                // The preview gets the raw, possibly null file name, not the fallback display
                // label.
                await Navigation.PushModalAsync(
                    new AttachmentPreviewPage(attachmentUrl, attachmentFileName));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Support] Attachment open failed: {ex}");
                ShowStatus("Couldn't open the attachment. Please try again.");
            }
        };
        row.GestureRecognizers.Add(tap);

        return row;
    }

    /// <summary>
    /// Maps the backend ticket status string onto a badge (background, text,
    /// foreground) triple.
    /// </summary>
    private static (Color bg, string text, Color fg) StatusStyle(string? status)
    {
        // A null status is treated as "Open". Surrounding spaces are trimmed before matching, and
        // the match itself is case-insensitive via the lowercased copy.
        var normalized = (status ?? "Open").Trim();
        // Worked cases: " Closed " shows green "Closed" in its original casing. "IN PROGRESS" or
        // "InProgress" shows the fixed text "In Progress" in amber. An unknown "Pending" shows red
        // "Pending". A whitespace-only status trims to empty and shows red "Open".
        return normalized.ToLowerInvariant() switch
        {
            "resolved" or "closed" =>
                (Color.FromArgb("#E6F7EE"), normalized, Color.FromArgb("#1E7A4C")),
            "inprogress" or "in progress" =>
                (Color.FromArgb("#FEF3C7"), "In Progress", Color.FromArgb("#92400E")),
            _ =>
                (Color.FromArgb("#FEE2E2"), string.IsNullOrWhiteSpace(status) ? "Open" : normalized, Color.FromArgb("#991B1B"))
        };
    }
}
