/*
 * Shows an attachment in a modal page and picks a viewer from the file extension. The constructor
 * gets the extension from SafeGetExtension, then fills ContentHost with an Image for listed image
 * types, a PdfViewerView for PDFs, or a message card for anything else. The PDF viewer's close
 * callback and OnCloseTapped both pop the modal.
 */
namespace WelriNix.Maui.Student.Pages.Sections;

public partial class AttachmentPreviewPage : ContentPage
{
    /// <summary>
    /// Matched case-insensitively, although SafeGetExtension already returns lowercase.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp"
    };

    public AttachmentPreviewPage(string url, string fileName)
    {
        InitializeComponent();

        FileNameLabel.Text = string.IsNullOrWhiteSpace(fileName) ? "Attachment" : fileName;

        // Only a null fileName falls back to the URL; an empty name gives an empty extension and
        // lands on the unsupported-type card.
        var ext = SafeGetExtension(fileName ?? url);

        if (ImageExtensions.Contains(ext))
        {
            ContentHost.Content = new Image
            {
                Source = ImageSource.FromUri(new Uri(url)),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                Margin = new Thickness(0, 60, 0, 0)
            };
            return;
        }

        // Plain equality is enough because the extension is already lowercased, so ".PDF" matches.
        if (ext == ".pdf")
        {
            var pdfView = new PdfViewerView(url, () => Navigation.PopModalAsync(), true, null);
            ContentHost.Content = pdfView;
            return;
        }

        ContentHost.Content = new VerticalStackLayout
        {
            Spacing = 10,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(32),
            Children =
            {
                new Label { Text = "📄", FontSize = 42, HorizontalOptions = LayoutOptions.Center },
                new Label { Text = "Can't preview this file type", FontSize = 16, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, TextColor = (Color)Application.Current!.Resources["WelsatroInk"], HorizontalTextAlignment = TextAlignment.Center },
                new Label { Text = string.IsNullOrWhiteSpace(fileName) ? "This file format isn't supported for in-app preview." : $"{fileName} isn't a format we can display here.", FontSize = 13, TextColor = (Color)Application.Current!.Resources["WelsatroGray500"], HorizontalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap, MaximumWidthRequest = 320 }
            }
        };
    }

    private async void OnCloseTapped(object? sender, TappedEventArgs e)
    {
        // Errors from popping the modal are swallowed so a tap never throws out of the async void
        // handler.
        try { await Navigation.PopModalAsync(); } catch { }
    }

    private static string SafeGetExtension(string nameOrUrl)
    {
        try
        {
            var s = nameOrUrl;
            // Query and fragment are cut first, so "docs/Report.PDF?v=2" becomes "docs/Report.PDF"
            // and returns ".pdf".
            var q = s.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) s = s.Substring(0, q);
            return (Path.GetExtension(s) ?? string.Empty).ToLowerInvariant();
        }
        catch
        {
            // An empty result sends the caller to the unsupported-type card.
            return string.Empty;
        }
    }
}
