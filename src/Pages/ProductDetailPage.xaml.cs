/*
 * Shows one product's details. The constructor starts an unawaited load that fetches the product,
 * fills the labels, badges, price, description, hero image and highlight list, and then reveals
 * the content grid. A size-change handler switches that grid between a single column with the
 * sidebar stacked below and two columns with a 320-wide sidebar. The loader calls the handler once
 * at the end, so a layout is applied even if no size change follows. The cart buttons add one unit
 * of the loaded product and may open the cart page. A chain of regular expressions turns the HTML
 * description into plain text.
 */
using WelriNix.Maui.Student.Services.Api;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace WelriNix.Maui.Student.Pages;

public partial class ProductDetailPage : ContentPage
{
    private readonly System.Guid _productId;
    private readonly ProductsApiService _api = new();
    private readonly CartApiService _cart = new();
    /// <summary>
    /// Stays null until a load succeeds, and the cart handlers do nothing while it is null.
    /// </summary>
    private ProductDetailDto? _product;

    // Below this width the content collapses to a single column and the stats
    // card drops under it, instead of the two-column desktop layout.
    private const double Breakpoint = 900;
    /// <summary>
    /// Starts false. The early return in the size handler only applies once the grid already has
    /// columns, so an empty grid always receives a layout.
    /// </summary>
    private bool _isNarrow = false;

