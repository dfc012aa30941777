// Stand-in for the learning platform's backend (not the real service): store, cart, checkout with
// Razorpay and purchase history, as ProductsApiService, CartApiService,
// PaymentApiService and PurchaseHistoryApiService call them. Products, coupons and past orders come
// from seed.json ("shop", "products", "orders") and are reseeded whenever the store loads. Prices
// include GST. Billing answers unpaid: verify marks an order paid only after the stand-in-only
// POST /_test/orders/{id}/paid (the gateway taking the money) and with that payment's signature.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Backend;

public static class ShopEndpoints
{
    public static void MapShopEndpoints(this WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var shop = new Shop(store);

        // Anonymous; an unknown or withdrawn product is a bare 404.
        app.MapGet("api/products", (int? page, int? pageSize, bool? excludeCombo, bool? onlyCombos, bool? onlyFree, bool? onlyWebinars, string? search) =>
        {
            var found = shop.Products.Where(p => p.IsActive && (excludeCombo != true || !p.IsCombo) && (onlyCombos != true || p.IsCombo)
                    && (onlyFree != true || p.Price <= 0) && (onlyWebinars != true || p.IsWebinar)
                    && (string.IsNullOrWhiteSpace(search) || $"{p.Name} {p.ShortDescription}".Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)))
                .OrderBy(p => p.ShortId).ToList();
            int size = Math.Clamp(pageSize ?? 12, 1, 100), n = Math.Max(page ?? 1, 1);
            return Api.Ok(new { items = found.Skip((n - 1) * size).Take(size), totalCount = found.Count, page = n, pageSize = size, totalPages = (found.Count + size - 1) / size });
        });
        app.MapGet("api/products/{id:guid}", (Guid id) => shop.Find(id) is { } p ? Api.Ok(p) : Results.NotFound());

        var cart = app.MapGroup("api/cart").RequireBearer();
        cart.MapGet("", (HttpContext ctx) => Api.Ok(shop.CartDto(ctx.CurrentUser().Id)));
        cart.MapPost("items", (CartItemRequest body, HttpContext ctx) =>
            shop.Find(body.ProductId ?? Guid.Empty) is not { } p ? Api.Fail(404, "This product isn't available.")
            : body.Quantity < 1 ? Api.Fail(400, "Quantity must be at least 1.")
            : Api.Ok(shop.AddToCart(ctx.CurrentUser().Id, p, body.Quantity), "Added to cart."));
        cart.MapPut("items/{itemId:guid}", (Guid itemId, CartItemRequest body, HttpContext ctx) =>
            body.Quantity < 1 ? Api.Fail(400, "Quantity must be at least 1.")
            : shop.SetQuantity(ctx.CurrentUser().Id, itemId, body.Quantity) ? Api.Ok(shop.CartDto(ctx.CurrentUser().Id))
            : Api.Fail(404, "That item isn't in your cart."));
        cart.MapDelete("items/{itemId:guid}", (Guid itemId, HttpContext ctx) =>
            shop.SetQuantity(ctx.CurrentUser().Id, itemId, 0) ? Api.Ok(true, "Item removed.") : Api.Fail(404, "That item isn't in your cart."));

        cart.MapPost("checkout", (CheckoutRequest body, HttpContext ctx) =>
        {
            if (!string.Equals(body.PaymentGateway, "Razorpay", StringComparison.OrdinalIgnoreCase)) return Api.Fail(400, "Only Razorpay payments are supported.");
            var coupon = string.IsNullOrWhiteSpace(body.CouponCode) ? null
                : shop.Settings.Coupons.FirstOrDefault(c => c.Code.Equals(body.CouponCode.Trim(), StringComparison.OrdinalIgnoreCase));
            if (coupon is null && !string.IsNullOrWhiteSpace(body.CouponCode)) return Api.Fail(400, $"The coupon {body.CouponCode.Trim()} isn't valid.");
            if (shop.PlaceOrder(ctx.CurrentUser().Id, coupon, body.BillingState) is not { } o) return Api.Fail(400, "Your cart is empty.");
            return Api.Ok(new { id = o.Id, total = o.Total, displayTotal = o.Total, currency = shop.Settings.CurrencyCode, currencySymbol = shop.Settings.CurrencySymbol,
                paymentStatus = "Pending", orderStatus = "Created" }, "Order placed.");
        });

