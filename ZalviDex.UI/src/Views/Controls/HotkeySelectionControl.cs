/*
 * Builds one workflow row in code: a hotkey button bound to HotkeyText, the description, the
 * status text and an Edit button. Clicking the hotkey button suspends HotkeyManager and starts
 * recording. The tunnelling key handler then takes the next non-modifier key, and Commit stores
 * the hotkey on the model and registers all hotkeys again, saving when RegisterOnCommit is true.
 * Edit opens WorkflowEditorView as a modal dialog over the owning window and, when it returns
 * true, registers and saves the hotkeys.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ZalviDex.Core;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views.Controls
{
    /// <summary>
    /// A workflow row (DataContext: HotkeyItemViewModel): click the hotkey, press the keys (Escape cancels);
    /// with RegisterOnCommit the new hotkey is registered and the list saved at once. Edit opens the workflow editor.
    /// </summary>
    public class HotkeySelectionControl : UserControl
    {
        public static readonly StyledProperty<bool> RegisterOnCommitProperty =
            AvaloniaProperty.Register<HotkeySelectionControl, bool>(nameof(RegisterOnCommit), true);

        /// <summary>
        /// Shared by every instance, so SetDebugCallback replaces it for all rows.
        /// </summary>
        private static Action<string>? _debug;
        private readonly Button _hotkeyButton;
        /// <summary>
        /// True between the hotkey button's click and the next non-modifier key.
        /// </summary>
        private bool _recording;

        public HotkeySelectionControl()
        {
            _hotkeyButton = new Button { MinWidth = 170, [!ContentProperty] = new Binding(nameof(HotkeyItemViewModel.HotkeyText)) };
            _hotkeyButton.Click += (_, _) => StartRecording();
            var edit = new Button { Content = "Edit" };
            edit.Click += async (_, _) => await EditAsync();
            var description = new TextBlock { VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding(nameof(HotkeyItemViewModel.Description)) };
            var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding(nameof(HotkeyItemViewModel.StatusText)) };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 12 };
            grid.Children.AddRange([_hotkeyButton, description, status, edit]);
            // Columns follow the order the children were added: button, description, status, Edit.
            for (int i = 0; i < grid.Children.Count; i++) Grid.SetColumn(grid.Children[i], i);
            Content = grid;
            // Tunnel routing gives this control the keys before the focused button. Marking them
            // handled keeps a recorded key such as Space or Enter from acting as a click.
            AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        }

        public event EventHandler? HotkeyChanged;

        public bool RegisterOnCommit
        {
            get => GetValue(RegisterOnCommitProperty);
            set => SetValue(RegisterOnCommitProperty, value);
        }

        public static void SetDebugCallback(Action<string>? callback) => _debug = callback;

        private HotkeyItemViewModel? Item => DataContext as HotkeyItemViewModel;

        private void StartRecording()
        {
            if (Item == null) return;
            _recording = true;
            HotkeyManager.Instance.Suspend();
            // The status becomes Recording and the row refreshes before the prompt replaces the
            // button's bound text.
            Item.Model.Hotkey.Status = HotkeyStatus.Recording;
            Item.Refresh();
            _hotkeyButton.Content = "Press a key combination...";
            // Focus keeps the key presses routed through this control.
            _hotkeyButton.Focus();
            _debug?.Invoke($"Recording a hotkey for \"{Item.Description}\"");
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (!_recording || Item is not { } item) return;
            // Every key is consumed while recording, modifiers included.
            e.Handled = true;
            // A lone modifier keeps recording going. The held modifiers are read from KeyModifiers
            // when the main key arrives, so holding Ctrl+Shift and then pressing S gives
            // Ctrl+Shift+S.
            if (e.Key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin) return;
            _recording = false;
            // Restores the binding that the prompt text replaced.
            _hotkeyButton.Bind(ContentProperty, new Binding(nameof(HotkeyItemViewModel.HotkeyText)));
            if (e.Key == Key.Escape)
            {
                _debug?.Invoke("Recording cancelled");
                // Escape commits the existing hotkey again, which resets its status and registers
                // the hotkeys after the suspension. HotkeyChanged is not raised.
                Commit(item, item.Model.Hotkey);
                return;
            }
            // X11 gives the Print Screen key as Key.Print.
            var hotkey = new HotkeyInfo { Key = e.Key == Key.Print ? Key.PrintScreen : e.Key, Modifiers = e.KeyModifiers };
            // IsHotkeyFree only feeds the debug message; the hotkey is committed either way.
            _debug?.Invoke($"Pressed {hotkey}: {(HotkeyManager.Instance.IsHotkeyFree(hotkey, item.Model) ? "free" : "already in use")}");
            Commit(item, hotkey);
            HotkeyChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Commit(HotkeyItemViewModel item, HotkeyInfo hotkey)
        {
            item.Model.Hotkey = hotkey;
            // The status is reset on the object the model now holds, before the hotkeys are
            // registered again.
            hotkey.Status = HotkeyStatus.NotConfigured;
            HotkeyManager.Instance.RegisterHotkeys();
            // Registration always happens so the suspension ends; saving happens only when
            // RegisterOnCommit is true.
            if (RegisterOnCommit)
            {
                HotkeyManager.Instance.Save();
                _debug?.Invoke($"{hotkey}: {item.StatusText}");
            }
            item.Refresh();
        }

        private async Task EditAsync()
        {
            // A Window is needed as the owner of the modal dialog; without one nothing happens.
            if (Item is not { } item || TopLevel.GetTopLevel(this) is not Window owner) return;
            var editor = new WorkflowEditorView { DataContext = new WorkflowEditorViewModel(item.Model) };
            if (await editor.ShowDialog<bool>(owner))
            {
                // WorkflowEditorViewModel.Save writes the settings but does not register hotkeys,
                // so registering and saving happen here on true.
                HotkeyManager.Instance.RegisterHotkeys();
                HotkeyManager.Instance.Save();
                item.Refresh();
            }
        }
    }
}
