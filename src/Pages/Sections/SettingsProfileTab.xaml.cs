/*
 * A profile settings tab that fills its fields from an optional authenticated user, rearranges
 * them by width and sends edits to a profile API. The constructor wires the controls and calls
 * LoadFromUser, which copies the user's values into them. Size changes pick a LayoutSize and
 * rebuild the grids only when that size class changes. Saving builds an UpdateProfileRequest from
 * the controls, awaits the API, copies the returned values back into the shared user object,
 * reloads the fields and shows a status banner. Cancel reloads from the user, discarding unsaved
 * edits.
 */
using WelriNix.Maui.Student.Components;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class SettingsProfileTab : ContentView
{
    /// <summary>
    /// Order matters: a picker index is used directly as the gender value sent to and read from the
    /// API, so 1 means "Female".
    /// </summary>
    private static readonly string[] GenderOptions = ["Male", "Female", "Non-binary", "Prefer not to say"];
    /// <summary>
    /// Used as the editor's MaxLength, as the counter's denominator and as the point where the
    /// counter turns amber.
    /// </summary>
    private const int BioMaxLength = 200;

    /// <summary>
    /// Null when the parameterless constructor is used; the fields then load empty and a successful
    /// save is not written back anywhere.
    /// </summary>
    private readonly AuthenticatedUser? _user;
    private readonly ProfileApiService _api = new();
    private LayoutSize _size = LayoutSize.Expanded;
    private bool _isSaving;
    /// <summary>
    /// Makes the first non-zero width apply the field layout even when its size equals the default
    /// Expanded.
    /// </summary>
    private bool _metricsApplied;
    /// <summary>
    /// Separates a real birth date from the picker's default, so a save sends null unless the user
    /// picked a date or one was loaded.
    /// </summary>
    private bool _birthDateChosen;

    public SettingsProfileTab() : this(null)
    {
    }

    public SettingsProfileTab(AuthenticatedUser? user)
    {
        InitializeComponent();
        _user = user;

        GenderPicker.ItemsSource = GenderOptions;
        BioEditor.MaxLength = BioMaxLength;
        BioEditor.TextChanged += (_, _) => UpdateBioCounter();
        BirthDatePicker.DateSelected += (_, _) => _birthDateChosen = true;
        SizeChanged += OnTabSizeChanged;

        LoadFromUser();
    }

    private void OnTabSizeChanged(object? sender, EventArgs e)
    {
        // Width can still be zero or negative before the view is measured, so nothing is laid out
        // until a real width arrives.
        if (Width <= 0) return;
        var size = ResponsiveLayout.For(Width);
        // On the first real size event with an Expanded result, size equals _size but
        // _metricsApplied is still false, so changed is true and the grids get built.
        var changed = size != _size || !_metricsApplied;
        _size = size;
        ApplyResponsiveMetrics();
        if (changed) ApplyFieldLayout();
    }

    private void ApplyResponsiveMetrics()
    {
        _metricsApplied = true;
        CardBorder.Padding = new Thickness(_size == LayoutSize.Compact ? 18 : 28);
        SectionTitleLabel.FontSize = _size == LayoutSize.Compact ? 17 : 18;
    }

    private void ApplyFieldLayout()
    {
        var compact = _size == LayoutSize.Compact;
        LayoutFieldPair(EmailPhoneGrid, EmailField, PhoneField, compact);
        LayoutFieldPair(DobGenderGrid, DobField, GenderField, compact);

        // Definitions are cleared before re-adding so repeated switches between sizes don't pile
        // up extra rows or columns.
        ActionsGrid.ColumnDefinitions.Clear();
        ActionsGrid.RowDefinitions.Clear();
        if (compact)
        {
            ActionsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            ActionsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            ActionsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(SaveButton, 0);
            Grid.SetRow(SaveButton, 0);
            Grid.SetColumn(CancelButton, 0);
            Grid.SetRow(CancelButton, 1);
            SaveButton.HorizontalOptions = LayoutOptions.Fill;
            CancelButton.HorizontalOptions = LayoutOptions.Fill;
        }
        else
        {
            // The leading Star column takes the spare width, pushing Cancel and Save to the right
            // edge.
            ActionsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            ActionsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            ActionsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            ActionsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(CancelButton, 1);
            Grid.SetRow(CancelButton, 0);
            Grid.SetColumn(SaveButton, 2);
            Grid.SetRow(SaveButton, 0);
            SaveButton.HorizontalOptions = LayoutOptions.End;
            CancelButton.HorizontalOptions = LayoutOptions.End;
        }
    }

    /// <summary>
    /// Stacked puts the two views in one column on separate rows; otherwise they share one row in
    /// two equal Star columns.
    /// </summary>
    private static void LayoutFieldPair(Grid grid, View first, View second, bool stacked)
    {
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        if (stacked)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(first, 0);
            Grid.SetRow(first, 0);
            Grid.SetColumn(second, 0);
            Grid.SetRow(second, 1);
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(first, 0);
            Grid.SetRow(first, 0);
            Grid.SetColumn(second, 1);
            Grid.SetRow(second, 0);
        }
    }

    private void UpdateBioCounter()
    {
        // Null text counts as zero; for example 200 characters shows "200/200" in amber, 199 shows
        // gray.
        var length = BioEditor.Text?.Length ?? 0;
        BioCounterLabel.Text = $"{length}/{BioMaxLength}";
        BioCounterLabel.TextColor = length >= BioMaxLength
            ? (Color)Application.Current!.Resources["WelsatroAmberText"]
            : (Color)Application.Current!.Resources["WelsatroGray500"];
    }

    private void LoadFromUser()
    {
        FullNameEntry.Text = _user?.FullName;
        EmailEntry.Text = _user?.Email;
        PhoneEntry.Text = _user?.PhoneNumber;

        var emailVerified = _user?.EmailConfirmed == true;
        var phoneVerified = _user?.PhoneNumberConfirmed == true;
        EmailVerifiedIcon.IsVisible = emailVerified;
        PhoneVerifiedIcon.IsVisible = phoneVerified;
        EmailHelperLabel.Text = emailVerified ? "Verified · can't be changed here" : "Not verified · can't be changed here";
        PhoneHelperLabel.Text = phoneVerified ? "Verified" : "Not verified yet";
        PhoneHelperLabel.TextColor = phoneVerified
            ? (Color)Application.Current!.Resources["WelsatroGreenText"]
            : (Color)Application.Current!.Resources["WelsatroGray500"];

        // With no birth date the picker keeps whatever date it had, but the flag below stays false
        // so a save ignores it.
        if (_user?.BirthDate is { } birthDate)
            BirthDatePicker.Date = birthDate.Date;
        // Set after assigning Date because that assignment can raise DateSelected, whose handler
        // would otherwise mark the date as chosen.
        _birthDateChosen = _user?.BirthDate != null;

        // Out-of-range or missing values leave the current selection unchanged.
        if (_user?.Gender is { } gender && gender >= 0 && gender < GenderOptions.Length)
            GenderPicker.SelectedIndex = _user.Gender!.Value;

        BioEditor.Text = _user?.Bio;
        UpdateBioCounter();
        HideStatus();
    }

    private void OnCancelTapped(object? sender, TappedEventArgs e)
    {
        LoadFromUser();
    }

    private async void OnSaveChangeTapped(object? sender, TappedEventArgs e)
    {
        // The handler is async void, so this flag is what stops a second tap from starting an
        // overlapping save.
        if (_isSaving) return;

        HideStatus();
        _isSaving = true;
        SaveButtonLabel.Text = "Saving…";

        try
        {
            // Blank text becomes null and other text is trimmed; an unselected picker (-1) sends a
            // null gender. Email is not part of the request.
            var request = new UpdateProfileRequest
            {
                FullName = string.IsNullOrWhiteSpace(FullNameEntry.Text) ? null : FullNameEntry.Text.Trim(),
                PhoneNumber = string.IsNullOrWhiteSpace(PhoneEntry.Text) ? null : PhoneEntry.Text.Trim(),
                Gender = GenderPicker.SelectedIndex < 0 ? null : GenderPicker.SelectedIndex,
                BirthDate = _birthDateChosen && BirthDatePicker.Date is { } date ? new DateTimeOffset(date) : null,
                Bio = string.IsNullOrWhiteSpace(BioEditor.Text) ? null : BioEditor.Text.Trim()
            };

            var (success, message, updated) = await _api.UpdateProfileAsync(request);

            // Email is not copied, only its confirmed flag; LoadFromUser then hides the status,
            // which is why ShowStatus runs afterwards.
            if (success && updated != null && _user != null)
            {
                _user.FullName = updated.FullName;
                _user.PhoneNumber = updated.PhoneNumber;
                _user.Gender = updated.Gender;
                _user.BirthDate = updated.BirthDate;
                _user.Bio = updated.Bio;
                _user.EmailConfirmed = updated.EmailConfirmed;
                _user.PhoneNumberConfirmed = updated.PhoneNumberConfirmed;
                LoadFromUser();
            }

            // A message from the API takes precedence; the fixed texts are used only when it
            // returns none.
            ShowStatus(message ?? (success ? "Your changes have been saved." : "Couldn't save changes. Please try again."), isError: !success);
        }
        finally
        {
            // Runs even if the API call throws, so the button label and guard are always restored.
            _isSaving = false;
            SaveButtonLabel.Text = "Save Change";
        }
    }

    private void ShowStatus(string message, bool isError)
    {
        var resources = Application.Current!.Resources;
        StatusLabel.Text = message;
        // One flag picks the amber or green resource set for the text, background and stroke
        // together.
        StatusLabel.TextColor = (Color)resources[isError ? "WelsatroAmberText" : "WelsatroGreenText"];
        StatusBorder.BackgroundColor = (Color)resources[isError ? "WelsatroAmberBg" : "WelsatroGreenBg"];
        StatusBorder.Stroke = (Color)resources[isError ? "WelsatroAmberBorder" : "WelsatroGreenBorder"];
        StatusBorder.IsVisible = true;
    }

    private void HideStatus()
    {
        StatusBorder.IsVisible = false;
    }
}
