using Avalonia.Controls;
using Avalonia.Layout;
using ZalviDex.Common;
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
        private readonly List<(string Title, Func<Control> Create)> _pages = new()
        {
            ("Settings", () => new SettingsView()),
            ("Tools", () => new ToolsView()),
            ("Debug", () => new DebugView()),
            ("About", () => new AboutView()),
            ("Theme showcase", () => new ThemeShowcaseView()),
        };

        public MainWindow()
        {
            InitializeComponent();
            PageList.ItemsSource = _pages.Select(page => page.Title).ToList();
            AddCommand("Confirmation dialog", async () => DebugHelper.WriteLine(
                $"Confirmation dialog returned {await new ConfirmationDialog("Confirm", "Do you want to continue?").ShowDialog<bool>(this)}"));
            AddCommand("Open image choice dialog", async () => DebugHelper.WriteLine(
                $"Open image choice dialog returned {await new OpenImageChoiceDialog().ShowDialog<OpenImageChoice>(this)}"));
            PageList.SelectedIndex = 0;
        }

        public IReadOnlyList<string> PageTitles => _pages.Select(page => page.Title).ToList();

        public Button AddCommand(string title, Func<Task> run)
        {
            var button = new Button { Content = title, HorizontalAlignment = HorizontalAlignment.Stretch };
            button.Click += async (_, _) => await run();
            CommandPanel.Children.Add(button);
            return button;
        }

        private void OnPageSelected(object? sender, SelectionChangedEventArgs e)
        {
            if (PageList.SelectedIndex >= 0)
            {
                PageHost.Content = _pages[PageList.SelectedIndex].Create();
            }
        }
    }
}
