/*
 * Runs the checkout screen. On construction it loads the cart once to fill the price summary
 * labels. Pressing pay sends a checkout request, then creates a Razorpay order from the returned
 * order id, then pushes a payment web view with that order. Any failure along the way shows a
 * message through Fail.
 */
using WelriNix.Maui.Student.Services.Api;
using Microsoft.Maui.Graphics;

namespace WelriNix.Maui.Student.Pages;

public partial class CheckoutPage : ContentPage
{
    private readonly CartApiService _cart = new();
    private readonly PaymentApiService _payment = new();
    private CartDto? _cartData;

    public CheckoutPage()
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);
        // A constructor can't await, so loading runs in the background and the labels fill in when
        // the cart arrives.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var (ok, _, data) = await _cart.GetCartAsync();
        _cartData = data;
        // On failure or a null cart, the labels keep whatever text they already had.
        if (!ok || data == null)
            return;

        var sym = data.Symbol;
        // "0.##" drops trailing zeros: 12.50 shows as 12.5 and 12.00 as 12.
        SubTotalLabel.Text = $"{sym}{data.DisplaySubTotal:0.##}";
        DiscountLabel.Text = $"-{sym}{data.DisplayDiscountAmount:0.##}";
        TaxLabel.Text = $"{sym}{data.DisplayTaxAmount:0.##}";
        TotalLabel.Text = $"{sym}{data.DisplayTotal:0.##}";
    }

    private async void OnPayClicked(object? sender, EventArgs e)
    {
        ErrorLabel.IsVisible = false;
        PayButton.IsEnabled = false;
        PayButton.Text = "Processing…";

        try
        {
            var request = new CheckoutRequest
            {
                PaymentGateway = "Razorpay",
                BillingState = string.IsNullOrWhiteSpace(BillingStateEntry.Text) ? null : BillingStateEntry.Text.Trim(),
                CouponCode = string.IsNullOrWhiteSpace(CouponEntry.Text) ? null : CouponEntry.Text.Trim()
            };

            var (ok, error, order) = await _payment.CheckoutAsync(request);
            // A successful reply without an order id still counts as failure, because the Razorpay
            // step needs that id.
            if (!ok || order?.Id == null)
            {
                Fail(error ?? "Checkout failed.");
                return;
            }

            var (rok, rerr, rorder) = await _payment.CreateRazorpayOrderAsync(order.Id);
            if (!rok || rorder == null)
            {
                Fail(rerr ?? "Couldn't start payment.");
                return;
            }

            // Push the Razorpay-hosted checkout.
            await Navigation.PushAsync(new PaymentWebViewPage(rorder));
        }
        catch (Exception)
        {
            Fail("Something went wrong. Please try again.");
        }
        finally
        {
            // This finally block also runs after the early returns and after the push, so the
            // button is always restored.
            PayButton.IsEnabled = true;
            PayButton.Text = "Pay Now";
        }
    }

    private void Fail(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

    private async void OnBackClicked(object? sender, EventArgs e) => await Navigation.PopAsync();
}
