using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views
{
    public partial class DestinationSettingsView
    {
        private void InitializeComponent() => BuildLayout(this);

        private static void BuildLayout(DestinationSettingsView view)
        {
            var rootGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("240,*"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            view.Child = rootGrid;

            rootGrid.Children.Add(BuildCategoryPane());
            rootGrid.Children.Add(BuildContentPane());

            var nameScope = new NameScope();
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        private static Control BuildCategoryPane()
        {
            var categoryPane = new Border
            {
                BorderThickness = new Thickness(0, 0, 1, 0),
                Padding = new Thickness(16)
            };
            Grid.SetColumn(categoryPane, 0);
            BindResource(categoryPane, Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
            BindResource(categoryPane, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

            var categoryPanel = new StackPanel { Spacing = 16 };
            categoryPane.Child = categoryPanel;

            categoryPanel.Children.Add(new TextBlock { Text = "Categories", FontWeight = FontWeight.SemiBold });

            var categoryList = new ListBox { Background = Brushes.Transparent };
            categoryList.Bind(ItemsControl.ItemsSourceProperty, new Binding("RootCategories"));
            categoryList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedCategory"));
            AutomationProperties.SetName(categoryList, "Destination Categories");
            categoryList.ItemTemplate = CategoryItemTemplate;
            categoryPanel.Children.Add(categoryList);

            return categoryPane;
        }

        private static Control BuildContentPane()
        {
            var contentGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Margin = new Thickness(24)
            };
            Grid.SetColumn(contentGrid, 1);

            contentGrid.Children.Add(BuildHeader());
            contentGrid.Children.Add(BuildBody());

            return contentGrid;
        }

        private static Control BuildHeader()
        {
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,16,Auto"),
                Margin = new Thickness(0, 0, 0, 24)
            };
            Grid.SetRow(headerGrid, 0);

            var title = new TextBlock
            {
                FontSize = 26,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new Binding("SelectedCategory.Name"));
            headerGrid.Children.Add(title);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            Grid.SetColumn(actions, 2);
            headerGrid.Children.Add(actions);

            var importButton = CreateButton("Import VelveVik Config", "ImportVelveVikConfigCommand", "Import VelveVik Config");
            importButton.Bind(Visual.IsVisibleProperty, new Binding("IsImportVelveVikConfigVisible"));
            ToolTip.SetTip(importButton, "Import legacy VelveVik UploadersConfig.json and export custom uploaders to Plugins as .sxcu files");
            actions.Children.Add(importButton);

            var pluginsFolderButton = CreateButton("Plugins Folder", "OpenPluginsFolderCommand", "Open Plugins Folder");
            ToolTip.SetTip(pluginsFolderButton, "Open the plugins folder");
            actions.Children.Add(pluginsFolderButton);

            var installPluginButton = CreateButton("Install Plugin", "InstallPluginCommand", "Install Plugin");
            ToolTip.SetTip(installPluginButton, "Install community plugins or import a local .xsdp package");
            actions.Children.Add(installPluginButton);

            var addCustomUploaderButton = CreateButton("Add Custom Uploader", "AddCustomUploaderCommand", "Add Custom Uploader");
            ToolTip.SetTip(addCustomUploaderButton, "Create a new custom uploader (.sxcu)");
            actions.Children.Add(addCustomUploaderButton);

            var addFromCatalogButton = CreateButton("Add from Catalog", "SelectedCategory.AddFromCatalogCommand", "Add Destination from Catalog");
            addFromCatalogButton.Classes.Add("accent");
            actions.Children.Add(addFromCatalogButton);

            return headerGrid;
        }

        private static Control BuildBody()
        {
            var bodyGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("260,16,*") };
            Grid.SetRow(bodyGrid, 1);

            var instancesBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(0)
            };
            Grid.SetColumn(instancesBorder, 0);
            BindResource(instancesBorder, Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
            BindResource(instancesBorder, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

            var instanceList = new ListBox { Background = Brushes.Transparent };
            instanceList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedCategory.Instances"));
            instanceList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedCategory.SelectedInstance"));
            AutomationProperties.SetName(instanceList, "Destination Instances");
            instanceList.ItemTemplate = InstanceItemTemplate;
            instancesBorder.Child = instanceList;
            bodyGrid.Children.Add(instancesBorder);

            var detailsBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(24)
            };
            Grid.SetColumn(detailsBorder, 2);
            BindResource(detailsBorder, Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
            BindResource(detailsBorder, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
            detailsBorder.Bind(Visual.IsVisibleProperty, new Binding("SelectedCategory.SelectedInstance") { Converter = ObjectConverters.IsNotNull });

            var scrollViewer = new ScrollViewer();
            detailsBorder.Child = scrollViewer;

            var detailsPanel = new StackPanel { Spacing = 24, Margin = new Thickness(0, 0, 16, 0) };
            scrollViewer.Content = detailsPanel;

            detailsPanel.Children.Add(BuildWarningSection());
            detailsPanel.Children.Add(BuildErrorSection());
            detailsPanel.Children.Add(BuildIdentitySection());
            detailsPanel.Children.Add(BuildDefinitionSection());
            detailsPanel.Children.Add(BuildFileTypeSection());
            detailsPanel.Children.Add(BuildProviderSettingsSection());
            detailsPanel.Children.Add(BuildMediaExplorerSection());

            bodyGrid.Children.Add(detailsBorder);

            var emptyPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 16
            };
            Grid.SetColumn(emptyPanel, 2);
            emptyPanel.Bind(Visual.IsVisibleProperty, new Binding("SelectedCategory.SelectedInstance") { Converter = ObjectConverters.IsNull });

            var emptyTitle = new TextBlock
            {
                Text = "No instance selected",
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            BindResource(emptyTitle, TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
            emptyPanel.Children.Add(emptyTitle);

            var emptyHint = new TextBlock
            {
                Text = "Select an instance or add a new one to configure.",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            BindResource(emptyHint, TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
            emptyPanel.Children.Add(emptyHint);

            var selectProviderButton = CreateButton("Select Provider...", "SelectedCategory.SelectProviderCommand", "Select Provider");
            selectProviderButton.HorizontalAlignment = HorizontalAlignment.Center;
            emptyPanel.Children.Add(selectProviderButton);

            bodyGrid.Children.Add(emptyPanel);

            return bodyGrid;
        }

        private static Control BuildWarningSection()
        {
            var section = new StackPanel { Spacing = 16 };
            section.Bind(Visual.IsVisibleProperty, new Binding("SelectedCategory.SelectedInstance.HasWarning"));

            var warningBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12)
            };
            warningBorder.Classes.Add("status-warning");
            warningBorder.Bind(Visual.IsVisibleProperty, new Binding("SelectedCategory.SelectedInstance.HasWarning"));
            section.Children.Add(warningBorder);

            var warningPanel = new StackPanel { Spacing = 8 };
            warningBorder.Child = warningPanel;

            var message = new TextBlock { FontWeight = FontWeight.Medium };
            message.Bind(TextBlock.TextProperty, new Binding("SelectedCategory.SelectedInstance.StatusMessage"));
            message.Classes.Add("status-warning");
            warningPanel.Children.Add(message);

            var detailsList = new ItemsControl();
            detailsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedCategory.SelectedInstance.StatusDetails"));
            warningPanel.Children.Add(new Expander { Header = "Details", Content = detailsList });

            return section;
        }

        private static Control BuildErrorSection()
        {
            var section = new StackPanel { Spacing = 16 };
            section.Bind(Visual.IsVisibleProperty, new Binding("SelectedCategory.SelectedInstance.HasError"));

            var errorBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12)
            };
            errorBorder.Classes.Add("status-error");
            section.Children.Add(errorBorder);

            var errorPanel = new StackPanel { Spacing = 8 };
            errorBorder.Child = errorPanel;

            var message = new TextBlock { FontWeight = FontWeight.SemiBold };
            message.Bind(TextBlock.TextProperty, new Binding("SelectedCategory.SelectedInstance.StatusMessage"));
            message.Classes.Add("status-error");
            errorPanel.Children.Add(message);

            var instructionsList = new ItemsControl();
            instructionsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedCategory.SelectedInstance.StatusDetails"));
            errorPanel.Children.Add(new Expander { Header = "Fix Instructions", IsExpanded = true, Content = instructionsList });

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Margin = new Thickness(0, 8, 0, 0)
            };
            actions.Children.Add(CreateButton("Clean Duplicates", "SelectedCategory.SelectedInstance.CleanDuplicatesCommand", "Clean Duplicate Files"));
            actions.Children.Add(CreateButton("Open Folder", "SelectedCategory.SelectedInstance.OpenProviderFolderCommand", "Open Provider Folder"));
            errorPanel.Children.Add(actions);

            return section;
        }

        private static Control BuildIdentitySection()
        {
            var section = new StackPanel { Spacing = 16 };

            section.Children.Add(new TextBlock { Text = "Identity", FontWeight = FontWeight.SemiBold, FontSize = 16 });

            var identityGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,16,*"),
                RowDefinitions = new RowDefinitions("Auto,16,Auto,16,Auto")
            };
            section.Children.Add(identityGrid);

            identityGrid.Children.Add(CreateLabel("Name:", 0, VerticalAlignment.Center));

            var nameBox = new TextBox { PlaceholderText = "Display Name" };
            Grid.SetRow(nameBox, 0);
            Grid.SetColumn(nameBox, 2);
            nameBox.Bind(TextBox.TextProperty, new Binding("SelectedCategory.SelectedInstance.DisplayName"));
            AutomationProperties.SetName(nameBox, "Display Name");
            identityGrid.Children.Add(nameBox);

            identityGrid.Children.Add(CreateLabel("Provider:", 2, VerticalAlignment.Center));

            var providerText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(providerText, 2);
            Grid.SetColumn(providerText, 2);
            providerText.Bind(TextBlock.TextProperty, new Binding("SelectedCategory.SelectedInstance.ProviderName"));
            BindResource(providerText, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            identityGrid.Children.Add(providerText);

            identityGrid.Children.Add(CreateLabel("Instance ID:", 4, VerticalAlignment.Center));

            var instanceIdBox = new TextBox { IsReadOnly = true };
            Grid.SetRow(instanceIdBox, 4);
            Grid.SetColumn(instanceIdBox, 2);
            instanceIdBox.Bind(TextBox.TextProperty, new Binding("SelectedCategory.SelectedInstance.InstanceId"));
            BindResource(instanceIdBox, TemplatedControl.BackgroundProperty, "ControlAltFillColorDefaultBrush");
            AutomationProperties.SetName(instanceIdBox, "Instance ID");
            identityGrid.Children.Add(instanceIdBox);

            return section;
        }

        private static Control BuildDefinitionSection()
        {
            var section = new StackPanel { Spacing = 12 };
            section.Bind(Visual.IsVisibleProperty, new Binding("SelectedCategory.SelectedInstance.IsCustomUploader"));

            section.Children.Add(new TextBlock { Text = "Definition Binding", FontWeight = FontWeight.SemiBold, FontSize = 16 });

            var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
            description.Bind(TextBlock.TextProperty, new Binding("SelectedCategory.SelectedInstance.DefinitionBindingDescription"));
            BindResource(description, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            section.Children.Add(description);

            var definitionGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,16,*"),
                RowDefinitions = new RowDefinitions("Auto,16,Auto")
            };
            section.Children.Add(definitionGrid);

            definitionGrid.Children.Add(CreateLabel("Definition file:", 0, VerticalAlignment.Top));

            var definitionFileBox = new TextBox
            {
                PlaceholderText = "This instance cannot be mapped back to a .sxcu source file.",
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(definitionFileBox, 0);
            Grid.SetColumn(definitionFileBox, 2);
            definitionFileBox.Bind(TextBox.TextProperty, new Binding("SelectedCategory.SelectedInstance.DefinitionFilePath"));
            BindResource(definitionFileBox, TemplatedControl.BackgroundProperty, "ControlAltFillColorDefaultBrush");
            definitionFileBox.Bind(ToolTip.TipProperty, new Binding("SelectedCategory.SelectedInstance.DefinitionStatusText"));
            AutomationProperties.SetName(definitionFileBox, "Custom Uploader Definition File");
            definitionGrid.Children.Add(definitionFileBox);

            definitionGrid.Children.Add(CreateLabel("Bound instance ID(s):", 2, VerticalAlignment.Top));

            var boundIdsBox = new TextBox
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                MinHeight = 68,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(boundIdsBox, 2);
            Grid.SetColumn(boundIdsBox, 2);
            boundIdsBox.Bind(TextBox.TextProperty, new Binding("SelectedCategory.SelectedInstance.BoundInstanceIds"));
            BindResource(boundIdsBox, TemplatedControl.BackgroundProperty, "ControlAltFillColorDefaultBrush");
            ToolTip.SetTip(boundIdsBox, "Reads ZalviDex.instanceIds when available, otherwise falls back to the current instance binding.");
            AutomationProperties.SetName(boundIdsBox, "Bound Instance IDs");
            definitionGrid.Children.Add(boundIdsBox);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            section.Children.Add(actions);

            var saveButton = CreateButton("Save Definition to Plugins", "SelectedCategory.SelectedInstance.SaveDefinitionCommand", "Save Definition to Plugins");
            saveButton.Bind(InputElement.IsEnabledProperty, new Binding("SelectedCategory.SelectedInstance.CanSaveDefinition"));
            saveButton.Classes.Add("accent");
            saveButton.Bind(ToolTip.TipProperty, new Binding("SelectedCategory.SelectedInstance.DefinitionStatusText"));
            actions.Children.Add(saveButton);

            var saveAsNewButton = CreateButton("Save as New .sxcu", "SelectedCategory.SelectedInstance.SaveDefinitionAsNewCommand", "Save Definition As New");
            saveAsNewButton.Bind(InputElement.IsEnabledProperty, new Binding("SelectedCategory.SelectedInstance.CanSaveDefinition"));
            saveAsNewButton.Bind(ToolTip.TipProperty, new Binding("SelectedCategory.SelectedInstance.DefinitionStatusText"));
            actions.Children.Add(saveAsNewButton);

            return section;
        }

        private static Control BuildFileTypeSection()
        {
            var section = new StackPanel { Spacing = 8 };

            section.Children.Add(new TextBlock { Text = "File Type Configuration", FontWeight = FontWeight.SemiBold, FontSize = 16 });

            var fileTypeContent = new ContentControl
            {
                ContentTemplate = new FuncDataTemplate<UploaderInstanceViewModel>((item, _) =>
                {
                    var selector = FileTypeSelectorTemplate.Build()!;
                    selector.DataContext = item.FileTypeSelector;
                    return selector;
                })
            };
            fileTypeContent.Bind(ContentControl.ContentProperty, new Binding("SelectedCategory.SelectedInstance"));
            section.Children.Add(fileTypeContent);

            return section;
        }

        private static Control BuildProviderSettingsSection()
        {
            var section = new StackPanel { Spacing = 8 };
            section.Bind(Visual.IsVisibleProperty, new Binding("SelectedCategory.SelectedInstance.ConfigView") { Converter = ObjectConverters.IsNotNull });

            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            section.Children.Add(headerGrid);

            var title = new TextBlock
            {
                Text = "Provider Settings",
                FontWeight = FontWeight.SemiBold,
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 0);
            headerGrid.Children.Add(title);

            var exportButton = CreateButton("Export .xsdc", "ExportDestinationConfigCommand", "Export Destination Config");
            Grid.SetColumn(exportButton, 1);
            exportButton.Bind(Button.CommandParameterProperty, new Binding("SelectedCategory.SelectedInstance"));
            exportButton.Bind(InputElement.IsEnabledProperty, new Binding("SelectedCategory.SelectedInstance.CanExportConfig"));
            ToolTip.SetTip(exportButton, "Export this destination config for mobile import");
            headerGrid.Children.Add(exportButton);

            var configContent = new ContentControl();
            configContent.Bind(ContentControl.ContentProperty, new Binding("SelectedCategory.SelectedInstance.ConfigView"));
            section.Children.Add(configContent);

            return section;
        }

        private static Control BuildMediaExplorerSection()
        {
            var section = new StackPanel { Spacing = 12 };
            section.Bind(Visual.IsVisibleProperty, new Binding("SelectedCategory.SelectedInstance.SupportsMediaExplorer"));

            section.Children.Add(new Separator());
            section.Children.Add(new TextBlock { Text = "Media Explorer", FontWeight = FontWeight.SemiBold, FontSize = 16 });

            var description = new TextBlock
            {
                Text = "Browse and manage files stored with this provider.",
                TextWrapping = TextWrapping.Wrap
            };
            BindResource(description, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            section.Children.Add(description);

            var browseButton = CreateButton("Browse Files", "SelectedCategory.SelectedInstance.OpenMediaExplorerCommand", "Open Media Explorer");
            browseButton.Bind(InputElement.IsEnabledProperty, new Binding("SelectedCategory.SelectedInstance.CanBrowseMedia"));
            browseButton.Classes.Add("accent");
            browseButton.HorizontalAlignment = HorizontalAlignment.Left;
            browseButton.Padding = new Thickness(16, 8, 16, 8);
            ToolTip.SetTip(browseButton, "Open Media Explorer to browse remote files (requires valid credentials)");
            section.Children.Add(browseButton);

            var credentialsHint = new TextBlock
            {
                Text = "Configure credentials above to enable browsing.",
                FontSize = 11
            };
            BindResource(credentialsHint, TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
            credentialsHint.Bind(Visual.IsVisibleProperty, new Binding("!SelectedCategory.SelectedInstance.CanBrowseMedia"));
            section.Children.Add(credentialsHint);

            return section;
        }

        private static Button CreateButton(string content, string commandPath, string automationName)
        {
            var button = new Button { Content = content };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            AutomationProperties.SetName(button, automationName);
            return button;
        }

        private static TextBlock CreateLabel(string text, int row, VerticalAlignment verticalAlignment)
        {
            var label = new TextBlock { Text = text, VerticalAlignment = verticalAlignment };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            return label;
        }

        private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
        {
            target.Bind(property, target.GetResourceObservable(resourceKey));
        }
    }
}