    public ProductDetailPage(System.Guid productId)
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);
        _productId = productId;
        SizeChanged += OnPageSizeChanged;
        // The task is discarded, so the constructor returns before any data arrives and the
        // loading indicator covers the wait.
        _ = LoadAsync();
    }

    private void OnPageSizeChanged(object? sender, System.EventArgs e)
    {
        var w = Width;
        // A non-positive width means the page has not been measured yet, so there is nothing to
        // lay out.
        if (w <= 0) return;
        bool narrow = w < Breakpoint;
        // Rebuilding only when the narrow/wide side flips avoids replacing the grid definitions on
        // every pixel of resizing.
        if (narrow == _isNarrow && DetailRoot.ColumnDefinitions.Count > 0) return;
        _isNarrow = narrow;

        if (narrow)
        {
            // For example, a width of 600 is below 900, so there is one star column with two auto
            // rows and the sidebar moves to row 1 under the main panel.
            DetailRoot.ColumnDefinitions = new Microsoft.Maui.Controls.ColumnDefinitionCollection(
                new Microsoft.Maui.Controls.ColumnDefinition
                {
                    Width = new Microsoft.Maui.GridLength(1, Microsoft.Maui.GridUnitType.Star)
                });
            DetailRoot.RowDefinitions = new Microsoft.Maui.Controls.RowDefinitionCollection(
                new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto },
                new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto });
            Grid.SetColumn(MainPanel, 0); Grid.SetRow(MainPanel, 0);
            Grid.SetColumn(SidebarPanel, 0); Grid.SetRow(SidebarPanel, 1);
            // A value of -1 clears the fixed 320 request from wide mode, so the sidebar can fill
            // the full single column.
            SidebarPanel.WidthRequest = -1;
            SidebarPanel.HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill;
        }
        else
        {
            // For example, at a width of 1200 the star column gets what remains after the 320
            // absolute column, which is 880 before any spacing or padding.
            DetailRoot.ColumnDefinitions = new Microsoft.Maui.Controls.ColumnDefinitionCollection(
                new Microsoft.Maui.Controls.ColumnDefinition
                {
                    Width = new Microsoft.Maui.GridLength(1, Microsoft.Maui.GridUnitType.Star)
                },
                new Microsoft.Maui.Controls.ColumnDefinition
                {
                    Width = new Microsoft.Maui.GridLength(320, Microsoft.Maui.GridUnitType.Absolute)
                });
            DetailRoot.RowDefinitions = new Microsoft.Maui.Controls.RowDefinitionCollection(
                new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto });
            Grid.SetColumn(MainPanel, 0); Grid.SetRow(MainPanel, 0);
            Grid.SetColumn(SidebarPanel, 1); Grid.SetRow(SidebarPanel, 0);
            SidebarPanel.WidthRequest = 320;
            SidebarPanel.HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill;
        }
    }

    /// <summary>
    /// Hides the error and content views first, so a retry starts from the same state as the first
    /// load.
    /// </summary>
    private async Task LoadAsync()
    {
        LoadingIndicator.IsVisible = true;
        LoadingIndicator.IsRunning = true;
        ErrorView.IsVisible = false;
        DetailRoot.IsVisible = false;

        var (ok, error, product) = await _api.GetProductDetailAsync(_productId);

        LoadingIndicator.IsVisible = false;
        LoadingIndicator.IsRunning = false;

        // A reported success with no product is treated as a failure, and a null error message
        // gets a generic text.
        if (!ok || product is null)
        {
            ErrorLabel.Text = error ?? "Couldn't load this product.";
            ErrorView.IsVisible = true;
            return;
        }

        _product = product;
        var ink = (Color)Application.Current!.Resources["WelsatroInk"];
        var gold = (Color)Application.Current!.Resources["WelsatroGold"];

        BreadcrumbLabel.Text = $"Store  ›  {product.Name}";
        TitleLabel.Text = product.Name ?? "Product";
        if (!string.IsNullOrWhiteSpace(product.ShortDescription))
        {
            SubtitleLabel.Text = product.ShortDescription;
            SubtitleLabel.IsVisible = true;
        }

        // Clearing first keeps repeated loads from stacking duplicate badges.
        BadgeRow.Children.Clear();
        var greenBg = (Color)Application.Current!.Resources["WelsatroGreenBg"];
        var greenText = (Color)Application.Current!.Resources["WelsatroGreenText"];
        var amberBg = (Color)Application.Current!.Resources["WelsatroAmberBg"];
        var amberText = (Color)Application.Current!.Resources["WelsatroAmberText"];
        var white = (Color)Application.Current!.Resources["WelsatroWhite"];
        if (!string.IsNullOrWhiteSpace(product.Level))
        {
            var l = product.Level.Trim();
            // The level is trimmed and compared ignoring case, so " beginner " shows as "Beginner
            // Friendly" while "Advanced" is shown unchanged.
            AddBadge(string.Equals(l, "Beginner", StringComparison.OrdinalIgnoreCase) ? "Beginner Friendly" : l, greenBg, greenText);
        }
        if (!string.IsNullOrWhiteSpace(product.Language))
            AddBadge(product.Language, (Color)Application.Current!.Resources["WelsatroGray100"], ink);
        if (product.IsCombo) AddBadge("Combo", gold, white);
        if (product.IsWebinar) AddBadge("Webinar", gold, white);
        // Free and discount badges exclude each other, so a free product never shows a percent-off
        // badge.
        if (product.IsFree) AddBadge("Free", gold, white);
        else if (product.DiscountPercent > 0) AddBadge($"{product.DiscountPercent}% off", amberBg, amberText);

        PriceLabel.Text = product.EffectivePriceText;
        PriceLabel.TextColor = product.IsFree ? gold : ink;
        GstLabel.IsVisible = !product.IsFree;
        if (product.HasDiscount)
        {
            StruckLabel.Text = product.RegularPriceText;
            StruckLabel.IsVisible = true;
        }
        if (product.ReviewCount > 0)
        {
            // The rating is formatted to one decimal, so 4.27 with 12 reviews shows "★ 4.3  (12
            // reviews)". The label stays hidden when there are no reviews.
            RatingLabel.Text = $"★ {product.AverageRating:0.0}  ({product.ReviewCount} reviews)";
            RatingLabel.IsVisible = true;
        }

        var cleanDescription = HtmlToDisplayText(product.Description);
        // If the HTML reduces to nothing, the short description is used instead, with a fixed
        // message when that is null too.
        DescLabel.Text = cleanDescription.Length > 0
            ? cleanDescription
            : (product.ShortDescription ?? "No description available.");

        // Prefers the primary image and otherwise uses the first media entry. A string that is
        // not an absolute URI leaves the hero image unset.
        var heroUrl = product.PrimaryImageUrl
            ?? product.Medias?.FirstOrDefault()?.Url;
        if (!string.IsNullOrWhiteSpace(heroUrl) && System.Uri.TryCreate(heroUrl, System.UriKind.Absolute, out var heroUri))
            HeroImage.Source = ImageSource.FromUri(heroUri);

        // Uses the same condition as the percent-off badge above, so the two appear together.
        if (!product.IsFree && product.DiscountPercent > 0)
        {
            OffBadgeLabel.Text = $"Buy for {product.DiscountPercent}% OFF";
            OffBadge.IsVisible = true;
        }

        // Validity, devices and the last two lines are always added. Language and level are added
        // only when present.
        HighlightsContainer.Children.Clear();
        AddHighlight($"Validity: {product.ValidityText}");
        if (!string.IsNullOrWhiteSpace(product.Language))
            AddHighlight($"Language: {product.Language}");
        AddHighlight($"Supported Devices: {product.SupportedDevicesText}");
        if (!string.IsNullOrWhiteSpace(product.Level))
            AddHighlight($"Level: {product.Level}");
        AddHighlight("Access to Video Lessons");
        AddHighlight("Downloadable PDF Notes");

        if (product.IsFree)
            AddToCartButton.Text = "Get Free";

        DetailRoot.IsVisible = true;
        // Applies the layout for the current width now that the grid is visible, since no size
        // event may follow.
        OnPageSizeChanged(this, System.EventArgs.Empty);
    }

    private void AddBadge(string t, Color bg, Color fg)
    {
        BadgeRow.Children.Add(new Border
        {
            BackgroundColor = bg,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new Microsoft.Maui.CornerRadius(14) },
            Stroke = Microsoft.Maui.Graphics.Colors.Transparent,
            Padding = new Microsoft.Maui.Thickness(10, 4),
            Content = new Label { Text = t, FontSize = 11, FontAttributes = FontAttributes.Bold, TextColor = fg }
        });
    }

    private void AddHighlight(string text) =>
        HighlightsContainer.Children.Add(new Label
        {
            Text = "•  " + text,
            FontSize = 12.5,
            TextColor = (Color)Application.Current!.Resources["WelsatroInk"]
        });

    /// <summary>
    /// The button is disabled while the request runs, so a second tap cannot add the item twice.
    /// Its text is restored afterwards whatever the result.
    /// </summary>
    private async void OnAddToCartClicked(object? sender, System.EventArgs e)
    {
        if (_product is null) return;
        AddToCartButton.IsEnabled = false;
        var originalText = AddToCartButton.Text;
        AddToCartButton.Text = "Adding…";
        var (ok, error, cart) = await _cart.AddAsync(_product.Id, 1);
        AddToCartButton.IsEnabled = true;
        AddToCartButton.Text = originalText;

        if (!ok)
        {
            await DisplayAlert("Cart", error ?? "Couldn't add to cart.", "OK");
            return;
        }

        // DisplayAlert returns true for the accept button, "View cart". A null cart falls back to
        // a count of 1.
        if (await DisplayAlert("Added to cart", $"\"{_product.Name}\" was added.\n\nCart has {cart?.ItemCount ?? 1} item(s).",
                "View cart", "Keep browsing"))
        {
            await Navigation.PushAsync(new CartPage());
        }
    }

    private async void OnBuyNowClicked(object? sender, System.EventArgs e)
    {
        if (_product is null) return;
        // Unlike add to cart, this does not disable the button. After a successful add it goes
        // straight to the cart without a confirmation.
        var (ok, error, _) = await _cart.AddAsync(_product.Id, 1);
        if (!ok)
        {
            await DisplayAlert("Cart", error ?? "Couldn't add to cart.", "OK");
            return;
        }
        await Navigation.PushAsync(new CartPage());
    }

    private async void OnViewCartClicked(object? sender, System.EventArgs e) =>
        await Navigation.PushAsync(new CartPage());

    /// <summary>
    /// Reruns the full load, which resets the indicator, error view and content visibility.
    /// </summary>
    private void OnRetryClicked(object? sender, System.EventArgs e) => _ = LoadAsync();

    private async void OnBackClicked(object? sender, System.EventArgs e) =>
        await Navigation.PopAsync();

    /// <summary>
    /// The description comes through as HTML. Convert it to readable text:
    /// real newlines, list bullets, decoded entities (&amp;nbsp;, &amp;), and
    /// no raw tags left over.
    /// </summary>
    private static string HtmlToDisplayText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;

        var text = html;
        // Traced example: "<p>A &amp; B</p><ul><li>x</li></ul>" becomes "A &amp; B\n\n\n•  x\n\n"
        // after the tag steps and "A & B\n\n\n•  x\n\n" after decoding. It ends as "A & B\n\n• x"
        // after whitespace collapsing and trimming.
        text = Regex.Replace(text, @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<\s*li[^>]*>", "\n•  ", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<\s*/\s*(p|div|h[1-6]|tr|ul|ol|table|section)\s*>", "\n\n", RegexOptions.IgnoreCase);
        // Singleline lets "." match newlines, but the class [^>] already spans line breaks, so
        // tags split across lines are removed as well.
        text = Regex.Replace(text, @"<[^>]+>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Decodes only after the tags are stripped, so an encoded "&lt;b&gt;" stays as visible
        // text and is not removed as a tag.
        text = System.Net.WebUtility.HtmlDecode(text);
        // Collapses runs of spaces and tabs, including the two spaces inserted after each bullet,
        // which become one.
        text = Regex.Replace(text, @"[ \t]+", " ");
        // Strips spaces on either side of every newline, so lines carry no leading or trailing
        // blanks.
        text = Regex.Replace(text, @" *\n *", "\n");
        // Caps any run of three or more newlines at two, leaving at most one blank line between
        // paragraphs.
        text = Regex.Replace(text, @"\n{3,}", "\n\n");
        return text.Trim();
    }
}