        var pay = app.MapGroup("api/payment/razorpay").RequireBearer();
        pay.MapPost("create-order/{orderId}", (string orderId, HttpContext ctx) =>
        {
            var user = ctx.CurrentUser();
            if (shop.OrderOf(user.Id, orderId) is not { } o) return Api.Fail(404, "Order not found.");
            if (o.Paid) return Api.Fail(409, "This order has already been paid.");
            var gatewayId = shop.GatewayOrder(o);
            return Api.Ok(new
            {
                razorpayOrderId = gatewayId, keyId = shop.Settings.RazorpayKeyId, amountPaise = (long)(o.Total * 100), currency = shop.Settings.CurrencyCode,
                ourOrderId = o.Id, customerName = user.FullName, customerEmail = user.Email, customerPhone = user.PhoneNumber ?? "",
                businessName = shop.Settings.BusinessName, logoUrl = (string?)null,
            });
        });
        pay.MapPost("verify", (VerifyRequest body, HttpContext ctx) =>
        {
            var user = ctx.CurrentUser();
            if (shop.OrderOf(user.Id, body.OurOrderId ?? "") is not { } o) return Api.Fail(404, "Order not found.");
            if (o.RazorpayOrderId is null || o.RazorpayOrderId != body.RazorpayOrderId) return Api.Fail(400, "This payment doesn't belong to the order.");
            if (!o.Paid && o.CapturedPaymentId is null)
                return Api.Ok(new PaymentResult(o.Id, "Pending", null, 0, "We haven't received this payment yet."));
            if (!o.Paid && (body.RazorpayPaymentId != o.CapturedPaymentId || body.RazorpaySignature != shop.Signature(o.RazorpayOrderId, o.CapturedPaymentId!)))
                return Api.Fail(400, "Payment verification failed: the signature doesn't match.");
            var granted = o.Paid ? 0 : shop.MarkPaid(o, (courseId, days) => store.GrantPurchasedAccess(user, courseId, days));
            return Api.Ok(new PaymentResult(o.Id, "Paid", o.TransactionId, granted, "Payment received. Your courses are ready in My Courses."));
        });

        app.MapGroup("api/purchase-history").RequireBearer().MapGet("", (int? page, int? pageSize, HttpContext ctx) =>
        {
            var orders = shop.OrdersOf(ctx.CurrentUser().Id);
            int size = Math.Clamp(pageSize ?? 20, 1, 100), n = Math.Max(page ?? 1, 1);
            return Api.Ok(new
            {
                items = orders.Skip((n - 1) * size).Take(size).Select(o => new
                {
                    orderId = o.Id, productName = string.Join(", ", o.Lines.Select(l => l.Product.Name)), amount = o.Total, displayAmount = o.Total,
                    currencySymbol = shop.Settings.CurrencySymbol, status = o.Paid ? "Completed" : "Created", paymentStatus = o.Paid ? "Paid" : "Pending", createdAt = o.CreatedAt,
                }),
                totalCount = orders.Count, page = n, pageSize = size, totalPages = (orders.Count + size - 1) / size,
            });
        });

