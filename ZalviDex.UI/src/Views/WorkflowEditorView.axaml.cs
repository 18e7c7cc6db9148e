/*
 * Code-behind for a workflow editor dialog that records a hotkey and closes with a true or false
 * result. Clicking the hotkey button turns recording on, and a key handler then writes the next
 * non-modifier key and its modifiers into the view model, or Escape cancels. OK saves through the
 * view model and closes with true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ZalviDex.Common;
using ZalviDex.RegionCapture;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views
{
    public partial class WorkflowEditorView : SurfaceWindow
    {
		public WorkflowEditorView()
		{
            DebugHelper.WriteLine("[WorkflowEditorView] ctor start");
            InitializeComponent();
            // Tunnel routing lets the window see key presses before the focused button does, so a
            // recorded key can be marked handled before it reaches the button.
            AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            DebugHelper.WriteLine("[WorkflowEditorView] InitializeComponent completed");
            Opened += (_, _) => DebugHelper.WriteLine("[WorkflowEditorView] Opened");
            Closing += (_, _) => DebugHelper.WriteLine("[WorkflowEditorView] Closing");
            Closed += (_, _) => DebugHelper.WriteLine("[WorkflowEditorView] Closed");
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
        private bool _isRecording;

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (!_isRecording) return;

            // Modifier-only presses are also marked handled, so holding Ctrl keeps recording going
            // until a real key arrives.
            e.Handled = true;

            // Ignore modifier-only presses
            if (IsModifier(e.Key)) return;

            // Escape cancels recording without changing the hotkey
            if (e.Key == Key.Escape)
            {
                StopRecording();
                return;
            }

            if (DataContext is WorkflowEditorViewModel vm)
            {
                // X11 gives the Print Screen key as Key.Print.
                vm.SelectedKey = e.Key == Key.Print ? Key.PrintScreen : e.Key;
                // Modifiers are read from the final key press, so Ctrl+Shift+A stores both Ctrl
                // and Shift with A.
                vm.SelectedModifiers = e.KeyModifiers;
            }

            StopRecording();
        }

        private void HotkeyButton_Click(object? sender, RoutedEventArgs e)
        {
            _isRecording = true;
            if (DataContext is WorkflowEditorViewModel vm) vm.IsRecording = true;
            (sender as Button)?.Focus();
        }

        private void StopRecording()
        {
            // This flag gates OnKeyDown, and vm.IsRecording is reset along with it.
            _isRecording = false;
            if (DataContext is WorkflowEditorViewModel vm) vm.IsRecording = false;
        }

        private void OnKeyUp(object? sender, KeyEventArgs e)
        {
        }

        private bool IsModifier(Key key)
        {
            return key == Key.LeftShift || key == Key.RightShift || key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt || key == Key.LWin || key == Key.RWin;
        }

        private void OkButton_Click(object? sender, RoutedEventArgs e)
        {
            // If DataContext is not the view model, OK does nothing and the window stays open.
            if (DataContext is WorkflowEditorViewModel vm)
            {
                vm.Save();
                Close(true);
            }
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }
    }
}
