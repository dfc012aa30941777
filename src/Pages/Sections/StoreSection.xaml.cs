/*
 * Shows a searchable, paged product list under one of four tabs, fetching each page from
 * ProductsApiService and building every product card in code. Tab taps, search submits, retry and
 * the pager buttons each update the shared tab, search text and page fields, then call LoadAsync.
 * LoadAsync switches between the loading, error, empty and list views through ShowOnly. The
 * _loading flag is checked only by tab switching. Tapping a card or its View button pushes a
 * detail page for that product id onto the first window's navigation.
 */
using Microsoft.Maui.Controls.Shapes;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class StoreSection : ContentView
{
    /// <summary>
    /// API client owned by this view and created with it; every load goes through it.
    /// </summary>
    private readonly ProductsApiService _api = new();
    /// <summary>
    /// Individual is the starting tab; the constructor styles it before the first load runs.
    /// </summary>
    private StoreTab _tab = StoreTab.Individual;
    /// <summary>
    /// Holds the search text from the last submit, or null until one happens. It is sent with every
    /// load, including after tab switches, so a search carries across tabs.
    /// </summary>
    private string? _search;
    /// <summary>
    /// One-based page number sent to the API. It resets to 1 whenever the tab or the search
    /// changes.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Set from the last successful load and never below 1, so the pager bounds stay valid even
    /// when the API reports zero pages.
    /// </summary>
    private int _totalPages = 1;
    /// <summary>
    /// Set at the start of LoadAsync and cleared on each of its exit paths. An exit that left it
    /// true would block every later tab switch.
    /// </summary>
    private bool _loading;

    public StoreSection()
    {
        InitializeComponent();
        // Styles the tabs before loading so the default tab already looks selected while the
        // spinner shows.
        SetActiveTab();
        // The constructor cannot await, so the first load is started and not awaited.
        _ = LoadAsync();
    }

    // ===================== Tabs =====================

    private async void OnCoursesTabTapped(object? sender, TappedEventArgs e) =>
        await SwitchTabAsync(StoreTab.Individual);

    private async void OnCombosTabTapped(object? sender, TappedEventArgs e) =>
        await SwitchTabAsync(StoreTab.Combo);

    private async void OnDemoTabTapped(object? sender, TappedEventArgs e) =>
        await SwitchTabAsync(StoreTab.Demo);

    private async void OnWebinarsTabTapped(object? sender, TappedEventArgs e) =>
        await SwitchTabAsync(StoreTab.Webinars);

    private async Task SwitchTabAsync(StoreTab tab)
    {
        // Ignores a tap on the tab already shown and any tap during a load. For example, tapping
        // Combo while on Combo does nothing, so the highlight and the list never disagree.
        if (_tab == tab || _loading) return;
        _tab = tab;
        // A new tab starts at page 1, because the old page number may be past the new tab's page
        // count.
        _page = 1;
        SetActiveTab();
        await LoadAsync();
    }

    private void SetActiveTab()
    {
        // Theme colors are looked up in the application resources on each call, not cached.
        var gold = (Color)Application.Current!.Resources["WelsatroGold"];
        var white = (Color)Application.Current.Resources["WelsatroWhite"];
        var ink = (Color)Application.Current.Resources["WelsatroInk"];
        var border = (Color)Application.Current.Resources["WelsatroBorder"];

        // _tab holds exactly one value, so exactly one of the four calls gets active = true and
        // one tab is highlighted.
        SetTab(CoursesTabBorder, CoursesTabLabel, _tab == StoreTab.Individual, gold, white, ink, border);
        SetTab(CombosTabBorder, CombosTabLabel, _tab == StoreTab.Combo, gold, white, ink, border);
        SetTab(DemoTabBorder, DemoTabLabel, _tab == StoreTab.Demo, gold, white, ink, border);
        SetTab(WebinarsTabBorder, WebinarsTabLabel, _tab == StoreTab.Webinars, gold, white, ink, border);
    }

    // ===================== Search =====================

    private void OnSearchCompleted(object? sender, EventArgs e) => _ = ApplySearchAsync();
    private void OnSearchClicked(object? sender, EventArgs e) => _ = ApplySearchAsync();

    private async Task ApplySearchAsync()
    {
        // Reads the entry text at submit time. Empty or whitespace text is stored as-is and still
        // sent to the API.
        _search = SearchEntry.Text;
        // A new filter changes the result set, so paging restarts at 1.
        _page = 1;
        await LoadAsync();
    }

    // ===================== Retry / pager =====================

    private void OnRetryClicked(object? sender, EventArgs e) => _ = LoadAsync();

    private async void OnPrevClicked(object? sender, EventArgs e)
    {
        // Keeps the page at 1 or above. LoadAsync also disables Prev on page 1.
        if (_page <= 1) return;
        _page--;
        await LoadAsync();
    }

    private async void OnNextClicked(object? sender, EventArgs e)
    {
        // The upper bound comes from the last successful load's _totalPages.
        if (_page >= _totalPages) return;
        _page++;
        await LoadAsync();
    }

    // ===================== Load =====================

    private async Task LoadAsync()
    {
        _loading = true;
        ShowOnly(LoadingView);
        // The pager is hidden while loading and shown again only when a page of cards is built.
        PagerBar.IsVisible = false;

        // The fifth tuple element is discarded; only success, message, items and page count are
        // used here.
        var (success, message, items, totalPages, _) =
            await _api.GetProductsAsync(_tab, _search, _page);

        if (!success)
        {
            // Uses the API's message when it has one, otherwise a generic text.
            ErrorLabel.Text = message ?? "Couldn't load products.";
            ShowOnly(ErrorView);
            _loading = false;
            return;
        }

        // For example, a reported totalPages of 0 becomes 1, giving "Page 1 of 1" with Next
        // disabled.
        _totalPages = Math.Max(1, totalPages);

        // The empty-state text depends on the tab. For the Individual tab it also depends on
        // whether a non-blank search was applied, which yields "Try another search or tab."
        if (items.Count == 0)
        {
            (EmptyStateTitleLabel.Text, EmptyStateSubtitleLabel.Text) = _tab switch
            {
                StoreTab.Combo => (
                    "No combo packages",
                    "Bundle offers will appear here."),
                StoreTab.Demo => (
                    "No demo lectures",
                    "Free sample lectures will appear here."),
                StoreTab.Webinars => ("No webinars",
                    "Upcoming webinars will appear here."),
                _ => ("No products found",
                    string.IsNullOrWhiteSpace(_search)
                        ? "Check back soon."
                        : "Try another search or tab."),
            };
            ShowOnly(EmptyStateView);
            _loading = false;
            return;
        }

        // Build cards defensively so a single malformed item (bad image URL,
        // odd price/type) can't crash this whole section.
        try
        {
            // Clears the previous page's cards first. If a card fails partway through, the cards
            // already added stay, but the catch shows the error view, which hides the container.
            ProductsListContainer.Children.Clear();
            foreach (var p in items)
                ProductsListContainer.Children.Add(BuildProductCard(p));

            ShowOnly(ProductsListContainer);
            // The pager appears only with more than one page. For example, page 2 of 3 enables
            // both buttons, and page 3 of 3 disables Next.
            PagerBar.IsVisible = _totalPages > 1;
            PageLabel.Text = $"Page {_page} of {_totalPages}";
            PrevButton.IsEnabled = _page > 1;
            NextButton.IsEnabled = _page < _totalPages;
        }
        catch (Exception ex)
        {
            // Logs the failure before switching to the error view, so the exception is recorded
            // and not rethrown.
            CrashLogger.Log(ex, "StoreSection.LoadAsync");
            ErrorLabel.Text = "Couldn't display products. Please try again.";
            ShowOnly(ErrorView);
        }

        // Reached after both the try and the catch, so the flag clears whether the cards were
        // built or not.
        _loading = false;
    }

    // ===================== Card builder =====================

    private View BuildProductCard(ProductListDto p)
    {
        var gold = (Color)Application.Current!.Resources["WelsatroGold"];
        var ink = (Color)Application.Current.Resources["WelsatroInk"];
        var gray500 = (Color)Application.Current.Resources["WelsatroGray500"];
        var border = (Color)Application.Current.Resources["WelsatroBorder"];
        var white = (Color)Application.Current.Resources["WelsatroWhite"];
        var gray100 = (Color)Application.Current.Resources["WelsatroGray100"];

        View image;
        // A remote image is used only when the URL is non-blank and parses as an absolute URI.
        // Otherwise a gradient tile showing the name's initial takes its place.
        if (!string.IsNullOrWhiteSpace(p.PrimaryImageUrl)
            && Uri.TryCreate(p.PrimaryImageUrl, UriKind.Absolute, out var imageUri))
        {
            image = new Image
            {
                Source = ImageSource.FromUri(imageUri),
                HeightRequest = 150,
                Aspect = Aspect.AspectFill,
            };
        }
        else
        {
            // Takes the first character uppercased, or "R" when the name is null or empty.
            var letter = string.IsNullOrEmpty(p.Name) ? "R" : p.Name[..1].ToUpperInvariant();
            var placeholder = new Grid { HeightRequest = 150 };
            placeholder.Background = new LinearGradientBrush
            {
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(gold, 0f),
                    new GradientStop(Color.FromArgb("#8A6D1F"), 1f),
                },
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
            };
            placeholder.Children.Add(new Label
            {
                Text = letter,
                FontSize = 44,
                FontAttributes = FontAttributes.Bold,
                TextColor = white,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            });
            image = placeholder;
        }

        // Type badge (Combo / Webinar / Free) over the image.
        var typeBadge = p.IsCombo ? "Combo"
            : p.IsWebinar ? "Webinar"
            : p.IsFree ? "Free"
            : null;
        // The badge is added after the image into the same single-cell grid, so it draws on top of
        // the image. When several flags are set, Combo wins over Webinar, and Webinar wins over
        // Free.
        var imageContainer = new Grid { HeightRequest = 150 };
        imageContainer.Children.Add(image);
        if (typeBadge is not null)
        {
            imageContainer.Children.Add(new Border
            {
                BackgroundColor = gold,
                StrokeShape = new RoundRectangle { CornerRadius = 6 },
                Stroke = Colors.Transparent,
                Padding = new Thickness(8, 3),
                Margin = 10,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Content = new Label
                {
                    Text = typeBadge,
                    FontSize = 11,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = white,
                },
            });
        }

        // Brand row (R badge + WelsatroPlay 10).
        var brandRow = new HorizontalStackLayout { Spacing = 6 };
        brandRow.Children.Add(new Border
        {
            WidthRequest = 22, HeightRequest = 22,
            StrokeShape = new RoundRectangle { CornerRadius = 11 },
            Stroke = Colors.Transparent,
            BackgroundColor = gold,
            Padding = 0,
            Content = new Label
            {
                Text = "R", FontSize = 11, FontAttributes = FontAttributes.Bold, TextColor = white,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            },
        });
        brandRow.Children.Add(new Label { Text = "WelsatroPlay 10", FontSize = 12, TextColor = gray500, VerticalOptions = LayoutOptions.Center });

        // Falls back to "Product" when the name is null.
        var nameLabel = new Label
        {
            Text = p.Name ?? "Product",
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = ink,
            MaxLines = 2,
            LineBreakMode = LineBreakMode.TailTruncation,
        };

        var content = new VerticalStackLayout
        {
            Spacing = 6,
            Padding = new Thickness(14, 12, 14, 6),
        };
        content.Children.Add(brandRow);
        content.Children.Add(nameLabel);

        if (!string.IsNullOrWhiteSpace(p.ShortDescription))
        {
            content.Children.Add(new Label
            {
                Text = p.ShortDescription,
                FontSize = 12.5,
                TextColor = gray500,
                MaxLines = 2,
                LineBreakMode = LineBreakMode.TailTruncation,
            });
        }

        // Price block
        var priceBlock = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };
        // The struck-through regular price appears only for discounted items, above the effective
        // price.
        if (p.HasDiscount)
            priceBlock.Children.Add(new Label
            {
                Text = p.RegularPriceText,
                FontSize = 11.5,
                TextColor = gray500,
                TextDecorations = TextDecorations.Strikethrough,
            });
        // The effective price is always shown, in gold for free items and in ink otherwise.
        priceBlock.Children.Add(new Label
        {
            Text = p.EffectivePriceText,
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            TextColor = p.IsFree ? gold : ink,
        });
        // The tax note is left out for free items.
        if (!p.IsFree)
            priceBlock.Children.Add(new Label
            {
                Text = "Incl. GST",
                FontSize = 10,
                TextColor = gray500,
            });

        var viewBtn = new Border
        {
            BackgroundColor = gold,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Stroke = Colors.Transparent,
            Padding = new Thickness(14, 8),
            VerticalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = "View", FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = white,
            },
        };
        // The View button and the whole card both open the same product detail.
        viewBtn.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => _ = OnProductTappedAsync(p)),
        });

        // The star column lets the price block take the spare width, while the auto column sizes
        // to the View button.
        var bottomRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            Padding = new Thickness(14, 6, 14, 14),
            ColumnSpacing = 8,
        };
        Grid.SetColumn(priceBlock, 0);
        bottomRow.Children.Add(priceBlock);
        Grid.SetColumn(viewBtn, 1);
        bottomRow.Children.Add(viewBtn);

        var inner = new VerticalStackLayout { Spacing = 0 };
        inner.Children.Add(imageContainer);
        inner.Children.Add(content);
        inner.Children.Add(bottomRow);

        // Each card has a fixed 300 width and a right and bottom margin for spacing from its
        // neighbours.
        var card = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Stroke = border,
            StrokeThickness = 1,
            BackgroundColor = white,
            Padding = 0,
            WidthRequest = 300,
            Margin = new Thickness(0, 0, 14, 14),
            Content = inner,
        };
        card.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => _ = OnProductTappedAsync(p)),
        });
        return card;
    }

    private async Task OnProductTappedAsync(ProductListDto p)
    {
        var app = Application.Current;
        // Navigates from the first window's root page. It returns without doing anything when
        // there is no application, window or navigation.
        var navPage = app?.Windows.FirstOrDefault()?.Page;
        if (navPage?.Navigation is null) return;
        await navPage.Navigation.PushAsync(new ProductDetailPage(p.Id));
    }

    // ===================== Helpers =====================

    private static void SetTab(Border b, Label l, bool active, Color gold, Color white, Color ink, Color border)
    {
        // The active tab gets a gold fill and no outline. Inactive tabs get a white fill with a
        // 1-wide border.
        b.BackgroundColor = active ? gold : white;
        b.Stroke = active ? Colors.Transparent : border;
        b.StrokeThickness = active ? 0 : 1;
        l.TextColor = active ? white : ink;
    }

    private void ShowOnly(View view)
    {
        // Exactly one of the four views becomes visible. Passing any other view hides all four.
        LoadingView.IsVisible = view == LoadingView;
        ErrorView.IsVisible = view == ErrorView;
        EmptyStateView.IsVisible = view == EmptyStateView;
        ProductsListContainer.IsVisible = view == ProductsListContainer;
    }
}
