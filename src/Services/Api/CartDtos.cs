/*
 * Shapes the shopping cart data exchanged with the API: a cart with its lines and money totals,
 * each line with its own prices, and the request bodies for adding a product or setting a line's
 * quantity. Each amount comes as a raw value and a Display value, and the text helpers format the
 * Display ones.
 */
namespace WelriNix.Maui.Student.Services.Api;

public class CartDto
{
    public Guid? Id { get; set; }
    public List<CartItemDto>? Items { get; set; }

    public decimal SubTotal { get; set; }
    public decimal DisplaySubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal DisplayDiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DisplayTaxAmount { get; set; }
    public decimal Total { get; set; }
    public decimal DisplayTotal { get; set; }
    public string? CurrencySymbol { get; set; }

    /// <summary>
    /// Counts units, not lines: quantities 2 and 3 give 5, and a null Items list gives 0.
    /// </summary>
    public int ItemCount => Items?.Sum(i => i.Quantity) ?? 0;
    public string Symbol => !string.IsNullOrEmpty(CurrencySymbol) ? CurrencySymbol! : "₹";
}

public class CartItemDto
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public string? ProductName { get; set; }
    public string? PrimaryImageUrl { get; set; }
    public int Quantity { get; set; }

    public decimal UnitPrice { get; set; }
    public decimal DisplayUnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public decimal DisplayLineTotal { get; set; }
    public string? CurrencySymbol { get; set; }

    /// <summary>
    /// Falls back to the rupee sign when CurrencySymbol is null or empty.
    /// </summary>
    public string Symbol => !string.IsNullOrEmpty(CurrencySymbol) ? CurrencySymbol! : "₹";
    /// <summary>
    /// The 0.## format drops trailing zeros, so 499.50 shows as 499.5 and 499.00 as 499.
    /// </summary>
    public string UnitPriceText => $"{Symbol}{DisplayUnitPrice:0.##}";
    public string LineTotalText => $"{Symbol}{DisplayLineTotal:0.##}";
}

public class AddToCartRequest
{
    public Guid ProductId { get; set; }
    /// <summary>
    /// Defaults to one unit when the caller does not set a quantity.
    /// </summary>
    public int Quantity { get; set; } = 1;
}

public class UpdateCartItemRequest
{
    public int Quantity { get; set; }
}