        // The gateway takes the money for an order (ours or its Razorpay id): what the checkout script would hand back.
        app.MapPost("_test/orders/{id}/paid", (string id) =>
            shop.Capture(id) is { } o
                ? Api.Ok(new { orderId = o.Id, razorpayOrderId = o.RazorpayOrderId, razorpayPaymentId = o.CapturedPaymentId, razorpaySignature = shop.Signature(o.RazorpayOrderId!, o.CapturedPaymentId!) })
                : Api.Fail(404, "No order with a Razorpay order has that id."));
    }

    private record CartItemRequest(Guid? ProductId, int Quantity);
    private record CheckoutRequest(string? CouponCode, string? BillingState, string? PaymentGateway);
    private record VerifyRequest(string? OurOrderId, string? RazorpayOrderId, string? RazorpayPaymentId, string? RazorpaySignature);
    private record PaymentResult(string OrderId, string Status, string? TransactionId, int AccessesGranted, string Message);
}

public sealed class Shop
{
    private readonly Store _store;
    private readonly Lock _gate = new();
    /// <summary>
    /// The HMAC key is 32 random bytes made once per Shop, so a signature matches only one that
    /// Signature made in this process. Razorpay instead signs with the account's key secret, which
    /// pairs with the key id that create-order returns. A signature from a real Razorpay checkout
    /// would therefore not match here.
    /// </summary>
    private readonly byte[] _gatewaySecret = RandomNumberGenerator.GetBytes(32);
    private Dictionary<Guid, Product> _products = [];
    private Dictionary<Guid, (Guid Id, List<CartLine> Lines)> _carts = [];
    private List<Order> _orders = [];
    private int _nextOrder;

    public ShopSettings Settings { get; private set; } = new();

    public Shop(Store store)
    {
        _store = store;
        store.Loaded += Load;
        Load();
    }

