/*
 * Displays a finished payment's result, filling labels from it with a dash or fallback text where
 * values are missing, while both buttons pop back to the navigation stack's root.
 */
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages;

public partial class OrderSuccessPage : ContentPage
{
    public OrderSuccessPage(PaymentResultDto result)
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);

        OrderIdLabel.Text = result.OrderId ?? "—";
        TxnLabel.Text = string.IsNullOrWhiteSpace(result.TransactionId) ? "—" : result.TransactionId;
        // A count of 3 shows "3 item(s)"; zero or less shows Confirmed.
        AccessLabel.Text = result.AccessesGranted > 0 ? $"{result.AccessesGranted} item(s)" : "Confirmed";

        // A blank message leaves the subtitle with its XAML-defined text.
        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            SubtitleLabel.Text = result.Message;
        }
    }

    private async void OnMyCoursesClicked(object? sender, EventArgs e)
    {
        await Navigation.PopToRootAsync();
    }

    private async void OnDoneClicked(object? sender, EventArgs e)
    {
        await Navigation.PopToRootAsync();
    }
}
