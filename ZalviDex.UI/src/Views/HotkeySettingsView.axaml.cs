using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views.Controls;

namespace ZalviDex.UI.Views
{
    public partial class HotkeySettingsView : UserControl
    {
        /// <summary>
        /// Stays null until Loaded runs, and also if no DebugLogTextBox is found.
        /// </summary>
        private TextBox? _debugTextBox;

        public HotkeySettingsView()
        {
            InitializeComponent();
            DataContext = new HotkeySettingsViewModel();

            // Setup debug callback after loaded
            Loaded += (s, e) =>
            {
                // Looked up in Loaded so the XAML-built tree exists; a missing name leaves logging
                // unwired.
                _debugTextBox = this.FindControl<TextBox>("DebugLogTextBox");

                if (_debugTextBox != null)
                {
                    HotkeySelectionControl.SetDebugCallback(msg =>
                    {
                        // Post queues each append on the UI thread, so messages raised from any
                        // thread can update the TextBox.
                        Dispatcher.UIThread.Post(() =>
                        {
                            _debugTextBox.Text += msg + "\n";
                            // Moving the caret to the end keeps the newest message in view.
                            _debugTextBox.CaretIndex = _debugTextBox.Text?.Length ?? 0;
                        });
                    });
                    _debugTextBox.Text = "Debug log initialized. Try clicking a hotkey button...\n";
                }
            };
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
