/*
 * Builds the whole Immich settings screen in code rather than markup. The screen is a vertical
 * stack of a header card, two rows of side-by-side cards and a status banner, wrapped in a
 * vertical-only scroll viewer. Class-based styles are registered on the control first, and the
 * small factory helpers tag controls with those class names, so the class strings must match
 * exactly. Every value, flag and command is a binding path resolved against the DataContext, so
 * this code holds no state of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
namespace VelveVik.Immich.Plugin.Views;

public partial class ImmichConfigView : UserControl
{
    /// <summary>
    /// Registers the shared class styles on this control so every descendant carrying a matching
    /// class picks them up, then assembles the four sections top to bottom.
    /// </summary>
    private void BuildLayout()
    {
        // Each border style pulls its brushes by resource key at runtime, so cards follow theme
        // changes without being rebuilt.
        Styles.Add(CreateBorderStyle("heroCard", "LayerFillColorDefaultBrush", "AccentFillColorDefaultBrush", new CornerRadius(20), new Thickness(22)));
        Styles.Add(CreateBorderStyle("card", "CardBackgroundFillColorDefaultBrush", "CardStrokeColorDefaultBrush", new CornerRadius(14), new Thickness(18)));
        // A radius of 999 is far larger than any pill's height, so the corners round as far as the
        // border's size allows; the padding is 10 horizontally and 4 vertically.
        Styles.Add(CreateBorderStyle("pill", "ControlFillColorSecondaryBrush", "ControlStrokeColorDefaultBrush", new CornerRadius(999), new Thickness(10, 4)));
        Styles.Add(CreateBorderStyle("statusBanner", "LayerFillColorDefaultBrush", "CardStrokeColorDefaultBrush", new CornerRadius(12), new Thickness(14)));
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("sectionTitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 16d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("fieldLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
            }
        });
        // Helper text is small, wrapped and drawn in the secondary text brush, looked up
        // dynamically like the border brushes.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("helper"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextFillColorSecondaryBrush"))
            }
        });

        var root = new StackPanel { Spacing = 18 };
        root.Children.Add(CreateHero());
        root.Children.Add(CreateConnectionRow());
        root.Children.Add(CreateDestinationRow());
        root.Children.Add(CreateStatusBanner());

        // Horizontal scrolling is disabled so the content is measured to the available width; this
        // lets wrapping text blocks and star columns fit instead of growing sideways.
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = root
        };
    }

    /// <summary>
    /// Produces a Border style keyed on one class name with a fixed one-unit stroke; only the
    /// brushes, corner radius and padding vary between callers.
    /// </summary>
    private static Style CreateBorderStyle(string className, string backgroundKey, string borderBrushKey, CornerRadius cornerRadius, Thickness padding)
    {
        return new Style(x => x.OfType<Border>().Class(className))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension(backgroundKey)),
                new Setter(Border.CornerRadiusProperty, cornerRadius),
                new Setter(Decorator.PaddingProperty, padding),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension(borderBrushKey)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1))
            }
        };
    }

    /// <summary>
    /// The header card is a 2x3 grid: title and description on the left, feature pills on the
    /// right, then the two summaries and the busy bar each spanning both columns.
    /// </summary>
    private static Border CreateHero()
    {
        var description = new TextBlock
        {
            Text = "An album-first Immich destination built around API keys, duplicate-aware uploads, and native shared-link creation instead of generic file storage semantics.",
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 640
        };
        // The description has no helper class, so it keeps the default font size and only takes
        // the secondary brush from this call.
        BindSecondaryForeground(description);

        var titleStack = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Immich Native Plugin", FontSize = 24, FontWeight = FontWeight.Bold },
                description
            }
        };
        Grid.SetRow(titleStack, 0);
        Grid.SetColumn(titleStack, 0);

        // The pills hug the right edge, and their column is Auto, so they take only the width of
        // the widest pill.
        var pills = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                CreatePill("Native API"),
                CreatePill("Duplicate Check"),
                CreatePill("Albums + Shares")
            }
        };
        Grid.SetRow(pills, 0);
        Grid.SetColumn(pills, 1);

        // Two equal star columns split the summary row evenly, whatever the length of each bound
        // text.
        var summary = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 12,
            Children =
            {
                CreateSummary(0, "Connection", "ConnectionSummary"),
                CreateSummary(1, "Capabilities", "CapabilitySummary")
            }
        };
        Grid.SetRow(summary, 1);
        Grid.SetColumnSpan(summary, 2);

        var progress = new ProgressBar { Height = 6, IsIndeterminate = true };
        Grid.SetRow(progress, 2);
        Grid.SetColumnSpan(progress, 2);
        // The bar only spins while IsBusy is true; when it is false the bar is hidden and its Auto
        // row collapses.
        progress[!Visual.IsVisibleProperty] = new Binding("IsBusy");

        // Star then Auto means the title stack gets whatever width the pill column leaves over.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 18,
            RowSpacing = 14,
            Children = { titleStack, pills, summary, progress }
        };

        var hero = new Border { Child = grid };
        hero.Classes.Add("heroCard");
        return hero;
    }

    /// <summary>
    /// Builds a titled, wrapped text value bound to the given path and places it in the caller's
    /// grid column, so the caller only supplies the column index.
    /// </summary>
    private static StackPanel CreateSummary(int column, string title, string path)
    {
        var value = new TextBlock { TextWrapping = TextWrapping.Wrap };
        value[!TextBlock.TextProperty] = new Binding(path);
        BindSecondaryForeground(value);

        var stack = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold },
                value
            }
        };
        Grid.SetColumn(stack, column);
        return stack;
    }

    /// <summary>
    /// Left card collects connection input and actions; right card shows read-only server details
    /// and capability flags, both in equal-width columns.
    /// </summary>
    private static Grid CreateConnectionRow()
    {
        var authMode = new ComboBox();
        authMode[!ItemsControl.ItemsSourceProperty] = new Binding("AuthModes");
        // The auth mode is exchanged as an index into AuthModes, so the order of that list and the
        // index the bound property expects must agree.
        authMode[!SelectingItemsControl.SelectedIndexProperty] = new Binding("SelectedAuthModeIndex");

        var apiKeyPanel = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                CreateField("API Key Name", CreateTextBox("ApiKeyName", "ZalviDex Uploads")),
                CreateField("API Key *", CreateTextBox("ApiKey", "Stored securely in the secret store", true))
            }
        };
        // The key fields and the bootstrap fields have separate visibility flags, so which panel
        // shows, or whether both do, rests entirely on IsApiKeyMode and IsBootstrapMode.
        apiKeyPanel[!Visual.IsVisibleProperty] = new Binding("IsApiKeyMode");

        var bootstrapPanel = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                CreateField("Immich Email *", CreateTextBox("Email", "name@example.com")),
                CreateField("Immich Password *", CreateTextBox("Password", "Used once to mint a scoped API key", true)),
                CreateText("Bootstrap mode signs in once, creates a scoped API key with the required uploader permissions, stores only the API key, and clears the password field.", "helper")
            }
        };
        bootstrapPanel[!Visual.IsVisibleProperty] = new Binding("IsBootstrapMode");

        var verifyButton = CreateButton("Verify Connection", "VerifyConnectionCommand");
        verifyButton.Classes.Add("accent");
        Grid.SetColumn(verifyButton, 0);

        var createKeyButton = CreateButton("Create Scoped API Key", "CreateApiKeyCommand");
        // Besides its command, this button's enabled state is bound directly to CanCreateApiKey.
        createKeyButton[!InputElement.IsEnabledProperty] = new Binding("CanCreateApiKey");
        Grid.SetColumn(createKeyButton, 1);

        var openServerButton = CreateButton("Open Server", "OpenServerCommand");
        // A StackPanel stretches its children across its width by default; left alignment keeps
        // this button sized to its label.
        openServerButton.HorizontalAlignment = HorizontalAlignment.Left;

        // The card lists its children top to bottom in argument order beneath the numbered
        // heading.
        var connectCard = CreateCard(0, "1. Connect To Immich",
            CreateField("Server URL *",
                CreateTextBox("ServerUrl", "https://photos.example.com or https://photos.example.com/api"),
                CreateText("The plugin accepts a base URL or an /api URL and normalizes it to the correct Immich server root.", "helper")),
            CreateField("Authentication", authMode),
            apiKeyPanel,
            bootstrapPanel,
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 12,
                Children = { verifyButton, createKeyButton }
            },
            openServerButton);

        // Every flag gets a fixed 150 by 36 cell and the panel wraps to new lines; for example, in
        // about 320 units of width, two cells fit per line, so the five flags take three lines.
        var capabilities = new WrapPanel
        {
            ItemWidth = 150,
            ItemHeight = 36,
            Children =
            {
                CreateFlagCheckBox("Password login", "SupportsPasswordLogin"),
                CreateFlagCheckBox("OAuth", "SupportsOAuth"),
                CreateFlagCheckBox("Search", "SupportsSearch"),
                CreateFlagCheckBox("Duplicate detection", "SupportsDuplicateDetection"),
                CreateFlagCheckBox("Sidecar support", "SupportsSidecar")
            }
        };

        var capabilityBanner = new Border
        {
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "Detected capability flags", FontWeight = FontWeight.SemiBold },
                    capabilities
                }
            }
        };
        capabilityBanner.Classes.Add("statusBanner");

        // Server details use read-only boxes, so the text can be selected and copied but not
        // edited.
        var profileCard = CreateCard(1, "2. Server Profile",
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 12,
                Children =
                {
                    InColumn(CreateField("User Name", CreateReadOnlyTextBox("UserName")), 0),
                    InColumn(CreateField("User Email", CreateReadOnlyTextBox("UserEmail")), 1)
                }
            },
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 12,
                Children =
                {
                    InColumn(CreateField("User ID", CreateReadOnlyTextBox("UserId")), 0),
                    InColumn(CreateField("Version", CreateReadOnlyTextBox("ServerVersion")), 1)
                }
            },
            CreateField("External Domain", CreateReadOnlyTextBox("ExternalDomain")),
            capabilityBanner);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 18,
            Children = { connectCard, profileCard }
        };
    }

    /// <summary>
    /// Left card sets where uploads land; right card sets how shared links are made, again as two
    /// equal columns.
    /// </summary>
    private static Grid CreateDestinationRow()
    {
        var albumPicker = new ComboBox();
        albumPicker[!ItemsControl.ItemsSourceProperty] = new Binding("Albums");
        // Unlike the mode pickers, the album picker binds the selected object itself rather than
        // an index.
        albumPicker[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedAlbum");

        var albumPickerField = CreateField("Album Picker",
            albumPicker,
            CreateText("Load albums from Immich to target an existing destination, or leave this empty and rely on auto-create.", "helper"));
        // The picker, the name field and the auto-create box all hang on IsAlbumOptionsEnabled, so
        // one flag turns the album options on and off together.
        albumPickerField[!InputElement.IsEnabledProperty] = new Binding("IsAlbumOptionsEnabled");

        var albumNameField = CreateField("Album Name",
            CreateTextBox("AlbumName", "VelveVik Uploads"),
            CreateText("Used for album creation and supports VelveVik pattern variables if you want dated or project-based upload buckets.", "helper"));
        albumNameField[!InputElement.IsEnabledProperty] = new Binding("IsAlbumOptionsEnabled");

        var autoCreate = CreateCheckBox("Create the album automatically if it does not exist", "AutoCreateAlbum");
        autoCreate[!InputElement.IsEnabledProperty] = new Binding("IsAlbumOptionsEnabled");

        var refreshButton = CreateButton("Refresh Albums", "RefreshAlbumsCommand");
        refreshButton[!InputElement.IsEnabledProperty] = new Binding("CanRefreshAlbums");
        Grid.SetColumn(refreshButton, 0);

        // Centred vertically so the hint lines up with the refresh button in the Auto,* grid,
        // where the button takes its own width and the hint fills the rest.
        var refreshHint = CreateText("Immich is album-oriented, so the explorer uses albums as folders rather than generic remote paths.", "helper");
        refreshHint.VerticalAlignment = VerticalAlignment.Center;
        refreshHint.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(refreshHint, 1);

        var destinationCard = CreateCard(0, "3. Upload Destination",
            CreateCheckBox("Run duplicate check before upload", "CheckDuplicatesBeforeUpload"),
            CreateCheckBox("Add uploaded assets to an album", "AddToAlbum"),
            albumPickerField,
            albumNameField,
            autoCreate,
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12,
                Children = { refreshButton, refreshHint }
            });

        var shareMode = new ComboBox();
        shareMode[!ItemsControl.ItemsSourceProperty] = new Binding("ShareModes");
        // Share modes, like auth modes, are exchanged as an index into ShareModes.
        shareMode[!SelectingItemsControl.SelectedIndexProperty] = new Binding("SelectedShareModeIndex");

        var slugField = CreateField("Custom Slug", CreateTextBox("ShareSlug", "optional public short name"));
        // Each share option below is enabled by IsShareEnabled.
        slugField[!InputElement.IsEnabledProperty] = new Binding("IsShareEnabled");

        var expire = CreateCheckBox("Expire shared link automatically", "ShareExpires");
        expire[!InputElement.IsEnabledProperty] = new Binding("IsShareEnabled");

        // The control keeps its value between 1 and 365 days, so ShareExpireDays only ever
        // receives a value from the control in that range. Its enabling follows IsShareEnabled
        // alone, not the ShareExpires check box.
        var expireDays = new NumericUpDown { Minimum = 1m, Maximum = 365m };
        expireDays[!NumericUpDown.ValueProperty] = new Binding("ShareExpireDays");
        var expireDaysField = CreateField("Expire After (Days)", expireDays);
        expireDaysField[!InputElement.IsEnabledProperty] = new Binding("IsShareEnabled");

        var sharePasswordField = CreateField("Share Password", CreateTextBox("SharePassword", "Stored securely if provided", true));
        sharePasswordField[!InputElement.IsEnabledProperty] = new Binding("IsShareEnabled");

        // Each permission check box gets a 180 by 36 cell, wrapping as width allows.
        var sharePermissions = new WrapPanel
        {
            ItemWidth = 180,
            ItemHeight = 36,
            Children =
            {
                CreateCheckBox("Allow downloads", "ShareAllowDownload"),
                CreateCheckBox("Allow uploads", "ShareAllowUpload"),
                CreateCheckBox("Show metadata", "ShareShowMetadata")
            }
        };
        // Disabling the panel disables the three check boxes inside it too, so one binding covers
        // all of them.
        sharePermissions[!InputElement.IsEnabledProperty] = new Binding("IsShareEnabled");

        var shareCard = CreateCard(1, "4. Share Link Policy",
            CreateField("Share Mode", shareMode),
            slugField,
            expire,
            expireDaysField,
            sharePasswordField,
            sharePermissions,
            CreateText("Album sharing reuses the destination album link when one already exists; asset sharing creates a dedicated native Immich shared link for the uploaded asset.", "helper"));

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 18,
            Children = { destinationCard, shareCard }
        };
    }

    /// <summary>
    /// The banner shows the bound status text with a button for clearing stored credentials
    /// underneath it.
    /// </summary>
    private static Border CreateStatusBanner()
    {
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message[!TextBlock.TextProperty] = new Binding("StatusMessage");

        var clearButton = CreateButton("Clear Stored Credentials", "ClearCredentialsCommand");
        clearButton.HorizontalAlignment = HorizontalAlignment.Left;

        var banner = new Border
        {
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = "Status", FontWeight = FontWeight.SemiBold },
                    message,
                    clearButton
                }
            }
        };
        banner.Classes.Add("statusBanner");
        // The converter turns StatusMessage into a boolean: a
        // null or empty message hides the whole banner, including the clear-credentials button, so
        // that button is only reachable while some status text is shown.
        banner[!Visual.IsVisibleProperty] = new Binding("StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty };
        return banner;
    }

    /// <summary>
    /// Puts the section title first and the given controls after it in order, applies the card
    /// style and sets the grid column the caller's two-column row expects.
    /// </summary>
    private static Border CreateCard(int column, string title, params Control[] children)
    {
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(CreateText(title, "sectionTitle"));
        foreach (var child in children)
        {
            stack.Children.Add(child);
        }

        var card = new Border { Child = stack };
        card.Classes.Add("card");
        Grid.SetColumn(card, column);
        return card;
    }

    /// <summary>
    /// A field is a bold label followed by one or more controls, such as an input and its helper
    /// text; with no controls it is just the label.
    /// </summary>
    private static StackPanel CreateField(string label, params Control[] controls)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(CreateText(label, "fieldLabel"));
        foreach (var control in controls)
        {
            stack.Children.Add(control);
        }

        return stack;
    }

    /// <summary>
    /// Sets the grid column and returns the same control so placement can be done inline inside a
    /// collection initializer.
    /// </summary>
    private static T InColumn<T>(T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// The class name must match one of the TextBlock styles registered in BuildLayout, or the text
    /// gets only default styling.
    /// </summary>
    private static TextBlock CreateText(string text, string className)
    {
        var textBlock = new TextBlock { Text = text };
        textBlock.Classes.Add(className);
        return textBlock;
    }

    private static Border CreatePill(string text)
    {
        var pill = new Border { Child = new TextBlock { Text = text } };
        pill.Classes.Add("pill");
        return pill;
    }

    /// <summary>
    /// Binds Text to the given path and pushes it to the source on every change, so the bound
    /// property sees each keystroke as it is typed.
    /// </summary>
    private static TextBox CreateTextBox(string path, string placeholder, bool isPassword = false)
    {
        var textBox = new TextBox { PlaceholderText = placeholder };
        if (isPassword)
        {
            // Only the displayed characters are replaced with '*'.
            textBox.PasswordChar = '*';
        }

        textBox[!TextBox.TextProperty] = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
        return textBox;
    }

    /// <summary>
    /// Shows a bound value that the user can select but cannot change.
    /// </summary>
    private static TextBox CreateReadOnlyTextBox(string path)
    {
        var textBox = new TextBox { IsReadOnly = true };
        textBox[!TextBox.TextProperty] = new Binding(path);
        return textBox;
    }

    /// <summary>
    /// The button's behaviour comes wholly from the bound command; only its label is fixed here.
    /// </summary>
    private static Button CreateButton(string content, string commandPath)
    {
        var button = new Button { Content = content };
        button[!Button.CommandProperty] = new Binding(commandPath);
        return button;
    }

    private static CheckBox CreateCheckBox(string content, string path)
    {
        var checkBox = new CheckBox { Content = content };
        checkBox[!ToggleButton.IsCheckedProperty] = new Binding(path);
        return checkBox;
    }

    /// <summary>
    /// Capability flags reuse the normal bound check box but are disabled, so they display detected
    /// values and the user cannot toggle them.
    /// </summary>
    private static CheckBox CreateFlagCheckBox(string content, string path)
    {
        var checkBox = CreateCheckBox(content, path);
        checkBox.IsEnabled = false;
        return checkBox;
    }

    /// <summary>
    /// Used for text that must look secondary without the helper class's smaller font; the brush is
    /// looked up from this text block's place in the tree and follows theme changes.
    /// </summary>
    private static void BindSecondaryForeground(TextBlock textBlock)
    {
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("TextFillColorSecondaryBrush"));
    }
}
