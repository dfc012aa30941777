/*
 * Drives the student app's support section headlessly, with xUnit tests that each sign in through
 * Driver, open the support section, then tap, type and wait on named controls and visible text.
 * PickNext writes a temporary file and queues it on the recorder, so it has to be called before
 * the AttachmentDropzone tap that should receive it. Fill sets the category and message, which
 * submitting needs. The tests cover picking on Android, submitting then listing and previewing a
 * ticket, field validation, refusals by file size and by file type, reCAPTCHA gating, and the
 * offline ticket list with an image preview.
 */
using System.Text.RegularExpressions;
using Headless;
using WelriNix.Maui.Student.Components;
using WelriNix.Maui.Student.Pages.Sections;
using Xunit;

namespace WelriNix.Maui.Student.Tests;

public class SupportTests
{
    const string Message = "The quiz page freezes when I press Submit.";

    /// <summary>
    /// The before hook goes to StartSignedIn, so platform or endpoint setup applies before sign-in.
    /// The wait for SupportSection in SectionHost lets callers use its controls right away.
    /// </summary>
    static HeadlessHost OpenSupport(Action<HeadlessHost>? before = null)
    {
        var h = Driver.StartSignedIn(before: before);
        h.Tap("SupportNavItem");
        h.Until(() => h.Find<ContentView>("SectionHost").Content is SupportSection, "the support section");
        return h;
    }

    static void PickNext(HeadlessHost h, string name, int size, string type = "application/pdf")
    {
        // Each call makes its own temp subdirectory, so the same file name reused across tests
        // never collides.
        var path = Path.Combine(Directory.CreateTempSubdirectory("support-").FullName, name);
        // The content is a PDF header plus size zero bytes, so the length is size + 9. For 3 *
        // 1024 * 1024 that gives 3,145,737 bytes, just past 3 MB.
        File.WriteAllBytes(path, [.. "%PDF-1.4\n"u8, .. new byte[size]]);
        // This only arms the next pick, and the following dropzone tap is what consumes it.
        h.Recorder.NextFile = new FileResult(path, type);
    }

    static void Fill(HeadlessHost h, string message = Message)
    {
        h.Type("CategoryPicker", "Technical Issue");
        h.Type("MessageEditor", message);
    }

    [Fact]
    public void An_attachment_can_be_picked_on_Android()
    {
        var h = OpenSupport(o => o.DeviceInfo.Platform = DevicePlatform.Android);
        PickNext(h, "quiz-freeze.pdf", 2048);
        h.Tap("AttachmentDropzone");
        h.UntilShows("Selected: quiz-freeze.pdf");
    }

    [Fact]
    public void New_ticket_with_an_attachment_is_submitted_then_listed_and_previewed()
    {
        var h = OpenSupport();
        h.Tap("MyTicketsTab");
        h.UntilShows("Cleared the stuck playback lease; videos play again.");
        h.Tap("NewTicketTab");
        // With no config asking for reCAPTCHA, the bridge stays hidden on the new-ticket form.
        Assert.False(HeadlessHost.IsShown(h.Find<RecaptchaWebView>("SupportRecaptchaBridge")));
        Assert.Equal("Asha Verma", h.Find<Entry>("NameEntry").Text);
        Assert.Equal(Driver.StudentEmail, h.Find<Entry>("EmailEntry").Text);
        Fill(h);
        h.UntilShows($"{Message.Length} / 1000");
        PickNext(h, "quiz-freeze.pdf", 2048);
        h.Tap("AttachmentDropzone");
        h.UntilShows("Selected: quiz-freeze.pdf");

        h.Tap("SubmitButton");
        h.UntilShows("has been submitted!");
        // Group 1 is empty when the confirmation text doesn't match, which is what Assert.NotEmpty
        // catches.
        var number = Regex.Match(h.Screen(), @"Your ticket (TKT-\d+) has been submitted! We'll get back to you within 24 hours\.").Groups[1].Value;
        Assert.NotEmpty(number);

        h.Tap("MyTicketsTab");
        h.UntilShows("#" + number);
        h.Tap(h.WithText("quiz-freeze.pdf")!);
        h.Until(() => h.CurrentPage is AttachmentPreviewPage, "the attachment preview");
        h.UntilShows("Opening document…");
    }

