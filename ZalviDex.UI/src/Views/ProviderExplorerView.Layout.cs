/*
 * Builds the provider explorer's whole visual tree in code: a seven-row grid with a navigation
 * toolbar, a breadcrumb bar, a search and sort bar, a shared content row, a status line and two
 * message banners. Almost every control takes its state from the view's DataContext through
 * string-path bindings made by BindTo, and its colours from theme resource keys tracked by
 * BindResource. Loading, view mode, paging and messages are therefore all driven by view model
 * properties. Row 3 holds a loading overlay, a card grid and a columned list, and bound visibility
 * flags choose which of them show.
 */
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
    public partial class ProviderExplorerView : UserControl
    {
        /// <summary>
        /// Font source for the glyph text in CreateIconLabel; the glyph codes passed there are
        /// looked up in this font.
        /// </summary>
        private const string IconFontUri = "avares://VelveVik.ImageEditor/Assets#lucide";

        /// <summary>
        /// The layout is built entirely in code, so this only delegates to BuildLayout and loads no
        /// markup.
        /// </summary>
        private void InitializeComponent() => BuildLayout();

        private void BuildLayout()
        {
            // The view names itself and registers that name in its own scope, so name lookups
            // inside this view can resolve "Root" to the control.
            Name = "Root";
            var nameScope = new NameScope();
            nameScope.Register("Root", this);

            // Stored in the view's resources before any child is created, so controls under this
            // view can find the menu by its key through resource lookup.
            Resources.Add("ItemMenuFlyout", CreateItemContextMenu());

            // Seven rows: toolbar, breadcrumbs and search bar in rows 0 to 2 are sized to content,
            // row 3 takes all remaining height for the content views, and rows 4 to 6 hold the
            // status bar and the two banners.
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto")
            };
            Content = root;

            // Each Create method sets its own Grid.Row, so this add order changes placement only
            // within row 3, where three children share the cell.
            root.Children.Add(CreateToolbar());
            root.Children.Add(CreateBreadcrumbBar());
            root.Children.Add(CreateSearchBar());
            // The overlay and both views all target row 3; their bound visibility (IsLoading,
            // IsGridView, !IsGridView) decides what is visible at any moment.
            root.Children.Add(CreateLoadingOverlay());
            root.Children.Add(CreateGridView());
            root.Children.Add(CreateListView());
            root.Children.Add(CreateStatusBar());
            root.Children.Add(CreateSuccessBanner());
            root.Children.Add(CreateErrorBanner());

            // The scope is attached and completed only after the whole tree has been added.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        private Control CreateToolbar()
        {
            // A bottom border of 1 separates the toolbar from the breadcrumb bar below it.
            var border = new Border
            {
                Padding = new Thickness(16, 10, 16, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            Grid.SetRow(border, 0);
            // Brushes come from theme resource keys rather than fixed colours, so they update when
            // the resource lookup result changes.
            BindResource(border, Border.BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
            BindResource(border, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            border.Child = panel;

            var backButton = new Button { Content = "⟵" };
            // Command and IsEnabled are bound separately; IsEnabled follows the view model's
            // CanGoBack flag directly.
            BindTo(backButton, Button.CommandProperty, "GoBackCommand");
            BindTo(backButton, InputElement.IsEnabledProperty, "CanGoBack");
            ToolTip.SetTip(backButton, "Back");
            AutomationProperties.SetName(backButton, "Navigate Back");
            panel.Children.Add(backButton);

            var forwardButton = new Button { Content = "⟶" };
            BindTo(forwardButton, Button.CommandProperty, "GoForwardCommand");
            BindTo(forwardButton, InputElement.IsEnabledProperty, "CanGoForward");
            ToolTip.SetTip(forwardButton, "Forward");
            AutomationProperties.SetName(forwardButton, "Navigate Forward");
            panel.Children.Add(forwardButton);

            var upButton = new Button { Content = "Up" };
            BindTo(upButton, Button.CommandProperty, "GoUpCommand");
            // The "!" prefix makes the binding negate IsLoading, so Up is disabled for as long as
            // a load is running.
            BindTo(upButton, InputElement.IsEnabledProperty, "!IsLoading");
            ToolTip.SetTip(upButton, "Go up one level");
            AutomationProperties.SetName(upButton, "Navigate Up");
            panel.Children.Add(upButton);

            panel.Children.Add(CreateVerticalSeparator());

            var refreshButton = new Button { Content = "Refresh" };
            BindTo(refreshButton, Button.CommandProperty, "RefreshCommand");
            BindTo(refreshButton, InputElement.IsEnabledProperty, "!IsLoading");
            AutomationProperties.SetName(refreshButton, "Refresh");
            panel.Children.Add(refreshButton);

            panel.Children.Add(CreateVerticalSeparator());

            // The list and grid buttons run the same toggle command, and their visibility bindings
            // are opposites (IsGridView and !IsGridView). Only one shows at a time, and it names
            // the mode the toggle switches to: while in grid view, the List View button appears.
            var listViewButton = new Button();
            BindTo(listViewButton, Button.CommandProperty, "ToggleViewModeCommand");
            BindTo(listViewButton, InputElement.IsEnabledProperty, "!IsLoading");
            BindTo(listViewButton, Visual.IsVisibleProperty, "IsGridView");
            AutomationProperties.SetName(listViewButton, "Switch to List View");
            // Content is an icon glyph plus a text label, built by CreateIconLabel.
            listViewButton.Content = CreateIconLabel("\uE1D1", "List View");
            panel.Children.Add(listViewButton);

            var gridViewButton = new Button();
            BindTo(gridViewButton, Button.CommandProperty, "ToggleViewModeCommand");
            BindTo(gridViewButton, InputElement.IsEnabledProperty, "!IsLoading");
            BindTo(gridViewButton, Visual.IsVisibleProperty, "!IsGridView");
            AutomationProperties.SetName(gridViewButton, "Switch to Grid View");
            gridViewButton.Content = CreateIconLabel("\uE4FF", "Grid View");
            panel.Children.Add(gridViewButton);

            // A thin 80 by 2 indeterminate bar that marks background thumbnail loading without
            // blocking the toolbar.
            var thumbnailProgress = new ProgressBar
            {
                IsIndeterminate = true,
                Width = 80,
                Height = 2
            };
            BindTo(thumbnailProgress, Visual.IsVisibleProperty, "IsLoadingThumbnails");
            thumbnailProgress.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(thumbnailProgress, "Loading Thumbnails");
            panel.Children.Add(thumbnailProgress);

            return border;
        }

        private Control CreateBreadcrumbBar()
        {
            var border = new Border
            {
                Padding = new Thickness(16, 8, 16, 8),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            Grid.SetRow(border, 1);
            BindResource(border, Border.BackgroundProperty, "LayerFillColorDefaultBrush");
            BindResource(border, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

            var breadcrumbs = new ItemsControl();
            BindTo(breadcrumbs, ItemsControl.ItemsSourceProperty, "Breadcrumbs");
            // The breadcrumb entries come from the view model's Breadcrumbs collection; panel and
            // item template are built by separate helpers.
            breadcrumbs.ItemsPanel = CreateBreadcrumbItemsPanel();
            // The control the template builds gets its breadcrumb entry as its DataContext.
            breadcrumbs.ItemTemplate = CreateBreadcrumbItemTemplate();
            border.Child = breadcrumbs;

            return border;
        }

        private Control CreateSearchBar()
        {
            var border = new Border
            {
                Padding = new Thickness(16, 8, 16, 8),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            Grid.SetRow(border, 2);
            BindResource(border, Border.BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
            BindResource(border, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

            // Controls sit only in the even columns 0, 2, 4, 6 and 8. The odd columns are fixed
            // gaps of 16, 8, 8 and 8 pixels, and the star column 0 gives the search box all width
            // left over after the Auto-sized controls.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,16,Auto,8,Auto,8,Auto,8,Auto")
            };
            border.Child = grid;

            var searchBox = new TextBox();
            Grid.SetColumn(searchBox, 0);
            BindTo(searchBox, TextBox.TextProperty, "SearchText");
            searchBox.PlaceholderText = "Search files...";
            AutomationProperties.SetName(searchBox, "Search Files");
            // Pressing Return in the search box runs the same ApplySearchCommand as the Apply
            // button.
            var searchKeyBinding = new KeyBinding { Gesture = KeyGesture.Parse("Return") };
            // A KeyBinding is not a control and has no DataContext of its own, so the binding uses
            // the text box as its source and reaches the view model through the text box's
            // DataContext.
            searchKeyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.ApplySearchCommand") { Source = searchBox });
            searchBox.KeyBindings.Add(searchKeyBinding);
            grid.Children.Add(searchBox);

            var fileTypeFilter = new ComboBox();
            Grid.SetColumn(fileTypeFilter, 2);
            // SelectedItem is two-way bound to SelectedFileTypeFilter, and the items placed in the
            // box are ComboBoxItem objects with the four text labels.
            BindTo(fileTypeFilter, SelectingItemsControl.SelectedItemProperty, "SelectedFileTypeFilter");
            fileTypeFilter.Width = 110;
            AutomationProperties.SetName(fileTypeFilter, "File Type Filter");
            fileTypeFilter.Items.Add(new ComboBoxItem { Content = "All" });
            fileTypeFilter.Items.Add(new ComboBoxItem { Content = "Images" });
            fileTypeFilter.Items.Add(new ComboBoxItem { Content = "Videos" });
            fileTypeFilter.Items.Add(new ComboBoxItem { Content = "Text" });
            grid.Children.Add(fileTypeFilter);

            var sortBy = new ComboBox();
            Grid.SetColumn(sortBy, 4);
            BindTo(sortBy, SelectingItemsControl.SelectedItemProperty, "SelectedSortOption");
            sortBy.Width = 100;
            AutomationProperties.SetName(sortBy, "Sort By");
            sortBy.Items.Add(new ComboBoxItem { Content = "Date" });
            sortBy.Items.Add(new ComboBoxItem { Content = "Name" });
            sortBy.Items.Add(new ComboBoxItem { Content = "Size" });
            grid.Children.Add(sortBy);

            var sortDirectionButton = new Button();
            Grid.SetColumn(sortDirectionButton, 6);
            // The button's content is computed from the IsSortDescending flag by the converter, so
            // its label follows the current sort direction.
            BindTo(sortDirectionButton, ContentControl.ContentProperty, "IsSortDescending", ProviderExplorerConverters.SortDirectionConverter);
            BindTo(sortDirectionButton, Button.CommandProperty, "ToggleSortDirectionCommand");
            ToolTip.SetTip(sortDirectionButton, "Toggle sort direction");
            AutomationProperties.SetName(sortDirectionButton, "Toggle Sort Direction");
            grid.Children.Add(sortDirectionButton);

            var applyButton = new Button { Content = "Apply" };
            Grid.SetColumn(applyButton, 8);
            BindTo(applyButton, Button.CommandProperty, "ApplySearchCommand");
            // The "accent" style class sets this button apart from the other controls in the bar.
            applyButton.Classes.Add("accent");
            AutomationProperties.SetName(applyButton, "Apply Search");
            grid.Children.Add(applyButton);

            return border;
        }

        private Control CreateLoadingOverlay()
        {
            var border = new Border();
            Grid.SetRow(border, 3);
            // Shown only while IsLoading is true; it shares row 3 with the two content views,
            // which are disabled for the same period.
            BindTo(border, Visual.IsVisibleProperty, "IsLoading");
            BindResource(border, Border.BackgroundProperty, "SolidBackgroundFillColorBaseBrush");

            var panel = new StackPanel
            {
                Spacing = 16,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            border.Child = panel;

            panel.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 200 });

            var loadingText = new TextBlock
            {
                Text = "Loading...",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            BindResource(loadingText, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            panel.Children.Add(loadingText);

            return border;
        }

        private Control CreateGridView()
        {
            var scrollViewer = new ScrollViewer();
            Grid.SetRow(scrollViewer, 3);
            BindTo(scrollViewer, Visual.IsVisibleProperty, "IsGridView");
            // The whole grid view, including the load-more button, stops taking input while a load
            // runs.
            BindTo(scrollViewer, InputElement.IsEnabledProperty, "!IsLoading");
            scrollViewer.Padding = new Thickness(16);

            var panel = new StackPanel { Spacing = 16 };
            scrollViewer.Content = panel;

            var items = new ItemsControl();
            BindTo(items, ItemsControl.ItemsSourceProperty, "Items");
            items.ItemsPanel = CreateItemsWrapPanel();
            // The template ignores its arguments and builds a fresh card for each
            // MediaItemViewModel, and that item becomes the card's DataContext.
            items.ItemTemplate = new FuncDataTemplate<MediaItemViewModel>((_, _) => BuildItemCard());
            panel.Children.Add(items);

            // Each view creates its own load-more button, because one control instance can only
            // have one parent.
            var loadMoreButton = CreateLoadMoreButton();
            panel.Children.Add(loadMoreButton);

            return scrollViewer;
        }

        private Control CreateListView()
        {
            var scrollViewer = new ScrollViewer();
            Grid.SetRow(scrollViewer, 3);
            BindTo(scrollViewer, Visual.IsVisibleProperty, "!IsGridView");
            BindTo(scrollViewer, InputElement.IsEnabledProperty, "!IsLoading");
            scrollViewer.Padding = new Thickness(0, 8, 0, 8);

            var panel = new StackPanel { Spacing = 0 };
            scrollViewer.Content = panel;

            var header = new Border
            {
                Padding = new Thickness(16, 6, 16, 6),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            BindResource(header, Border.BackgroundProperty, "LayerFillColorDefaultBrush");
            BindResource(header, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

            // The header columns are 40, star, 130 and 130 pixels wide. Column 0 is left without a
            // header, and Name, Size and Modified fill columns 1 to 3.
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,*,130,130")
            };
            header.Child = headerGrid;
            headerGrid.Children.Add(CreateColumnHeader("Name", 1));
            headerGrid.Children.Add(CreateColumnHeader("Size", 2));
            headerGrid.Children.Add(CreateColumnHeader("Modified", 3));
            panel.Children.Add(header);

            var items = new ItemsControl();
            BindTo(items, ItemsControl.ItemsSourceProperty, "Items");
            // Unlike the grid view's wrap panel, the list's items panel is built by
            // BuildItemsPanel, and each item is rendered as a row rather than a card.
            items.ItemsPanel = new FuncTemplate<Panel>(() => BuildItemsPanel());
            items.ItemTemplate = new FuncDataTemplate<MediaItemViewModel>((_, _) => BuildItemRow());
            panel.Children.Add(items);

            var loadMoreButton = CreateLoadMoreButton();
            // The list view has no outer horizontal padding, so the button gets vertical margin
            // here to keep it off the last row.
            loadMoreButton.Margin = new Thickness(0, 8, 0, 8);
            panel.Children.Add(loadMoreButton);

            return scrollViewer;
        }

        private Control CreateStatusBar()
        {
            // The top border of 1 separates the status line from the content row above it.
            var border = new Border
            {
                Padding = new Thickness(16, 8, 16, 8),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            Grid.SetRow(border, 4);
            BindResource(border, Border.BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
            BindResource(border, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

            var statusText = new TextBlock();
            // StatusText is shown as is in a small 12-point secondary-colour line.
            BindTo(statusText, TextBlock.TextProperty, "StatusText");
            BindResource(statusText, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            statusText.FontSize = 12;
            border.Child = statusText;

            return border;
        }

        private Control CreateSuccessBanner()
        {
            var border = new Border();
            Grid.SetRow(border, 5);
            border.Classes.Add("status-success");
            border.Padding = new Thickness(12);
            border.BorderThickness = new Thickness(0, 1, 0, 0);
            // Visibility comes from the view model's HasSuccessMessage flag rather than from the
            // message text itself.
            BindTo(border, Visual.IsVisibleProperty, "HasSuccessMessage");

            var message = new TextBlock();
            BindTo(message, TextBlock.TextProperty, "SuccessMessage");
            message.Classes.Add("status-success");
            message.FontSize = 12;
            message.TextWrapping = TextWrapping.Wrap;
            border.Child = message;

            return border;
        }

        private Control CreateErrorBanner()
        {
            var border = new Border();
            Grid.SetRow(border, 6);
            border.Classes.Add("status-warning");
            border.Padding = new Thickness(12);
            border.BorderThickness = new Thickness(0, 1, 0, 0);
            // StringConverters.IsNotNullOrEmpty turns the message into a visibility flag, so the
            // banner hides when ErrorMessage is null or "" and shows for any other text.
            BindTo(border, Visual.IsVisibleProperty, "ErrorMessage", StringConverters.IsNotNullOrEmpty);

            // A read-only TextBox is used instead of a TextBlock so the user can select and copy
            // the error text. Its height is kept between 72 and 180 pixels, and wrapping keeps
            // long details within the banner's width.
            var details = new TextBox();
            BindTo(details, TextBox.TextProperty, "ErrorMessage");
            details.Classes.Add("status-warning");
            details.IsReadOnly = true;
            details.AcceptsReturn = true;
            details.TextWrapping = TextWrapping.Wrap;
            details.MinHeight = 72;
            details.MaxHeight = 180;
            details.BorderThickness = new Thickness(0);
            details.FontSize = 12;
            ToolTip.SetTip(details, "Copy the error details and share with support.");
            border.Child = details;

            return border;
        }

        /// <summary>
        /// The button is shared in shape by both views; it is shown only while HasMoreItems is true
        /// and runs LoadMoreCommand.
        /// </summary>
        private static Button CreateLoadMoreButton()
        {
            var button = new Button { Content = "Load More..." };
            BindTo(button, Button.CommandProperty, "LoadMoreCommand");
            BindTo(button, Visual.IsVisibleProperty, "HasMoreItems");
            button.HorizontalAlignment = HorizontalAlignment.Center;
            button.Padding = new Thickness(24, 8, 24, 8);
            AutomationProperties.SetName(button, "Load More Items");
            return button;
        }

        /// <summary>
        /// Places a semibold label in the given column of the list header grid, using the secondary
        /// text brush.
        /// </summary>
        private static TextBlock CreateColumnHeader(string text, int column)
        {
            var header = new TextBlock
            {
                Text = text,
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(header, column);
            BindResource(header, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            return header;
        }

        /// <summary>
        /// Returns a horizontal pair of text blocks: the glyph drawn in the icon font at size 14,
        /// then the plain label, both centred vertically.
        /// </summary>
        private static StackPanel CreateIconLabel(string glyph, string text)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            panel.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily(IconFontUri),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            });
            return panel;
        }

        /// <summary>
        /// The "vertical" style class plus a fixed height of 20 let the separator divide button
        /// groups in the horizontal toolbar.
        /// </summary>
        private static Separator CreateVerticalSeparator()
        {
            var separator = new Separator { Height = 20 };
            separator.Classes.Add("vertical");
            return separator;
        }

        /// <summary>
        /// With no Source set, the path is resolved against the target's DataContext. An optional
        /// converter transforms the value, for example into a visibility flag or a label.
        /// </summary>
        private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null)
        {
            target.Bind(property, new Binding(path) { Converter = converter });
        }

        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            // Binds to an observable of the resource lookup for the key, so the property updates
            // whenever that lookup result changes, such as on a theme switch.
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
