/*
 * Loads the student's purchases when the view is created and shows each as a bordered card with
 * the product name, local date, payment status and formatted amount. LoadAsync calls Show to
 * switch between the loading, error, empty and list views. Retry runs the same load path again.
 */
using Microsoft.Maui.Controls.Shapes;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// Purchase history (Bills) section of the Profile page.
///
/// Lists the completed paid products of the student, fetched from the
/// purchase history API (first page of 20). Retry refetches the list.
/// </summary>
public partial class PurchaseHistorySection : ContentView
{
    private readonly PurchaseHistoryApiService _api = new();

    public PurchaseHistorySection()
    {
        InitializeComponent();
        // The load starts as soon as the view is built, and the constructor does not wait for it
        // to finish.
        LoadAsync();
    }

    private async Task LoadAsync()
    {
        Show(loading: true);

        // The rows are only read after ok is checked.
        var (ok, error, rows) = await _api.GetAsync(1, 20);

        if (!ok)
        {
            // This fallback text is used when the service returns no message.
            ErrorLabel.Text = error ?? "Couldn't load your purchases.";
            Show(error: true);
            return;
        }

        if (rows.Count == 0)
        {
            Show(empty: true);
            return;
        }

        // Old cards are cleared first so that a retry does not append a second copy of the list.
        RowsContainer.Children.Clear();
        foreach (var row in rows)
            RowsContainer.Children.Add(BuildRow(row));

        Show(rows: true);
    }

    private View BuildRow(PurchaseHistoryRowDto r)
    {
        // Colors are looked up for every row, and a missing key or a non-Color value throws.
        var ink    = (Color)Application.Current!.Resources["WelsatroInk"];
        var gray   = (Color)Application.Current!.Resources["WelsatroGray500"];
        var border = (Color)Application.Current!.Resources["WelsatroBorder"];
        var white  = (Color)Application.Current!.Resources["WelsatroWhite"];
        var gold   = (Color)Application.Current!.Resources["WelsatroGold"];

        // A row counts as paid if either field equals "Paid" in any case. For example,
        // PaymentStatus "PAID" with Status "Completed" counts as paid.
        bool paid =
            string.Equals(r.PaymentStatus, "Paid", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(r.Status, "Paid", StringComparison.OrdinalIgnoreCase);

        var name = new Label
        {
            Text = r.ProductName ?? "Order",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = ink,
            MaxLines = 2,
            LineBreakMode = LineBreakMode.TailTruncation,
        };

        var date = new Label
        {
            Text = r.CreatedAt.ToLocalTime().ToString("dd MMM yyyy"),
            FontSize = 12,
            TextColor = gray,
        };

        // An unpaid row shows PaymentStatus, then Status, then "Pending" in gray. For example, a
        // null PaymentStatus with Status "Failed" shows "Failed".
        var status = new Label
        {
            Text = paid ? "Paid" : (r.PaymentStatus ?? r.Status ?? "Pending"),
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = paid ? gold : gray,
        };

        var left = new VerticalStackLayout
        {
            Spacing = 3,
            Children = { name, date, status },
        };

        // Amount text is already formatted server-side (e.g. "₹2,499").
        var amount = new Label
        {
            Text = r.AmountText,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = ink,
            VerticalOptions = LayoutOptions.Center,
        };

        // The star column gives the text the remaining width, while the auto column keeps the
        // amount at its natural width.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            Padding = 14,
            ColumnSpacing = 10,
        };

        grid.Add(left, 0);
        grid.Add(amount, 1);

        return new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Stroke = border,
            StrokeThickness = 1,
            BackgroundColor = white,
            Padding = 0,
            Content = grid,
        };
    }

    private void OnRetryClicked(object? sender, EventArgs e) => LoadAsync();

    /// <summary>
    /// Every call sets all four flags, and the omitted ones default to false, so a call naming one
    /// state shows only that view.
    /// </summary>
    private void Show(bool loading = false, bool empty = false, bool error = false, bool rows = false)
    {
        LoadingIndicator.IsVisible = loading;
        LoadingIndicator.IsRunning = loading;
        EmptyView.IsVisible = empty;
        ErrorView.IsVisible = error;
        RowsContainer.IsVisible = rows;
    }
}