    [Fact]
    public void Submit_needs_every_field_and_20_trimmed_characters_and_the_message_stops_at_1000()
    {
        var h = OpenSupport();
        // Only the message is set and the category is left empty, so the required-fields error
        // appears before any length check.
        h.Type("MessageEditor", Message);
        h.Tap("SubmitButton");
        h.UntilShows("Please fill in all required fields.");

        // Untrimmed, this is 3 + 14 + 3 = 20 characters, but trimmed it is 14, so it fails the
        // 20-character minimum.
        Fill(h, "   too short here   ");
        h.Tap("SubmitButton");
        h.UntilShows("Please describe your issue in at least 20 characters.");

        // 1005 characters are typed, the editor keeps 1000, and the counter reads 1000 / 1000.
        h.Type("MessageEditor", new string('x', 1005));
        h.UntilShows("1000 / 1000");
        Assert.Equal(1000, h.Find<Editor>("MessageEditor").Text.Length);
    }

    [Fact]
    public void Attachment_over_3_MB_is_refused_and_an_upload_the_server_refuses_stops_the_ticket()
    {
        var h = OpenSupport();
        Fill(h);
        PickNext(h, "scan.pdf", 3 * 1024 * 1024);
        h.Tap("AttachmentDropzone");
        h.UntilShows("That file is over 3 MB — please choose a smaller one.");
        Assert.DoesNotContain("Selected:", h.Screen());

        // A small text file passes the size check when picked, so the refusal comes only at
        // submit, and no ticket is created.
        PickNext(h, "notes.txt", 100, "text/plain");
        h.Tap("AttachmentDropzone");
        h.UntilShows("Selected: notes.txt");
        h.Tap("SubmitButton");
        h.UntilShows("Only images, PDF and Word documents can be attached.");
        Assert.DoesNotContain("has been submitted", h.Screen());
    }

    [Fact]
    public void Recaptcha_asked_for_by_the_config_blocks_submit_until_the_widget_has_a_token()
    {
        // Stubbing this POST endpoint before sign-in makes the config ask for reCAPTCHA, so the
        // bridge becomes visible.
        var h = OpenSupport(_ => Driver.StandIn(HttpMethod.Post, "_test/recaptcha/contact-form/true"));
        h.Until(() => HeadlessHost.IsShown(h.Find<RecaptchaWebView>("SupportRecaptchaBridge")), "the reCAPTCHA widget");
        Fill(h);
        h.Tap("SubmitButton");
        h.UntilShows("Please complete the verification check above before submitting.");

        // Only scripts that ask for welsatroRecaptchaToken get a token back. Every other evaluated
        // script returns null.
        h.EvaluateJavaScript = js => js.Contains("welsatroRecaptchaToken") ? "token-from-the-widget" : null;
        // Lets queued work run so the token can be read before Submit is tried again.
        h.Loop.Pump(1500);
        h.Tap("SubmitButton");
        h.UntilShows("has been submitted!");
    }

    [Fact]
    public void My_tickets_offline_says_so_then_refresh_lists_them_and_an_image_opens_in_the_preview()
    {
        var h = OpenSupport();
        h.Connectivity.NetworkAccess = NetworkAccess.None;
        h.Tap("MyTicketsTab");
        h.UntilShows("You're offline. Your tickets are available when you're connected.");

        h.Connectivity.NetworkAccess = NetworkAccess.Internet;
        h.Tap("RefreshTicketsButton");
        h.UntilShows("Cleared the stuck playback lease; videos play again.");
        Assert.Contains("Resolved", Screen.VisibleTexts(h));

        h.Tap(h.WithText("player-error.png")!);
        h.Until(() => h.CurrentPage is AttachmentPreviewPage, "the attachment preview");
        // Single throws unless the preview shows exactly one Image.
        var image = ((IVisualTreeElement)h.CurrentPage).GetVisualTreeDescendants().OfType<Image>().Single();
        Assert.EndsWith("/player-error.png", ((UriImageSource)image.Source).Uri.AbsoluteUri);
        h.Tap(h.WithText("✕")!);
        h.UntilMain("the support section again");
    }
}
