using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ZalviDex.Core;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;

namespace ZalviDex.UI
{
    /// <summary>
    /// The capture commands, with the program's default task settings, and the capture status line.
    /// </summary>
    public partial class MainWindow
    {
        private void AddCaptureCommands()
        {
            AddCommand("Capture full screen", () => CaptureManager.CaptureAsync(CaptureKind.FullScreen, SettingsManager.Settings.DefaultTaskSettings));
            AddCommand("Capture region", () => CaptureManager.CaptureAsync(CaptureKind.Region, SettingsManager.Settings.DefaultTaskSettings));
            AddCommand("Capture window", () => CaptureManager.CaptureAsync(CaptureKind.Window, SettingsManager.Settings.DefaultTaskSettings));
            AddCommand("Auto capture", () =>
            {
                var window = new AutoCaptureWindow();
                window.Initialize(new AutoCaptureViewModel(PlatformServices.ScreenCapture, SettingsManager.Settings.DefaultTaskSettings));
                return ShowTool(window);
            });
            var status = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0) };
            CommandPanel.Children.Add(status);
            CaptureManager.StatusReported += text => status.Text = text;
        }
    }
}
