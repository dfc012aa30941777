/*
 * Runs the store and purchase flow: browsing, tabs, search and paging, product detail, cart
 * quantities, checkout and each outcome of the payment page, then purchase history. The payment
 * gateway is simulated in three steps: read the order id from the payment page's HTML, ask the
 * server's test endpoint to mark that order paid, and raise the web view's navigation to a result
 * URL. AtPayment can start from scratch or reuse a host already at checkout, so one test can run
 * several payment outcomes in a row.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Headless;
using WelriNix.Maui.Student.Pages;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

public class StoreTests
{
    /// <summary>
    /// Marks the order paid on the server and returns the ids and signature that the success URL
    /// needs.
    /// </summary>
    static JsonNode Paid(HeadlessHost h) => Driver.StandIn(HttpMethod.Post, $"_test/orders/{GatewayOrderId(h)}/paid")!;

    static HeadlessHost OpenStore()
    {
        var h = Driver.StartSignedIn();
        // The store has no visible nav item, so the section is requested directly.
        AppNavigation.RequestSection("store");
        h.UntilShows("Page 1 of 2");
        return h;
    }

    static HeadlessHost OpenProduct(string name)
    {
        var h = OpenStore();
        h.Type("SearchEntry", name);
        h.Tap("Search");
        // The results fit on one page, so waiting for the pager text to disappear confirms the
        // search was applied.
        h.Until(() => h.Screen().Contains(name) && !h.Screen().Contains("Page 1 of 2"), name);
        // Taps the first product's View button.
        h.Tap("View");
        h.UntilShows("Add to Cart");
        return h;
    }

    static void AddToCart(HeadlessHost h, string answer)
    {
        h.Tap("AddToCartButton");
        h.UntilShows("[alert] Added to cart");
        // Picks one of the alert's choices, which decides whether the cart opens or browsing
        // continues.
        h.Answer(answer);
    }

    static HeadlessHost AtPayment(HeadlessHost? h = null, string? coupon = null)
    {
        if (h is null)
        {
            h = OpenProduct("Physics: Mechanics");
            h.Tap("BuyNowButton");
            // Buy now opens the cart showing the product's price.
            h.Until(() => h.CurrentPage is CartPage && h.Screen().Contains("₹2799"), "the cart");
            h.Tap("CheckoutButton");
            h.UntilShows("TotalLabel <Label> ₹2799");
        }
        if (coupon is not null) h.Type("CouponEntry", coupon);
        h.Tap("PayButton");
        // A refused coupon keeps checkout open with its error label instead of opening the payment
        // page.
        h.Until(() => h.CurrentPage is PaymentWebViewPage || h.Find<Label>("ErrorLabel").IsVisible, "the payment page");
        return h;
    }

    static string GatewayOrderId(HeadlessHost h)
        => Regex.Match(((HtmlWebViewSource)h.Find<WebView>("PayWebView").Source).Html, "order_id: \"(order_\\w+)\"").Groups[1].Value;

    static void GatewayNavigates(HeadlessHost h, string url)
    {
        ((IWebViewController)h.Find<WebView>("PayWebView")).SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, null, url));
        // Settles the loop so the page finishes handling the URL before the asserts run.
        h.Loop.Settle();
    }

    static void BackToCheckout(HeadlessHost h)
    {
        // Dismisses the payment alert, after which the app returns to checkout.
        h.Answer("OK");
        h.Until(() => h.CurrentPage is CheckoutPage, "checkout");
    }

    [Fact]
    public void Browse_the_store_and_view_a_product()
    {
        var h = OpenStore();
        h.UntilShows("Foundations of Algebra");
        h.Tap("View");
        // ₹1999 against ₹2999 is 1000/2999 ≈ 33% off.
        h.UntilShows("Buy for 33% OFF");
        var screen = h.Screen();
        foreach (var text in new[] { "Beginner Friendly", "English", "33% off", "PriceLabel <Label> ₹1999", "StruckLabel <Label> ₹2999", "Incl. GST", "★ 4.6  (128 reviews)", "Validity: 365 Days" })
            Assert.Contains(text, screen);
    }

    [Fact]
    public void Store_tabs_search_and_pages_follow_the_catalogue()
    {
        var h = OpenStore();
        h.Tap("NextButton");
        h.UntilShows("Page 2 of 2");
        Assert.Contains("Board Exam Strategy Webinar", h.Screen());
        Assert.DoesNotContain("Foundations of Algebra", h.Screen());
        h.Tap("PrevButton");
        h.UntilShows("Foundations of Algebra");

        foreach (var (tab, shows, badge) in new[] { ("CombosTabBorder", "Science Combo", "Combo"), ("DemoTabBorder", "Algebra Demo Lecture", "Free"), ("WebinarsTabBorder", "Board Exam Strategy Webinar", "Webinar") })
        {
            h.Tap(tab);
            h.UntilShows(shows);
            Assert.NotNull(h.WithText(badge));
            Assert.DoesNotContain("Foundations of Algebra", h.Screen());
        }

        h.Type("SearchEntry", "no such course");
        h.Tap("Search");
        h.UntilShows("No webinars");
        h.Tap("CoursesTabBorder");
        h.UntilShows("Try another search or tab.");
        h.Type("SearchEntry", "ALGEBRA");
        h.Tap("Search");
        h.UntilShows("Algebra Demo Lecture");
        Assert.Contains("Foundations of Algebra", h.Screen());
        Assert.DoesNotContain("Calculus I", h.Screen());
        Assert.False(h.Find<Grid>("PagerBar").IsVisible);
    }

    [Fact]
    public void Offline_store_retries_and_a_withdrawn_product_is_not_available()
    {
        var h = OpenStore();
        h.Connectivity.NetworkAccess = NetworkAccess.None;
        h.Tap("CombosTabBorder");
        h.UntilShows("Couldn't load products. Please check your connection.");
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;
        h.Tap("Retry");
        h.UntilShows("Science Combo");

        // Opens by id a product the store doesn't list.
        h.CurrentPage.Navigation.PushAsync(new ProductDetailPage(Guid.Parse("821ad5f4-2a38-4bd0-ad39-6aa66ad8c619")));
        h.UntilShows("This product isn't available right now.");
    }

    [Fact]
    public void Add_to_cart_and_change_quantities()
    {
        var h = OpenProduct("Foundations of Algebra");
        AddToCart(h, "View cart");
        // Checks the arguments of the last dialog recorded.
        Assert.Contains("Cart has 1 item(s).", HeadlessHost.Describe(h.Dialogs[^1].Args));
        h.UntilShows("TotalLabel <Label> ₹1999");
        Assert.Contains("Your Cart  (1 item)", h.Screen());

        h.Tap("+");
        h.UntilShows("Your Cart  (2 items)");
        var screen = h.Screen();
        // Two at ₹1999 make ₹3998; the tax is already inside the total, which equals the subtotal.
        foreach (var text in new[] { "₹1999 each", "SubTotalLabel <Label> ₹3998", "DiscountLabel <Label> -₹0", "TaxLabel <Label> ₹609.86", "TotalLabel <Label> ₹3998" })
            Assert.Contains(text, screen);

        h.Tap("−");
        h.UntilShows("Your Cart  (1 item)");
        h.Tap("−");
        // Decreasing from one removes the line.
        h.UntilShows("Your cart is empty");
    }

    [Fact]
    public void Buy_now_adds_to_the_same_line_remove_empties_and_signed_out_is_refused()
    {
        var h = OpenProduct("Foundations of Algebra");
        AddToCart(h, "Keep browsing");
        Assert.IsType<ProductDetailPage>(h.CurrentPage);
        h.Tap("BuyNowButton");
        // Buy now adds to the existing cart line, raising its quantity to 2 instead of adding a
        // second line.
        h.UntilShows("Your Cart  (2 items)");
        h.Tap("Remove");
        h.UntilShows("Your cart is empty");

        h.Tap("Browse Store");
        h.Until(() => h.CurrentPage is ProductDetailPage, "the product");
        // Removing the stored token signs the user out for the cart call.
        h.SecureStorage.Remove(Driver.TokenKey);
        h.Tap("AddToCartButton");
        h.UntilShows("[alert] Cart: Please sign in to use the cart.");
    }

    [Fact]
    public void Checkout_and_pay_then_see_the_order()
    {
        var h = AtPayment();
        var paid = Paid(h);
        string Get(string name) => (string)paid[name]!;
        // The success URL carries the payment id, order id and signature from the paid order.
        GatewayNavigates(h, $"rzpresult://success?pid={Get("razorpayPaymentId")}&oid={Get("razorpayOrderId")}&sig={Get("razorpaySignature")}");
        h.Until(() => h.CurrentPage is OrderSuccessPage, "the order success page");
        var screen = h.Screen();
        foreach (var text in new[] { $"OrderIdLabel <Label> {Get("orderId")}", $"TxnLabel <Label> {Get("razorpayPaymentId")}", "AccessLabel <Label> 1 item(s)", "Your courses are ready in My Courses." })
            Assert.Contains(text, screen);

        h.Tap("Go to My Courses");
        h.UntilMain();
    }

    [Fact]
    public void Unpaid_forged_failed_and_cancelled_payments_go_back_to_checkout()
    {
        var h = AtPayment(coupon: "BOGUS");
        h.UntilShows("The coupon BOGUS isn't valid.");
        // Clears the coupon so the next attempts reach the payment page.
        h.Type("CouponEntry", "");

        AtPayment(h);
        // The order isn't marked paid, so the app reports the payment as not received.
        GatewayNavigates(h, $"rzpresult://success?pid=pay_x&oid={GatewayOrderId(h)}&sig=x");
        h.UntilShows("[alert] Payment: We haven't received this payment yet.");
        BackToCheckout(h);

        AtPayment(h);
        var paid = Paid(h);
        // The order is paid, but the signature doesn't verify.
        GatewayNavigates(h, $"rzpresult://success?pid={paid["razorpayPaymentId"]}&oid={GatewayOrderId(h)}&sig=forged");
        h.UntilShows("[alert] Payment: Payment verification failed: the signature doesn't match.");
        BackToCheckout(h);

        AtPayment(h);
        // The gateway's URL-encoded failure description is shown decoded in the alert.
        GatewayNavigates(h, "rzpresult://failed?desc=Card%20declined");
        h.UntilShows("[alert] Payment failed: Card declined");
        BackToCheckout(h);

        AtPayment(h);
        GatewayNavigates(h, "rzpresult://cancel");
        h.Until(() => h.CurrentPage is CheckoutPage, "checkout");
        // Cancelling returns to checkout without any alert.
        Assert.Empty(h.OpenDialogs);
    }

    [Fact]
    public void Purchase_history_lists_the_orders()
    {
        var h = Driver.StartSignedIn();
        h.Tap("PurchaseHistoryNavItem");
        h.UntilShows("Foundations of Algebra");
        var screen = h.Screen();
        Assert.Contains("₹1999", screen);
        Assert.Contains("Paid", screen);
        // The earlier order is 30 days old and printed in the same date format.
        Assert.Contains(DateTimeOffset.Now.AddDays(-30).ToString("dd MMM yyyy"), screen);
    }

    [Fact]
    public void Purchase_history_shows_empty_and_error_states()
    {
        // This account has no orders.
        var h = Driver.StartSignedIn("limit@example.com");
        h.Tap("PurchaseHistoryNavItem");
        h.UntilShows("No purchases yet");

        h = Driver.StartSignedIn();
        // A new signed-in app with the network cut shows the load error; the retry succeeds once
        // the network is back.
        h.Connectivity.NetworkAccess = NetworkAccess.None;
        h.Tap("PurchaseHistoryNavItem");
        h.UntilShows("Couldn't load your purchases.");
        h.Connectivity.NetworkAccess = NetworkAccess.Internet;
        h.Tap("Retry");
        h.UntilShows("Foundations of Algebra");
    }
}
