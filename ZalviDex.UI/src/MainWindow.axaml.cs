/*
 * The main window's code-behind. The constructor fills the page list from a fixed title table,
 * adds every command button through AddCommand and the partial files' Add methods, then selects
 * the first page. OnPageSelected builds a page on its first selection and caches it by index.
 * AddCommand also stores each command by title, which lets RunCommand and workflows find it.
 * ShowTool opens tool windows owned by this window without waiting for them.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using ZalviDex.Common;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;
using ZalviDex.UI.Views.Dialogs;

namespace ZalviDex.UI
{
    /// <summary>
    /// The navigation shell: the pages on the left, the selected page on the right, and one button
    /// per tool window, dialog and command below the pages.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// List order is the page index, used by PageList and by the _createdPages cache; titles
        /// are also looked up by RunCommand.
        /// </summary>
        private readonly List<(string Title, Func<Control> Create)> _pages = new()
        {
            ("Settings", () => new SettingsView()),
            ("Destinations", () => new DestinationSettingsView { DataContext = new DestinationSettingsViewModel(new DialogService()) }),
            ("Hotkeys", () => new HotkeySettingsView()),
            ("Recording", () => new RecordingView()),
            ("Tools", () => new ToolsView()),
            ("Debug", () => new DebugView()),
            ("About", () => new AboutView()),
            ("Theme showcase", () => new ThemeShowcaseView()),
        };

        // Each page is built on its first visit and kept, so its view model lives as long as the window.
        private readonly Dictionary<int, Control> _createdPages = new();

        public MainWindow()
        {
            // Must run before anything touches PageList, CommandPanel or PageHost, which the
            // markup creates.
            InitializeComponent();
            // The title list matches _pages index for index, so a selected index maps straight to
            // its page factory.
            PageList.ItemsSource = _pages.Select(page => page.Title).ToList();
            // Both dialog commands await a modal result and only write it to the debug log.
            AddCommand("Confirmation dialog", async () => DebugHelper.WriteLine(
                $"Confirmation dialog returned {await new ConfirmationDialog("Confirm", "Do you want to continue?").ShowDialog<bool>(this)}"));
            AddCommand("Open image choice dialog", async () => DebugHelper.WriteLine(
                $"Open image choice dialog returned {await new OpenImageChoiceDialog().ShowDialog<OpenImageChoice>(this)}"));
            AddCommand("QR code generator", () => ShowTool(new QrCodeGeneratorDialog
            {
                DataContext = UiViewModelFactoryAccessor.GetRequired().CreateQrCodeGeneratorViewModel()
            }));
            AddCommand("Image splitter", () =>
            {
                var window = new ImageSplitterWindow();
                window.Initialize(new ImageSplitterViewModel());
                return ShowTool(window);
            });
            AddCommand("Image analyzer", () =>
            {
                var window = new ImageAnalyzerWindow();
                window.Initialize(UiViewModelFactoryAccessor.GetRequired().CreateImageAnalyzerViewModel());
                return ShowTool(window);
            });
            AddCommand("Index folder", () => ShowTool(new IndexFolderView()));
            // Button order follows the call order; AddUploaderCommands must come before
            // AddPluginCommands and any Send to run, because they write to the upload text it
            // creates.
            AddUploaderCommands();
            AddPluginCommands();
            AddCommand("Assistant", () =>
            {
                ShowAssistant();
                return Task.CompletedTask;
            });
            AddMediaCommands();
            AddCaptureCommands();
            AddPickerCommands();
            AddCommand("Onboarding wizard...", ShowOnboarding);
            // Runs after all commands exist, and shows the Settings page at start through
            // OnPageSelected.
            PageList.SelectedIndex = 0;
        }

        /// <summary>
        /// A repeated title replaces the stored command, but a second button is added and the first
        /// one keeps running the old delegate.
        /// </summary>
        public void AddCommand(string title, Func<Task> run)
        {
            _commands[title] = run;
            var button = new Button { Content = title, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Each click awaits the command in the click handler, so a long command does not block
            // the window.
            button.Click += async (_, _) => await run();
            CommandPanel.Children.Add(button);
        }

        /// <summary>
        /// Non-modal with this window as owner; the returned task is already complete, so callers
        /// do not wait for the tool to close.
        /// </summary>
        private Task ShowTool(Window window)
        {
            window.Show(this);
            return Task.CompletedTask;
        }

        private void OnPageSelected(object? sender, SelectionChangedEventArgs e)
        {
            // An index of -1, when the selection is cleared, keeps the current page shown.
            if (PageList.SelectedIndex >= 0)
            {
                int index = PageList.SelectedIndex;
                if (!_createdPages.TryGetValue(index, out var page))
                {
                    // The page is built only on its first selection and then reused, so its state
                    // stays across page switches.
                    page = _createdPages[index] = _pages[index].Create();
                }
                PageHost.Content = page;
            }
        }
    }
}
