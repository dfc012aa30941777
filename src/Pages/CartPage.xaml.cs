/*
 * Shows a shopping cart fetched through CartApiService, rebuilding one bordered row per item after
 * each load, quantity change or removal. LoadAsync, ChangeQtyAsync and RemoveAsync share one path:
 * show the loading state, await a tuple of success, message and cart, then either show the error
 * view with a fallback message or hand the returned cart to Render. Show switches between the
 * loading, empty, error and cart views. A SizeChanged handler switches the CartRoot grid between a
 * stacked one-column layout and a two-column layout with a fixed 340-unit summary, and Render
 * calls it again once the cart is visible. Checkout opens only when the last rendered cart reports
 * items.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages;

public partial class CartPage : ContentPage
{
    private readonly CartApiService _cart = new();
    /// <summary>
    /// Holds the cart most recently passed to Render, even when it is null or empty;
    /// OnCheckoutClicked reads its ItemCount.
    /// </summary>
    private CartDto? _current;

    // Breakpoint (px). Narrower than this stacks the layout vertically.
    private const double Breakpoint = 900;
    private bool _isNarrow;

    public CartPage()
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);
        SizeChanged += OnPageSizeChanged;
        // The load is started without awaiting, so the constructor returns while the request runs
        // and the loading state is showing.
        _ = LoadAsync();
    }

    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        var width = Width;
        // Ignores size events that arrive before the page has a positive width.
        if (width <= 0) return;

        var nowNarrow = width < Breakpoint;
        // Skips the rebuild only when the mode is unchanged and the grid already has columns. For
        // example, a first event at width 1200 gives nowNarrow false, which equals the initial
        // _isNarrow, but if CartRoot has no columns yet the wide layout is still applied.
        if (nowNarrow == _isNarrow && CartRoot.ColumnDefinitions.Count > 0)
        {
            return;
        }

        _isNarrow = nowNarrow;

        if (nowNarrow)
        {
            // Narrow mode uses one star column and two auto rows, with items above the summary. A
            // WidthRequest of -1 clears the fixed width so the summary can stretch.
            CartRoot.ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star));
            CartRoot.RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto));
            Grid.SetColumn(ItemsPanel, 0);
            Grid.SetRow(ItemsPanel, 0);
            Grid.SetColumn(SummaryPanel, 0);
            Grid.SetRow(SummaryPanel, 1);
            SummaryPanel.WidthRequest = -1;
        }
        else
        {
            // Wide mode gives the summary a 340-unit column and the items the rest. For example,
            // at width 1000 the items get about 660 units before any padding.
            CartRoot.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(340)));
            CartRoot.RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(ItemsPanel, 0);
            Grid.SetRow(ItemsPanel, 0);
            Grid.SetColumn(SummaryPanel, 1);
            Grid.SetRow(SummaryPanel, 0);
            SummaryPanel.WidthRequest = 340;
        }
    }

    private async Task LoadAsync()
    {
        Show(loading: true);
        var (success, message, cart) = await _cart.GetCartAsync();

        if (!success)
        {
            // The service may fail without a message, so a fixed fallback text is used.
            ErrorLabel.Text = message ?? "Couldn't load your cart.";
            Show(error: true);
            return;
        }

        Render(cart);
    }

    private void Render(CartDto? cart)
    {
        _current = cart;

        // A null cart or a null Items list is treated as empty. The old rows stay in
        // ItemsContainer but are hidden along with CartRoot.
        var items = cart?.Items ?? new List<CartItemDto>();
        if (items.Count == 0)
        {
            Show(empty: true);
            return;
        }

        // Clearing first keeps rows from piling up across repeated renders.
        ItemsContainer.Children.Clear();
        foreach (var item in items)
        {
            ItemsContainer.Children.Add(BuildItemRow(item));
        }

        // The header counts ItemCount, not items.Count. A count of 1 reads "item" and 3 reads
        // "items".
        ItemsHeader.Text = $"Your Cart  ({cart!.ItemCount} item{(cart.ItemCount > 1 ? "s" : "")})";

        var symbol = cart.Symbol;
        // The 0.## format drops trailing zeros, so 12.50 shows as "12.5" and 12.00 as "12". The
        // discount is shown with a leading minus.
        SubTotalLabel.Text = $"{symbol}{cart.DisplaySubTotal:0.##}";
        DiscountLabel.Text = $"-{symbol}{cart.DisplayDiscountAmount:0.##}";
        TaxLabel.Text = $"{symbol}{cart.DisplayTaxAmount:0.##}";
        TotalLabel.Text = $"{symbol}{cart.DisplayTotal:0.##}";

        Show(cart: true);
        // Reapplies the layout now that CartRoot is visible, since size events may have fired
        // while it was hidden.
        OnPageSizeChanged(this, EventArgs.Empty);
    }

    private View BuildItemRow(CartItemDto item)
    {
        // Colors are looked up by key and cast directly, so each key must exist and hold a Color.
        var white = (Color)Application.Current!.Resources["WelsatroWhite"];
        var ink = (Color)Application.Current!.Resources["WelsatroInk"];
        var gray500 = (Color)Application.Current!.Resources["WelsatroGray500"];
        var border = (Color)Application.Current!.Resources["WelsatroBorder"];
        var gray100 = (Color)Application.Current!.Resources["WelsatroGray100"];
        var gold = (Color)Application.Current!.Resources["WelsatroGold"];

        // Thumbnail box
        var thumb = new Image
        {
            WidthRequest = 72, HeightRequest = 72,
            Aspect = Aspect.AspectFill,
            BackgroundColor = gray100,
        };

        // A blank URL leaves the grey placeholder background showing. A non-blank URL that is not
        // absolute also leaves the placeholder showing.
        if (!string.IsNullOrWhiteSpace(item.PrimaryImageUrl)
            && Uri.TryCreate(item.PrimaryImageUrl, UriKind.Absolute, out var imageUri))
        {
            thumb.Source = ImageSource.FromUri(imageUri);
        }

        var thumbBorder = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Stroke = border, StrokeThickness = 1,
            Padding = 0,
            VerticalOptions = LayoutOptions.Start,
            Content = thumb,
        };

        // Name + meta
        var nameLabel = new Label
        {
            Text = item.ProductName ?? "Product",
            FontSize = 14, FontAttributes = FontAttributes.Bold,
            TextColor = ink,
            MaxLines = 2,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        // Every row shows this same meta text, whatever the item.
        var metaLabel = new Label
        {
            Text = "Video Lectures · WelsatroPlay 10",
            FontSize = 12, TextColor = gray500,
        };
        var unitPriceLabel = new Label
        {
            Text = item.UnitPriceText + " each",
            FontSize = 12, TextColor = gray500,
        };

        // Qty stepper
        var qtyLabel = new Label
        {
            Text = item.Quantity.ToString(),
            FontSize = 14, TextColor = ink,
            VerticalOptions = LayoutOptions.Center,
            WidthRequest = 28,
            HorizontalTextAlignment = TextAlignment.Center,
        };

        // Builds a 34 by 34 bordered button that runs the given action on each click.
        Button MakeStepButton(string t, Action onTap)
        {
            var b = new Button
            {
                Text = t, FontSize = 16,
                WidthRequest = 34, HeightRequest = 34,
                Padding = 0,
                BackgroundColor = white,
                TextColor = ink,
                BorderColor = border,
                BorderWidth = 1,
            };
            b.Clicked += (_, _) => onTap();
            return b;
        }

        var qtyRow = new HorizontalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                MakeStepButton("−", () => _ = ChangeQtyAsync(item, item.Quantity - 1)),
                qtyLabel,
                MakeStepButton("+", () => _ = ChangeQtyAsync(item, item.Quantity + 1)),
            }
        };

        // Line total + remove
        var lineTotalLabel = new Label
        {
            Text = item.LineTotalText,
            FontSize = 15, FontAttributes = FontAttributes.Bold,
            TextColor = ink,
        };
        var removeButton = new Button
        {
            Text = "Remove", FontSize = 12,
            BackgroundColor = Colors.Transparent,
            TextColor = gray500,
            Padding = 0,
            HorizontalOptions = LayoutOptions.End,
        };
        // Removal is started without awaiting; the result is shown through Render or the error
        // view.
        removeButton.Clicked += (_, _) => _ = RemoveAsync(item);

        var leftStack = new VerticalStackLayout
        {
            Spacing = 5,
            VerticalOptions = LayoutOptions.Start,
            Children = { nameLabel, metaLabel, unitPriceLabel, qtyRow },
        };

        var rightStack = new VerticalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Children = { lineTotalLabel, removeButton },
        };

        // The three columns hold the auto-sized thumbnail, the star-sized text stack and the
        // auto-sized total with its remove button.
        var rowGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
            Padding = 12,
        };
        Grid.SetColumn(thumbBorder, 0);
        rowGrid.Children.Add(thumbBorder);
        Grid.SetColumn(leftStack, 1);
        rowGrid.Children.Add(leftStack);
        Grid.SetColumn(rightStack, 2);
        rowGrid.Children.Add(rightStack);

        return new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Stroke = border, StrokeThickness = 1,
            BackgroundColor = white,
            Padding = 0,
            Content = rowGrid,
        };
    }

    private async Task ChangeQtyAsync(CartItemDto item, int newQty)
    {
        // Any quantity below 1 becomes a removal rather than an update.
        if (newQty < 1)
        {
            await RemoveAsync(item);
            return;
        }

        // The loading state hides CartRoot, so the row buttons cannot be tapped again while this
        // request runs.
        Show(loading: true);
        var (success, message, cart) = await _cart.UpdateAsync(item.Id, newQty);
        if (!success)
        {
            ErrorLabel.Text = message ?? "Couldn't update quantity.";
            Show(error: true);
            return;
        }
        // Renders the cart returned by the update rather than patching the existing rows.
        Render(cart);
    }

    private async Task RemoveAsync(CartItemDto item)
    {
        Show(loading: true);
        var (success, message, cart) = await _cart.RemoveAsync(item.Id);
        if (!success)
        {
            ErrorLabel.Text = message ?? "Couldn't remove the item.";
            Show(error: true);
            return;
        }
        Render(cart);
    }

    private async void OnCheckoutClicked(object? sender, EventArgs e)
    {
        // Does nothing when no cart has been rendered or its ItemCount is zero.
        if ((_current?.ItemCount ?? 0) == 0) return;
        await Navigation.PushAsync(new CheckoutPage());
    }

    /// <summary>
    /// Retry reruns the full load, starting from the loading state.
    /// </summary>
    private void OnRetryClicked(object? sender, EventArgs e) => _ = LoadAsync();

    private async void OnBackClicked(object? sender, EventArgs e) => await Navigation.PopAsync();

    /// <summary>
    /// Every flag defaults to false, so a call names only the state to show and all the others are
    /// hidden. The loading flag also starts or stops the indicator's animation.
    /// </summary>
    private void Show(bool loading = false, bool empty = false, bool error = false, bool cart = false)
    {
        LoadingIndicator.IsVisible = loading;
        LoadingIndicator.IsRunning = loading;
        EmptyView.IsVisible = empty;
        ErrorView.IsVisible = error;
        CartRoot.IsVisible = cart;
    }
}
