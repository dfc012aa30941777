/*
 * Loads the signed-in user's registered devices from the playback lease service and shows them in
 * a tab. Construction starts a load and a tap on retry starts another. Each load first shows
 * skeleton placeholders, then ends in exactly one of three states: an error view, an empty view or
 * a list of device cards built in code. ShowOnly is the single switch between the skeleton, error,
 * empty and list regions, so every exit path of a load calls it. Colors come from application
 * resources looked up by key.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class DevicesTab : ContentView
{
    /// <summary>
    /// Each tab owns its own service instance, and every load and retry goes through it.
    /// </summary>
    private readonly PlaybackLeaseService _leaseService = new();

    public DevicesTab()
    {
        InitializeComponent();
        // LoadAsync is not awaited, so the constructor returns while the fetch runs, and the view
        // appears with the skeleton already showing.
        LoadAsync();
    }

    /// <summary>
    /// Retry reruns the whole load, which resets the view to the skeleton before fetching again.
    /// </summary>
    private void OnRetryTapped(object sender, TappedEventArgs e) => LoadAsync();

    private async System.Threading.Tasks.Task LoadAsync()
    {
        ShowLoading();

        // A call counts as failed when ok is false or when data is null, even if ok is true.
        var (ok, error, data) = await _leaseService.GetMyDevicesAsync();
        if (!ok || data == null)
        {
            // Falls back to the fixed message when the service gives no error text.
            ErrorLabel.Text = error ?? "Couldn't load your devices.";
            ShowOnly(ErrorView);
            return;
        }

        // Only building the view is guarded here, after a successful fetch. A rendering exception
        // is logged and turned into the error view, so retry stays reachable.
        try
        {
            // Set before the empty check, so the count (e.g. "0 of 3 used") shows in the empty
            // state too.
            DeviceCountLabel.Text = $"{data.TotalRegistered} of {data.MaxDevices} used";

            // Clearing first keeps a retry from appending a second copy of every row.
            DeviceListContainer.Children.Clear();

            if (data.Devices.Count == 0)
            {
                ShowOnly(EmptyView);
                return;
            }

            foreach (var device in data.Devices)
                DeviceListContainer.Children.Add(BuildDeviceRow(device));

            // Passing null hides the error and empty views and shows the list.
            ShowOnly(null);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "DevicesTab.LoadAsync");
            ErrorLabel.Text = "Couldn't display your devices. Please try again.";
            ShowOnly(ErrorView);
        }
    }

    /// <summary>
    /// Builds one card as a two-column grid. The left column holds the name, an optional
    /// platform/version line, an optional last-active line and an optional lease badge. The right
    /// column holds a status badge.
    /// </summary>
    private View BuildDeviceRow(UserDeviceDto device)
    {
        var primaryText = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroInk"];
        var secondaryText = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroGray500"];

        var card = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Stroke = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroBorder"],
            StrokeThickness = 1,
            BackgroundColor = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroWhite"],
            Padding = new Thickness(16, 14),
            MinimumHeightRequest = 44
        };

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };

        // Left side: device info.
        var infoStack = new VerticalStackLayout { Spacing = 2 };

        var nameLabel = new Label
        {
            Text = string.IsNullOrWhiteSpace(device.DeviceName)
                ? "Unknown device"
                : device.DeviceName,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = primaryText
        };
        infoStack.Children.Add(nameLabel);

        // Platform · version · app version — collapsed into one line when
        // available. Missing fields simply omit their segment; if nothing
        // is available we skip the line entirely.
        var parts = new List<string>();
        // PlatformVersion is appended only when Platform is present. For example, Platform
        // "Android", PlatformVersion "14" and AppVersion "2.1" give "Android 14 · v2.1". A version
        // with no platform adds nothing.
        if (!string.IsNullOrWhiteSpace(device.Platform))
        {
            parts.Add(string.IsNullOrEmpty(device.PlatformVersion)
                ? device.Platform!
                : $"{device.Platform} {device.PlatformVersion}");
        }
        if (!string.IsNullOrWhiteSpace(device.AppVersion))
        {
            parts.Add($"v{device.AppVersion}");
        }

        if (parts.Count > 0)
        {
            infoStack.Children.Add(new Label
            {
                Text = string.Join(" · ", parts),
                FontSize = 12,
                TextColor = secondaryText
            });
        }

        // Matches only when the nullable timestamp has a value, so a device with no recorded
        // activity has no last-active line.
        if (device.LastActiveAt is { } lastActive)
        {
            infoStack.Children.Add(new Label
            {
                Text = $"Last active: {FormatRelativeTime(lastActive)}",
                FontSize = 11,
                TextColor = secondaryText
            });
        }

        // Active-lease indicator.
        if (device.HasActiveLease)
        {
            var leaseLabel = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Stroke = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroAmberBorder"],
                StrokeThickness = 1,
                BackgroundColor = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroAmberBg"],
                Padding = new Thickness(8, 4),
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 4, 0, 0)
            };
            leaseLabel.Content = new Label
            {
                Text = "Currently playing a course",
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroAmberText"]
            };
            infoStack.Children.Add(leaseLabel);
        }

        Grid.SetColumn(infoStack, 0);
        row.Children.Add(infoStack);

        // Right side: "Registered" or "This device" badge.
        View badge;
        // The two branches differ only in the label text.
        if (device.IsCurrentDevice)
        {
            badge = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                Stroke = Colors.Transparent,
                BackgroundColor = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroGray100"],
                Padding = new Thickness(8, 4),
                VerticalOptions = LayoutOptions.Center,
                Content = new Label
                {
                    Text = "This device",
                    FontSize = 11,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroGray500"]
                }
            };
        }
        else
        {
            badge = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                Stroke = Colors.Transparent,
                BackgroundColor = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroGray100"],
                Padding = new Thickness(8, 4),
                VerticalOptions = LayoutOptions.Center,
                Content = new Label
                {
                    Text = "Registered",
                    FontSize = 11,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroGray500"]
                }
            };
        }

        Grid.SetColumn(badge, 1);
        row.Children.Add(badge);

        card.Content = row;
        // The screen-reader text repeats the name, the badge text and the meta parts joined by
        // commas, e.g. "Pixel. This device. Android 14, v2.1". It leaves out last-active time and
        // lease state. With no parts, it ends in ". ".
        card.SetValue(SemanticProperties.DescriptionProperty,
            $"{(string.IsNullOrWhiteSpace(device.DeviceName) ? "Unknown device" : device.DeviceName)}. {(device.IsCurrentDevice ? "This device" : "Registered")}. {string.Join(", ", parts)}");
        return card;
    }

    /// <summary>
    /// Whole units are truncated, not rounded. For example, 90 minutes gives TotalHours 1.5, which
    /// prints "1 hour(s) ago". A timestamp in the future gives a negative elapsed time and prints
    /// "just now".
    /// </summary>
    private static string FormatRelativeTime(DateTimeOffset timestamp)
    {
        var elapsed = DateTimeOffset.Now - timestamp;
        if (elapsed.TotalMinutes < 1) return "just now";
        if (elapsed.TotalMinutes < 60) return $"{(int)elapsed.TotalMinutes} minute(s) ago";
        if (elapsed.TotalHours < 24) return $"{(int)elapsed.TotalHours} hour(s) ago";
        return $"{(int)elapsed.TotalDays} day(s) ago";
    }

    private void ShowLoading()
    {
        // The skeleton is rebuilt on every load, not kept from the last one.
        BuildSkeleton();
        SkeletonView.IsVisible = true;
        DeviceListContainer.IsVisible = false;
        ErrorView.IsVisible = false;
        EmptyView.IsVisible = false;
    }

    private void BuildSkeleton()
    {
        // Clearing first keeps repeated loads from stacking more than three placeholders.
        SkeletonView.Children.Clear();
        for (var i = 0; i < 3; i++)
        {
            SkeletonView.Children.Add(new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Stroke = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroBorder"],
                StrokeThickness = 1,
                BackgroundColor = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["WelsatroGray100"],
                HeightRequest = 78,
                Padding = new Thickness(0)
            });
        }
    }

    private void ShowOnly(View? extra)
    {
        SkeletonView.IsVisible = false;
        // These comparisons are by reference, so only the exact ErrorView or EmptyView instance
        // turns its region on.
        ErrorView.IsVisible = extra == ErrorView;
        EmptyView.IsVisible = extra == EmptyView;
        DeviceListContainer.IsVisible = extra == null;
    }
}
