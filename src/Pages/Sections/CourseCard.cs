/*
 * Builds a tappable card for one course access record, filling named controls from the markup:
 * thumbnail or colored placeholder, status badge, validity, certificate, device restriction,
 * action buttons and an accessibility description. The constructor stores the record and two
 * callbacks, then runs the Apply steps in order; ApplySemantics must come last because it reads
 * the status text, validity text and restriction badge that earlier steps set. Card taps and
 * button clicks hand the stored record to either the activate or the view callback. Colors are
 * looked up by key in the application's resources.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Components.Shared;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class CourseCard : ContentView
{
    /// <summary>
    /// One key is picked per course by hashing the course id, or the title when the id is blank.
    /// </summary>
    private static readonly string[] PlaceholderColorKeys =
    [
        "WelsatroPlaceholder1", "WelsatroPlaceholder2", "WelsatroPlaceholder3",
        "WelsatroPlaceholder4", "WelsatroPlaceholder5",
    ];

    /// <summary>
    /// The record and both callbacks are fixed at construction; every handler passes this same
    /// record back.
    /// </summary>
    private readonly UserCourseAccessDto _course;
    private readonly Action<UserCourseAccessDto> _onActivate;
    private readonly Action<UserCourseAccessDto> _onView;

    public CourseCard(
        UserCourseAccessDto course,
        Action<UserCourseAccessDto> onActivate,
        Action<UserCourseAccessDto> onView)
    {
        // Must run before any named control below is touched, since it creates them.
        InitializeComponent();

        _course = course;
        _onActivate = onActivate;
        _onView = onView;

        // The fallback title also feeds the placeholder color key and the accessibility
        // description.
        var title = string.IsNullOrWhiteSpace(course.CourseTitle)
            ? "Untitled course"
            : course.CourseTitle;

        TitleLabel.Text = title;

        // Keep the thumbnail area at 16:9 whenever its width changes.
        ThumbnailContainer.SizeChanged += (_, _) =>
        {
            // Width is zero or negative before the first layout pass, so nothing is set until
            // there is a real width.
            if (ThumbnailContainer.Width > 0)
            {
                // A width of 320 gives a target height of 180.
                var desired = ThumbnailContainer.Width * 9.0 / 16.0;
                // Setting the height raises SizeChanged again; the half-unit tolerance lets that
                // second call do nothing instead of resetting the value repeatedly.
                if (Math.Abs(ThumbnailContainer.HeightRequest - desired) > 0.5)
                    ThumbnailContainer.HeightRequest = desired;
            }
        };

        ApplyThumbnail(course, title);
        ApplyStatusBadge(course);
        ApplyValidity(course);
        ApplyCertificate(course);
        ApplyRestriction(course);
        ApplyActionButtons(course);
        ApplySemantics(course, title);
    }

    private void ApplyActionButtons(UserCourseAccessDto course)
    {
        // Buttons appear only for not-activated and active courses; a device restriction hides
        // both, and expired, suspended, revoked or unknown courses get no button or instruction.
        var bucket = CoursesApiService.Bucket(course);
        var (restricted, _) = CoursesSection.GetDeviceRestriction(course);
        if (restricted) return;

        if (bucket == CourseBucket.NotActivated)
        {
            ActivateButton.IsVisible = true;
            InstructionLabel.Text = "Activate first — “View Course” appears once it's unlocked.";
            InstructionLabel.IsVisible = true;
            return;
        }

        if (bucket == CourseBucket.Active)
        {
            ViewCourseButton.IsVisible = true;
            InstructionLabel.Text = "Opens this course’s lessons.";
            InstructionLabel.IsVisible = true;
        }
    }

    private void ApplyRestriction(UserCourseAccessDto course)
    {
        var (restricted, _) = CoursesSection.GetDeviceRestriction(course);
        RestrictedBadge.IsVisible = restricted;
    }

    private void ApplyThumbnail(UserCourseAccessDto course, string title)
    {
        var thumbnail = course.CourseThumbnail;
        if (!string.IsNullOrWhiteSpace(thumbnail))
        {
            ThumbnailImage.Source = thumbnail;
            ThumbnailImage.IsVisible = true;
            PlaceholderThumbnail.IsVisible = false;
            return;
        }

        // Fallback: placeholder color picked from the course key, with the title on top
        var key = !string.IsNullOrWhiteSpace(course.CourseId) ? course.CourseId! : title;
        // String hashes in .NET vary between process runs, so the color is stable only within one
        // run; a hash of 7 gives 7 % 5 = 2, the third key.
        var colorKey = PlaceholderColorKeys[Math.Abs(key.GetHashCode()) % PlaceholderColorKeys.Length];
        PlaceholderThumbnail.BackgroundColor = (Color)Application.Current!.Resources[colorKey];
        PlaceholderNameLabel.Text = title;

        PlaceholderThumbnail.IsVisible = true;
        ThumbnailImage.IsVisible = false;
    }

    private void ApplyStatusBadge(UserCourseAccessDto course)
    {
        // The three red states share colors and differ only in label; any other bucket falls back
        // to gray "Unknown".
        var (bgKey, borderKey, textKey, label) = CoursesApiService.Bucket(course) switch
        {
            CourseBucket.Active       => ("WelsatroGreenBg",  "WelsatroGreenBorder",  "WelsatroGreenText",  "Active"),
            CourseBucket.NotActivated => ("WelsatroAmberBg",  "WelsatroAmberBorder",  "WelsatroAmberText",  "Not Activated"),
            CourseBucket.Expired      => ("WelsatroRedBg",    "WelsatroRedBorder",    "WelsatroRedText",    "Expired"),
            CourseBucket.Suspended    => ("WelsatroRedBg",    "WelsatroRedBorder",    "WelsatroRedText",    "Suspended"),
            CourseBucket.Revoked      => ("WelsatroRedBg",    "WelsatroRedBorder",    "WelsatroRedText",    "Revoked"),
            _                         => ("WelsatroGray100",  "WelsatroBorder",       "WelsatroGray500",    "Unknown"),
        };

        StatusBadge.BackgroundColor = (Color)Application.Current!.Resources[bgKey];
        StatusBadge.Stroke          = (Color)Application.Current!.Resources[borderKey];
        StatusLabel.TextColor       = (Color)Application.Current!.Resources[textKey];
        StatusLabel.Text            = label;
    }

    private void ApplyValidity(UserCourseAccessDto course)
    {
        // A non-blank ValidityType wins; otherwise IsLifetime picks between the two fixed words.
        ValidityTypeLabel.Text = string.IsNullOrWhiteSpace(course.ValidityType)
            ? (course.IsLifetime ? "Lifetime" : "Limited")
            : course.ValidityType;

        // Given the fallback above, the text is never blank, so the badge ends up visible.
        ValidityTypeBadge.IsVisible = !string.IsNullOrWhiteSpace(ValidityTypeLabel.Text);

        // Patterns are tried top to bottom: lifetime first, then an explicit end date, then the
        // grant date plus a positive day count (granted, plus 30 days, shows the date 30 days
        // later), else a dash.
        ValidityDateLabel.Text = course switch
        {
            { IsLifetime: true }                          => "Lifetime access",
            { ValidUntil: { } until }                     => $"Valid until {until:dd MMM yyyy}",
            { GrantedAt: { } grantedAt, ValidityDays: > 0 } days
                                                          => $"Valid until {grantedAt.AddDays(days.ValidityDays!.Value):dd MMM yyyy}",
            _                                             => "—",
        };
    }

    private void ApplyCertificate(UserCourseAccessDto course)
    {
        if (course.EnableCertificate)
        {
            CertificateIcon.IsVisible = true;
            CertificateLabel.Text = "Certificate available";
            CertificateLabel.TextColor = (Color)Application.Current!.Resources["WelsatroGreenText"];
        }
        else
        {
            CertificateIcon.IsVisible = false;
            CertificateLabel.Text = "No certificate";
            CertificateLabel.TextColor = (Color)Application.Current!.Resources["WelsatroGray500"];
        }
    }

    /// <summary>
    /// The animation is started without awaiting it; only a not-activated course goes to the
    /// activate callback, and every other bucket goes to view.
    /// </summary>
    private void OnCardTapped(object? sender, TappedEventArgs e)
    {
        AnimatePress();
        if (CoursesApiService.Bucket(_course) == CourseBucket.NotActivated)
            _onActivate(_course);
        else
            _onView(_course);
    }

    /// <summary>
    /// Shrinks to 98% and back over 160 ms; if an await throws, the catch resets the scale so the
    /// card does not stay shrunk.
    /// </summary>
    private async void AnimatePress()
    {
        try
        {
            await CardBorder.ScaleToAsync(0.98, 70, Easing.CubicOut);
            await CardBorder.ScaleToAsync(1.00, 90, Easing.CubicOut);
        }
        catch
        {
            CardBorder.Scale = 1.0;
        }
    }

    private void ApplySemantics(UserCourseAccessDto course, string title)
    {
        var parts = new List<string>
        {
            title,
            StatusLabel.Text ?? string.Empty,
        };

        // The dash placeholder carries no meaning when read aloud, so it is left out.
        if (!string.IsNullOrWhiteSpace(ValidityDateLabel.Text) && ValidityDateLabel.Text != "—")
            parts.Add(ValidityDateLabel.Text);

        if (RestrictedBadge.IsVisible)
            parts.Add("Not available on this device");

        // Blank entries are dropped before joining, giving for example "Intro. Active. Lifetime
        // access".
        SemanticProperties.SetDescription(CardBorder, string.Join(". ", parts.Where(p => !string.IsNullOrWhiteSpace(p))));
    }

    /// <summary>
    /// Buttons call the callbacks directly; which one can be clicked is decided by the visibility
    /// set in ApplyActionButtons.
    /// </summary>
    private void OnActivateClicked(object? sender, EventArgs e) => _onActivate(_course);
    private void OnViewClicked(object? sender, EventArgs e) => _onView(_course);
}