    private void Load()
    {
        var seed = JsonSerializer.Deserialize<ShopSeed>(File.ReadAllText(_store.SeedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web)
        { ReadCommentHandling = JsonCommentHandling.Skip })!;
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            Settings = seed.Shop;
            foreach (var p in seed.Products) (p.CurrencyCode, p.CurrencySymbol) = (Settings.CurrencyCode, Settings.CurrencySymbol);
            _products = seed.Products.ToDictionary(p => p.Id);
            _carts = [];
            _orders = [.. seed.Orders.Select(s =>
            {
                var user = _store.FindUserByEmail(s.UserEmail) ?? throw new InvalidDataException($"order {s.Id} of unknown user {s.UserEmail}");
                var o = NewOrder(s.Id, user.Id, [.. s.Items.Select(i => (_products[i.ProductId], i.Quantity))], null, null, now.AddDays(-s.CreatedDaysAgo));
                if (s.Paid) (o.Paid, o.TransactionId) = (true, $"pay_seed{s.Id}");
                return o;
            })];
            _nextOrder = 10001 + _orders.Count;
        }
    }

    public List<Product> Products
    {
        get { lock (_gate) return [.. _products.Values]; }
    }

    public Product? Find(Guid id)
    {
        lock (_gate) return _products.TryGetValue(id, out var p) && p.IsActive ? p : null;
    }

    public object CartDto(Guid userId)
    {
        lock (_gate)
        {
            var cart = CartOf(userId);
            var items = cart.Lines.Select(l => new
            {
                id = l.Id, productId = l.Product.Id, productName = l.Product.Name, primaryImageUrl = l.Product.PrimaryImageUrl, quantity = l.Quantity,
                unitPrice = l.Product.Price, displayUnitPrice = l.Product.Price, lineTotal = l.Product.Price * l.Quantity,
                displayLineTotal = l.Product.Price * l.Quantity, currencySymbol = Settings.CurrencySymbol,
            }).ToList();
            var (sub, discount, tax, total) = Totals(items.Sum(i => i.lineTotal), null);
            return new
            {
                id = cart.Id, items, subTotal = sub, displaySubTotal = sub, discountAmount = discount, displayDiscountAmount = discount,
                taxAmount = tax, displayTaxAmount = tax, total, displayTotal = total, currencySymbol = Settings.CurrencySymbol,
            };
        }
    }

    /// <summary>Adds to the product's line, or opens one.</summary>
    public object AddToCart(Guid userId, Product product, int quantity)
    {
        lock (_gate)
        {
            var lines = CartOf(userId).Lines;
            if (lines.FirstOrDefault(l => l.Product.Id == product.Id) is { } line) line.Quantity += quantity;
            else lines.Add(new CartLine { Id = Guid.NewGuid(), Product = product, Quantity = quantity });
            return CartDto(userId);
        }
    }

    /// <summary>Sets a line's quantity; 0 removes it. False when the user's cart has no such line.</summary>
    public bool SetQuantity(Guid userId, Guid itemId, int quantity)
    {
        lock (_gate)
        {
            var lines = CartOf(userId).Lines;
            if (lines.FirstOrDefault(l => l.Id == itemId) is not { } line) return false;
            if (quantity == 0) lines.Remove(line);
            else line.Quantity = quantity;
            return true;
        }
    }

    /// <summary>An order of the cart as it is now (the cart keeps its lines until the order is paid); null when it is empty.</summary>
    public Order? PlaceOrder(Guid userId, Coupon? coupon, string? billingState)
    {
        lock (_gate)
        {
            var lines = CartOf(userId).Lines;
            if (lines.Count == 0) return null;
            var order = NewOrder($"ORD-{_nextOrder++}", userId, [.. lines.Select(l => (l.Product, l.Quantity))], coupon, billingState, DateTimeOffset.UtcNow);
            _orders.Add(order);
            return order;
        }
    }

    public Order? OrderOf(Guid userId, string orderId)
    {
        lock (_gate) return _orders.FirstOrDefault(o => o.UserId == userId && o.Id.Equals(orderId, StringComparison.OrdinalIgnoreCase));
    }

    public List<Order> OrdersOf(Guid userId)
    {
        lock (_gate) return [.. _orders.Where(o => o.UserId == userId).OrderByDescending(o => o.CreatedAt)];
    }

    /// <summary>The order's Razorpay order, made on first request.</summary>
    public string GatewayOrder(Order o)
    {
        // Razorpay issues order ids from its Orders API, but this one is built locally: "order_"
        // followed by 7 random bytes as 14 lowercase hex characters. It is kept on the order and
        // returned again on later calls.
        lock (_gate) return o.RazorpayOrderId ??= "order_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(7)).ToLowerInvariant();
    }

    public Order? Capture(string id)
    {
        lock (_gate)
        {
            var o = _orders.FirstOrDefault(o => o.RazorpayOrderId is not null && (o.Id == id || o.RazorpayOrderId == id));
            // Razorpay's checkout returns a payment id after the customer pays, but this one is
            // built locally: "pay_" followed by 14 lowercase hex characters. It is made only once
            // per order, so a repeated capture returns the same id and signature.
            if (o is not null) o.CapturedPaymentId ??= "pay_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(7)).ToLowerInvariant();
            return o;
        }
    }

    /// <summary>Razorpay's payment signature: HMAC-SHA256 of "order_id|payment_id" with the key secret, hex.</summary>
    public string Signature(string razorpayOrderId, string paymentId) =>
        Convert.ToHexString(HMACSHA256.HashData(_gatewaySecret, Encoding.ASCII.GetBytes($"{razorpayOrderId}|{paymentId}"))).ToLowerInvariant();

    /// <summary>Marks the order paid, takes its products out of the cart and grants their courses; the number granted.</summary>
    public int MarkPaid(Order o, Func<string, int?, bool> grant)
    {
        lock (_gate)
        {
            (o.Paid, o.TransactionId) = (true, o.CapturedPaymentId);
            CartOf(o.UserId).Lines.RemoveAll(l => o.Lines.Any(x => x.Product.Id == l.Product.Id));
        }
        return o.Lines.Count(l => l.Product.CourseId is { } c && grant(c, l.Product.ValidityDays > 0 ? l.Product.ValidityDays : null));
    }

    private (Guid Id, List<CartLine> Lines) CartOf(Guid userId) =>
        _carts.TryGetValue(userId, out var c) ? c : _carts[userId] = (Guid.NewGuid(), []);

    /// <summary>Sub-total, coupon discount, the GST inside the total, and the total.</summary>
    private (decimal Sub, decimal Discount, decimal Tax, decimal Total) Totals(decimal sub, Coupon? coupon)
    {
        var discount = Math.Round(sub * (coupon?.PercentOff ?? 0) / 100, 2);
        var total = sub - discount;
        return (sub, discount, Math.Round(total * Settings.GstPercent / (100 + Settings.GstPercent), 2), total);
    }

    private Order NewOrder(string id, Guid userId, List<(Product Product, int Quantity)> lines, Coupon? coupon, string? billingState, DateTimeOffset at)
    {
        return new Order
        {
            Id = id, UserId = userId, Lines = lines, Total = Totals(lines.Sum(l => l.Product.Price * l.Quantity), coupon).Total,
            CouponCode = coupon?.Code, BillingState = billingState?.Trim(), CreatedAt = at,
        };
    }
}

