/*
 * Builds the personal-information settings card entirely in code, with no XAML.
 * InitializeComponent creates each input, nests it in rounded borders and grids, wires the cancel
 * and save taps, and then stores the views in fields for the rest of the class. Colours are looked
 * up by resource key once, when each view is built.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Components.Shared;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class SettingsProfileTab : ContentView
{
    // The named elements InitializeComponent assigns; there is no XAML to generate them.
    private Border CardBorder, StatusBorder, CancelButton, SaveButton;
    private Label SectionTitleLabel, EmailHelperLabel, PhoneHelperLabel, BioCounterLabel, StatusLabel, SaveButtonLabel;
    private Entry FullNameEntry, EmailEntry, PhoneEntry;
    private Grid EmailPhoneGrid, DobGenderGrid, ActionsGrid;
    private VerticalStackLayout EmailField, PhoneField, DobField, GenderField;
    /// <summary>
    /// The email icon starts visible, while the phone icon starts hidden.
    /// </summary>
    private SuccessCheckIcon EmailVerifiedIcon, PhoneVerifiedIcon;
    private DatePicker BirthDatePicker;
    private Picker GenderPicker;
    private Editor BioEditor;

    /// <summary>
    /// These attributes tell nullable analysis that every listed field has been assigned by the
    /// time this method returns.
    /// </summary>
    [MemberNotNull(nameof(CardBorder))]
    [MemberNotNull(nameof(SectionTitleLabel))]
    [MemberNotNull(nameof(FullNameEntry))]
    [MemberNotNull(nameof(EmailPhoneGrid))]
    [MemberNotNull(nameof(EmailField))]
    [MemberNotNull(nameof(EmailEntry))]
    [MemberNotNull(nameof(EmailVerifiedIcon))]
    [MemberNotNull(nameof(EmailHelperLabel))]
    [MemberNotNull(nameof(PhoneField))]
    [MemberNotNull(nameof(PhoneEntry))]
    [MemberNotNull(nameof(PhoneVerifiedIcon))]
    [MemberNotNull(nameof(PhoneHelperLabel))]
    [MemberNotNull(nameof(DobGenderGrid))]
    [MemberNotNull(nameof(DobField))]
    [MemberNotNull(nameof(BirthDatePicker))]
    [MemberNotNull(nameof(GenderField))]
    [MemberNotNull(nameof(GenderPicker))]
    [MemberNotNull(nameof(BioCounterLabel))]
    [MemberNotNull(nameof(BioEditor))]
    [MemberNotNull(nameof(StatusBorder))]
    [MemberNotNull(nameof(StatusLabel))]
    [MemberNotNull(nameof(ActionsGrid))]
    [MemberNotNull(nameof(CancelButton))]
    [MemberNotNull(nameof(SaveButton))]
    [MemberNotNull(nameof(SaveButtonLabel))]
    private void InitializeComponent()
    {
        var verticalStackLayout = new VerticalStackLayout();

        var cardBorder = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            StrokeThickness = 1,
            Padding = new Thickness(28)
        };
        cardBorder.SetValue(Border.StrokeProperty, Resource("WelsatroBorder"));
        cardBorder.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroWhite"));

        // Section title
        var sectionTitleLabel = new Label
        {
            Text = "Personal Information",
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 20)
        };
        sectionTitleLabel.SetValue(Label.TextColorProperty, Resource("WelsatroInk"));
        verticalStackLayout.Children.Add(sectionTitleLabel);

        // Full name
        verticalStackLayout.Children.Add(CreateFieldLabel("Full Name"));

        var fullNameEntryBorder = CreateInputBorder("WelsatroWhite", new Thickness(14, 10));
        fullNameEntryBorder.Margin = new Thickness(0, 0, 0, 18);
        fullNameEntryBorder.MinimumHeightRequest = 48;
        var fullNameEntry = new Entry
        {
            BackgroundColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Center
        };
        fullNameEntry.SetValue(Entry.TextColorProperty, Resource("WelsatroInk"));
        SemanticProperties.SetDescription(fullNameEntry, "Full name");
        fullNameEntryBorder.Content = fullNameEntry;
        verticalStackLayout.Children.Add(fullNameEntryBorder);

        // Email and phone
        var emailPhoneGrid = new Grid
        {
            ColumnSpacing = 16,
            RowSpacing = 18,
            Margin = new Thickness(0, 0, 0, 18)
        };

        var emailField = new VerticalStackLayout();
        emailField.Children.Add(CreateFieldLabel("Email"));

        var emailBorder = CreateInputBorder("WelsatroGray100", new Thickness(14, 10));
        emailBorder.MinimumHeightRequest = 48;
        var emailInner = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8
        };
        var emailEntry = new Entry
        {
            IsReadOnly = true,
            BackgroundColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(emailEntry, 0);
        emailEntry.SetValue(Entry.TextColorProperty, Resource("WelsatroGray500"));
        SemanticProperties.SetDescription(emailEntry, "Email address, read only");
        emailInner.Children.Add(emailEntry);
        var emailVerifiedIcon = new SuccessCheckIcon
        {
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(emailVerifiedIcon, 1);
        emailInner.Children.Add(emailVerifiedIcon);
        emailBorder.Content = emailInner;
        emailField.Children.Add(emailBorder);

        var emailHelperLabel = new Label
        {
            Text = "Email can't be changed here",
            FontSize = 11,
            Margin = new Thickness(0, 5, 0, 0)
        };
        emailHelperLabel.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        emailField.Children.Add(emailHelperLabel);
        emailPhoneGrid.Children.Add(emailField);

        var phoneField = new VerticalStackLayout();
        phoneField.Children.Add(CreateFieldLabel("Phone Number"));

        var phoneBorder = CreateInputBorder("WelsatroWhite", new Thickness(14, 10));
        phoneBorder.MinimumHeightRequest = 48;
        var phoneInner = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8
        };
        var phoneEntry = new Entry
        {
            Keyboard = Keyboard.Telephone,
            BackgroundColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(phoneEntry, 0);
        phoneEntry.SetValue(Entry.TextColorProperty, Resource("WelsatroInk"));
        SemanticProperties.SetDescription(phoneEntry, "Phone number");
        phoneInner.Children.Add(phoneEntry);
        var phoneVerifiedIcon = new SuccessCheckIcon
        {
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        Grid.SetColumn(phoneVerifiedIcon, 1);
        phoneInner.Children.Add(phoneVerifiedIcon);
        phoneBorder.Content = phoneInner;
        phoneField.Children.Add(phoneBorder);

        var phoneHelperLabel = new Label
        {
            FontSize = 11,
            Margin = new Thickness(0, 5, 0, 0)
        };
        phoneHelperLabel.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        phoneField.Children.Add(phoneHelperLabel);
        emailPhoneGrid.Children.Add(phoneField);
        verticalStackLayout.Children.Add(emailPhoneGrid);

        // Date of birth and gender
        var dobGenderGrid = new Grid
        {
            ColumnSpacing = 16,
            RowSpacing = 18,
            Margin = new Thickness(0, 0, 0, 18)
        };

        var dobField = new VerticalStackLayout();
        dobField.Children.Add(CreateFieldLabel("Date of Birth"));

        var dobBorder = CreateInputBorder("WelsatroWhite", new Thickness(14, 10));
        dobBorder.MinimumHeightRequest = 48;
        var datePicker = new DatePicker
        {
            Format = "dd-MM-yyyy",
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.Transparent
        };
        datePicker.SetValue(DatePicker.TextColorProperty, Resource("WelsatroInk"));
        SemanticProperties.SetDescription(datePicker, "Date of birth");
        dobBorder.Content = datePicker;
        dobField.Children.Add(dobBorder);
        dobGenderGrid.Children.Add(dobField);

        var genderField = new VerticalStackLayout();
        genderField.Children.Add(CreateFieldLabel("Gender"));

        var genderBorder = CreateInputBorder("WelsatroWhite", new Thickness(14, 4));
        genderBorder.MinimumHeightRequest = 48;
        var genderPicker = new Picker
        {
            Title = "Select Gender",
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.Transparent
        };
        genderPicker.SetValue(Picker.TextColorProperty, Resource("WelsatroInk"));
        genderPicker.SetValue(Picker.TitleColorProperty, Resource("WelsatroGray500"));
        SemanticProperties.SetDescription(genderPicker, "Gender");
        genderBorder.Content = genderPicker;
        genderField.Children.Add(genderBorder);
        dobGenderGrid.Children.Add(genderField);
        verticalStackLayout.Children.Add(dobGenderGrid);

        // Bio
        var bioCounterGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            Margin = new Thickness(0, 0, 0, 6)
        };
        var bioLabel = new Label
        {
            Text = "Bio",
            FontSize = 12
        };
        Grid.SetColumn(bioLabel, 0);
        bioLabel.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        bioCounterGrid.Children.Add(bioLabel);
        var bioCounterLabel = new Label
        {
            Text = $"0/{BioMaxLength}",
            FontSize = 11
        };
        Grid.SetColumn(bioCounterLabel, 1);
        bioCounterLabel.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        bioCounterGrid.Children.Add(bioCounterLabel);
        verticalStackLayout.Children.Add(bioCounterGrid);

        var bioBorder = CreateInputBorder("WelsatroWhite", new Thickness(14, 10));
        var bioEditor = new Editor
        {
            HeightRequest = 100,
            AutoSize = EditorAutoSizeOption.TextChanges,
            BackgroundColor = Colors.Transparent
        };
        bioEditor.SetValue(Editor.TextColorProperty, Resource("WelsatroInk"));
        SemanticProperties.SetDescription(bioEditor, "Short bio");
        bioBorder.Content = bioEditor;
        verticalStackLayout.Children.Add(bioBorder);

        var bioHelper = new Label
        {
            Text = "Brief description about yourself (max 200 characters)",
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0)
        };
        bioHelper.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        verticalStackLayout.Children.Add(bioHelper);

        // Status message
        var statusBorder = new Border
        {
            IsVisible = false,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(12, 10),
            Margin = new Thickness(0, 16, 0, 0)
        };
        statusBorder.SetValue(VisualElement.BackgroundColorProperty, Resource("WelsatroAmberBg"));
        statusBorder.SetValue(Border.StrokeProperty, Resource("WelsatroAmberBorder"));
        var statusLabel = new Label
        {
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap
        };
        statusLabel.SetValue(Label.TextColorProperty, Resource("WelsatroAmberText"));
        statusBorder.Content = statusLabel;
        verticalStackLayout.Children.Add(statusBorder);

        // Actions
        var actionsGrid = new Grid
        {
            ColumnSpacing = 12,
            RowSpacing = 10,
            Margin = new Thickness(0, 24, 0, 0)
        };

        var cancelButton = CreateInputBorder("WelsatroGray100", new Thickness(20, 13));
        cancelButton.MinimumHeightRequest = 46;
        var cancelTap = new TapGestureRecognizer();
        cancelTap.Tapped += OnCancelTapped;
        cancelButton.GestureRecognizers.Add(cancelTap);

        var cancelGroup = new VisualStateGroup { Name = "CommonStates" };
        var cancelNormal = new VisualState { Name = "Normal" };
        var cancelNormalSetter = new Setter
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = Resource("WelsatroGray100")
        };
        cancelNormal.Setters.Add(cancelNormalSetter);
        cancelGroup.States.Add(cancelNormal);
        var cancelPointer = new VisualState { Name = "PointerOver" };
        var cancelPointerSetter = new Setter
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = Resource("WelsatroNavHover")
        };
        cancelPointer.Setters.Add(cancelPointerSetter);
        cancelGroup.States.Add(cancelPointer);
        VisualStateManager.GetVisualStateGroups(cancelButton).Add(cancelGroup);

        var cancelLabel = new Label
        {
            Text = "Cancel",
            FontAttributes = FontAttributes.Bold,
            FontSize = 13,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        cancelLabel.SetValue(Label.TextColorProperty, Resource("WelsatroInk"));
        cancelButton.Content = cancelLabel;
        actionsGrid.Children.Add(cancelButton);

        var saveButton = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Stroke = Brush.Transparent,
            Padding = new Thickness(20, 13),
            MinimumHeightRequest = 46
        };
        var linearGradientBrush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0)
        };
        var goldLightStop = new GradientStop { Offset = 0 };
        goldLightStop.SetValue(GradientStop.ColorProperty, Resource("WelsatroGoldLight"));
        linearGradientBrush.GradientStops.Add(goldLightStop);
        var goldDarkStop = new GradientStop { Offset = 1 };
        goldDarkStop.SetValue(GradientStop.ColorProperty, Resource("WelsatroGoldDark"));
        linearGradientBrush.GradientStops.Add(goldDarkStop);
        saveButton.Background = linearGradientBrush;

        var saveTap = new TapGestureRecognizer();
        saveTap.Tapped += OnSaveChangeTapped;
        saveButton.GestureRecognizers.Add(saveTap);

        var saveStates = new VisualStateGroup { Name = "CommonStates" };
        var saveVisual = new VisualState { Name = "Normal" };
        var saveNormalSetter = new Setter
        {
            Property = VisualElement.OpacityProperty,
            Value = 1d
        };
        saveVisual.Setters.Add(saveNormalSetter);
        saveStates.States.Add(saveVisual);
        var savePointerVisual = new VisualState { Name = "PointerOver" };
        var savePointerSetter = new Setter
        {
            Property = VisualElement.OpacityProperty,
            Value = 0.9
        };
        savePointerVisual.Setters.Add(savePointerSetter);
        saveStates.States.Add(savePointerVisual);
        VisualStateManager.GetVisualStateGroups(saveButton).Add(saveStates);

        var saveLabel = new Label
        {
            Text = "Save Change",
            FontAttributes = FontAttributes.Bold,
            FontSize = 13,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        saveLabel.SetValue(Label.TextColorProperty, Resource("WelsatroWhite"));
        saveButton.Content = saveLabel;
        actionsGrid.Children.Add(saveButton);
        verticalStackLayout.Children.Add(actionsGrid);

        cardBorder.Content = verticalStackLayout;
        Content = cardBorder;

        CardBorder = cardBorder;
        SectionTitleLabel = sectionTitleLabel;
        FullNameEntry = fullNameEntry;
        EmailPhoneGrid = emailPhoneGrid;
        EmailField = emailField;
        EmailEntry = emailEntry;
        EmailVerifiedIcon = emailVerifiedIcon;
        EmailHelperLabel = emailHelperLabel;
        PhoneField = phoneField;
        PhoneEntry = phoneEntry;
        PhoneVerifiedIcon = phoneVerifiedIcon;
        PhoneHelperLabel = phoneHelperLabel;
        DobGenderGrid = dobGenderGrid;
        DobField = dobField;
        BirthDatePicker = datePicker;
        GenderField = genderField;
        GenderPicker = genderPicker;
        BioCounterLabel = bioCounterLabel;
        BioEditor = bioEditor;
        StatusBorder = statusBorder;
        StatusLabel = statusLabel;
        ActionsGrid = actionsGrid;
        CancelButton = cancelButton;
        SaveButton = saveButton;
        SaveButtonLabel = saveLabel;
    }

    private static Label CreateFieldLabel(string text)
    {
        var label = new Label
        {
            Text = text,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // Every field caption shares this grey text and 6-unit bottom gap.
        label.SetValue(Label.TextColorProperty, Resource("WelsatroGray500"));
        return label;
    }

    /// <summary>
    /// Shared look for inputs and the cancel button: 8-radius rounded border with the WelsatroBorder
    /// stroke.
    /// </summary>
    private static Border CreateInputBorder(string backgroundKey, Thickness padding)
    {
        var border = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            StrokeThickness = 1,
            Padding = padding
        };
        border.SetValue(Border.StrokeProperty, Resource("WelsatroBorder"));
        // The background key varies by caller, for example "WelsatroGray100" for the read-only
        // email box and the cancel button.
        border.SetValue(VisualElement.BackgroundColorProperty, Resource(backgroundKey));
        return border;
    }

    /// <summary>
    /// Returns null when there is no current application or the key is absent. Because `?.` yields
    /// a null bool and `null == true` is false, that null is what SetValue then applies.
    /// </summary>
    private static object? Resource(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true ? value : null;
}
