/*
 * Builds the whole Support section as a view tree in code: InitializeComponent creates each
 * control, stores it in its field and nests them all under one ScrollView. Colours are read from
 * the Application resources by key, so a missing key throws while the view is being built. The
 * fields are null until InitializeComponent returns, and MemberNotNull lets the compiler treat
 * them as set after that.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls.Shapes;
using WelriNix.Maui.Student.Components;
using WelriNix.Maui.Student.Components.Shared;

namespace WelriNix.Maui.Student.Pages.Sections;

/// <summary>
/// The section's UI, built in code: there is no XAML. Tabs on top, the divider, then either the
/// new-ticket form or the My Tickets panel (SetTab switches them).
/// </summary>
public partial class SupportSection
{
    private Entry NameEntry, EmailEntry, PhoneEntry;
    private Picker CategoryPicker;
    private Editor MessageEditor;
    private Label MessageCounterLabel, AttachmentStatusLabel, SubmitButtonLabel, SuccessMessageLabel, StatusLabel,
        NewTicketTabLabel, MyTicketsTabLabel, MyTicketsEmpty, RefreshTicketsLabel;
    /// <summary>
    /// NewTicketTab, MyTicketsTab and RefreshTicketsButton are tappable Borders, each wired to its
    /// own tap handler through Tappable.
    /// </summary>
    private Border SuccessBanner, StatusBorder, NewTicketTab, MyTicketsTab, RefreshTicketsButton;
    private VerticalStackLayout MyTicketsPanel, TicketFormBlock, SupportRecaptchaSlot, MyTicketsList;
    private BoxView FormDivider;
    /// <summary>
    /// The clip's height is SupportRecaptchaCheckboxHeight while the bridge inside it asks for
    /// SupportRecaptchaChallengeHeight, and IsClippedToBounds means only the bridge's top part
    /// shows.
    /// </summary>
    private Grid SupportRecaptchaClip;
    private RecaptchaWebView SupportRecaptchaBridge;
    /// <summary>
    /// Created running but hidden, so making it visible is enough to show a spinning indicator.
    /// </summary>
    private ActivityIndicator MyTicketsLoading;

    /// <summary>
    /// Creates every named element and assigns its field; StyleId carries the name, as x:Name would.
    /// The form starts on the New Ticket tab; banners, the reCAPTCHA slot and the My Tickets panel
    /// start hidden.
    /// </summary>
    [MemberNotNull(nameof(NameEntry), nameof(EmailEntry), nameof(PhoneEntry), nameof(CategoryPicker), nameof(MessageEditor),
        nameof(MessageCounterLabel), nameof(AttachmentStatusLabel), nameof(SubmitButtonLabel), nameof(SuccessMessageLabel),
        nameof(StatusLabel), nameof(NewTicketTabLabel), nameof(MyTicketsTabLabel), nameof(MyTicketsEmpty),
        nameof(RefreshTicketsLabel), nameof(SuccessBanner), nameof(StatusBorder), nameof(NewTicketTab), nameof(MyTicketsTab),
        nameof(RefreshTicketsButton), nameof(MyTicketsPanel), nameof(TicketFormBlock), nameof(SupportRecaptchaSlot),
        nameof(MyTicketsList), nameof(FormDivider), nameof(SupportRecaptchaClip), nameof(SupportRecaptchaBridge),
        nameof(MyTicketsLoading))]
    private void InitializeComponent()
    {
        static Color C(string key) => (Color)Application.Current!.Resources[key];
        static T Named<T>(T element, string name) where T : Element { element.StyleId = name; return element; }
        static Label Text(string text, double size, string color, bool bold = false) => new()
        {
            Text = text, FontSize = size, TextColor = C(color), FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None
        };
        static Border Box(View content, string bg, string stroke, Thickness padding) => new()
        {
            StrokeShape = new RoundRectangle { CornerRadius = 8 }, StrokeThickness = 1,
            Stroke = C(stroke), BackgroundColor = C(bg), Padding = padding, Content = content
        };
        static Border Tappable(Border border, EventHandler<TappedEventArgs> handler)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += handler;
            border.GestureRecognizers.Add(tap);
            return border;
        }
        // A caption above its input, the input in the shared 8-radius border.
        static View Field(string caption, View input) => new VerticalStackLayout
        {
            Spacing = 6, Children = { Text(caption, 12, "WelsatroGray500"), Box(input, "WelsatroWhite", "WelsatroBorder", new Thickness(12, 6)) }
        };

        // Tabs
        NewTicketTabLabel = Named(Text("New Ticket", 13, "WelsatroWhite", true), "NewTicketTabLabel");
        NewTicketTab = Named(Tappable(Box(NewTicketTabLabel, "WelsatroGold", "WelsatroBorder", new Thickness(18, 10)), OnNewTicketTabTapped), "NewTicketTab");
        MyTicketsTabLabel = Named(Text("My Tickets", 13, "WelsatroInk", true), "MyTicketsTabLabel");
        MyTicketsTab = Named(Tappable(Box(MyTicketsTabLabel, "WelsatroWhite", "WelsatroBorder", new Thickness(18, 10)), OnMyTicketsTabTapped), "MyTicketsTab");
        FormDivider = Named(new BoxView { HeightRequest = 1, Color = C("WelsatroBorder") }, "FormDivider");

        // New ticket form
        SuccessMessageLabel = Named(Text("", 13, "WelsatroGreenText"), "SuccessMessageLabel");
        SuccessBanner = Named(Box(SuccessMessageLabel, "WelsatroGreenBg", "WelsatroGreenBorder", new Thickness(14, 10)), "SuccessBanner");
        SuccessBanner.IsVisible = false;
        NameEntry = Named(new Entry { Placeholder = "Your name", TextColor = C("WelsatroInk") }, "NameEntry");
        EmailEntry = Named(new Entry { Placeholder = "you@example.com", Keyboard = Keyboard.Email, TextColor = C("WelsatroInk") }, "EmailEntry");
        PhoneEntry = Named(new Entry { Placeholder = "Phone (optional)", Keyboard = Keyboard.Telephone, TextColor = C("WelsatroInk") }, "PhoneEntry");
        CategoryPicker = Named(new Picker { Title = "Select a category", TextColor = C("WelsatroInk") }, "CategoryPicker");
        MessageEditor = Named(new Editor { Placeholder = "Describe your issue (at least 20 characters)", HeightRequest = 140, TextColor = C("WelsatroInk") }, "MessageEditor");
        MessageCounterLabel = Named(Text($"0 / {MaxMessageLength}", 11, "WelsatroGray500"), "MessageCounterLabel");
        MessageCounterLabel.HorizontalOptions = LayoutOptions.End;

        AttachmentStatusLabel = Named(Text("", 12, "WelsatroInk", true), "AttachmentStatusLabel");
        AttachmentStatusLabel.IsVisible = false;
        var dropzone = Tappable(Box(new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                new UploadIcon { HorizontalOptions = LayoutOptions.Center },
                Text("Tap to attach a file (PNG, JPG, PDF, DOC — max 3 MB)", 12, "WelsatroGray500"),
                AttachmentStatusLabel,
            }
        }, "WelsatroGray100", "WelsatroBorder", new Thickness(16)), OnAttachmentDropzoneTapped);
        dropzone.StyleId = "AttachmentDropzone";

        SupportRecaptchaBridge = Named(new RecaptchaWebView
        {
            HeightRequest = SupportRecaptchaChallengeHeight, WidthRequest = 320, HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start, BackgroundColor = Colors.Transparent
        }, "SupportRecaptchaBridge");
        SupportRecaptchaClip = Named(new Grid { HeightRequest = SupportRecaptchaCheckboxHeight, IsClippedToBounds = true, Children = { SupportRecaptchaBridge } }, "SupportRecaptchaClip");
        SupportRecaptchaSlot = Named(new VerticalStackLayout { IsVisible = false, Children = { SupportRecaptchaClip } }, "SupportRecaptchaSlot");

        StatusLabel = Named(Text("", 13, "WelsatroRedText"), "StatusLabel");
        StatusBorder = Named(Box(StatusLabel, "WelsatroRedBg", "WelsatroRedBorder", new Thickness(14, 10)), "StatusBorder");
        StatusBorder.IsVisible = false;
        SubmitButtonLabel = Named(Text("SUBMIT TICKET", 14, "WelsatroWhite", true), "SubmitButtonLabel");
        SubmitButtonLabel.HorizontalOptions = LayoutOptions.Center;
        var submitButton = Tappable(Box(SubmitButtonLabel, "WelsatroGold", "WelsatroGold", new Thickness(20, 12)), OnSubmitTapped);
        submitButton.StyleId = "SubmitButton";

        TicketFormBlock = Named(new VerticalStackLayout
        {
            Spacing = 16,
            Children =
            {
                SuccessBanner,
                Field("Name *", NameEntry),
                Field("Email *", EmailEntry),
                Field("Phone", PhoneEntry),
                Field("Category *", CategoryPicker),
                Field("Message *", MessageEditor),
                MessageCounterLabel,
                dropzone,
                SupportRecaptchaSlot,
                StatusBorder,
                submitButton,
            }
        }, "TicketFormBlock");

        // My tickets
        RefreshTicketsLabel = Named(Text("Refresh", 12, "WelsatroInk", true), "RefreshTicketsLabel");
        RefreshTicketsButton = Named(Tappable(Box(RefreshTicketsLabel, "WelsatroWhite", "WelsatroBorder", new Thickness(14, 8)), OnRefreshTicketsTapped), "RefreshTicketsButton");
        RefreshTicketsButton.HorizontalOptions = LayoutOptions.End;
        var ticketsHeader = new Grid { Children = { Text("My Tickets", 16, "WelsatroInk", true), RefreshTicketsButton } };
        MyTicketsLoading = Named(new ActivityIndicator { IsRunning = true, IsVisible = false, Color = C("WelsatroGold") }, "MyTicketsLoading");
        MyTicketsEmpty = Named(Text("", 13, "WelsatroGray500"), "MyTicketsEmpty");
        MyTicketsEmpty.IsVisible = false;
        MyTicketsList = Named(new VerticalStackLayout { Spacing = 10 }, "MyTicketsList");
        MyTicketsPanel = Named(new VerticalStackLayout
        {
            Spacing = 14, IsVisible = false, Children = { ticketsHeader, MyTicketsLoading, MyTicketsEmpty, MyTicketsList }
        }, "MyTicketsPanel");

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(24),
                Spacing = 18,
                Children =
                {
                    Text("Support", 22, "WelsatroInk", true),
                    new HorizontalStackLayout { Spacing = 10, Children = { NewTicketTab, MyTicketsTab } },
                    FormDivider,
                    TicketFormBlock,
                    MyTicketsPanel,
                }
            }
        };
    }
}