public sealed class ShopSeed
{
    public ShopSettings Shop { get; set; } = new();
    public List<Product> Products { get; set; } = [];
    public List<OrderSeed> Orders { get; set; } = [];
}

public sealed class ShopSettings
{
    public string CurrencyCode { get; set; } = "INR";
    public string CurrencySymbol { get; set; } = "₹";
    public decimal GstPercent { get; set; }
    public string RazorpayKeyId { get; set; } = "";
    public string BusinessName { get; set; } = "";
    public List<Coupon> Coupons { get; set; } = [];
}

public sealed record Coupon(string Code, decimal PercentOff);

public sealed record OrderSeed(string Id, string UserEmail, int CreatedDaysAgo, bool Paid, List<OrderLineSeed> Items);

public sealed record OrderLineSeed(Guid ProductId, int Quantity);

/// <summary>The app's ProductListDto and ProductDetailDto in one (the list ignores the detail's fields).</summary>
public sealed class Product
{
    public Guid Id { get; set; }
    public int ShortId { get; set; }
    public short Type { get; set; } = 1;
    public string Name { get; set; } = "";
    public string? ShortDescription { get; set; }
    public string? Description { get; set; }
    public decimal RegularPrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal DisplayRegularPrice => RegularPrice;
    public decimal DisplaySalePrice => SalePrice;
    public string? CurrencyCode { get; set; }
    public string? CurrencySymbol { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsFeatured { get; set; }
    public bool IsCombo { get; set; }
    public bool IsWebinar { get; set; }
    public bool IsDigital { get; set; } = true;
    public bool RequiresShipping { get; set; }
    public double AverageRating { get; set; }
    public int ReviewCount { get; set; }
    public int SalesCount { get; set; }
    public string? PrimaryImageUrl { get; set; }
    public string? SellOnPlatforms { get; set; }
    public int ValidityDays { get; set; }
    public string? Language { get; set; }
    public string? Level { get; set; }
    /// <summary>The course a purchase gives access to.</summary>
    public string? CourseId { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public decimal Price => SalePrice > 0 ? SalePrice : RegularPrice;
}

public sealed class CartLine
{
    public Guid Id { get; set; }
    public Product Product { get; set; } = null!;
    public int Quantity { get; set; }
}

public sealed class Order
{
    public string Id { get; set; } = "";
    public Guid UserId { get; set; }
    public List<(Product Product, int Quantity)> Lines { get; set; } = [];
    public decimal Total { get; set; }
    public string? CouponCode { get; set; }
    public string? BillingState { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? RazorpayOrderId { get; set; }
    /// <summary>Set when the gateway has taken the money (POST /_test/orders/{id}/paid).</summary>
    public string? CapturedPaymentId { get; set; }
    public bool Paid { get; set; }
    public string? TransactionId { get; set; }
}
