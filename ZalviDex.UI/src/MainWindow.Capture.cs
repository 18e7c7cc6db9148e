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
        /// <summary>
        /// The capture commands by title; a workflow with one of these jobs captures with its own task settings.
        /// </summary>
        private static readonly Dictionary<string, CaptureKind> CaptureJobs = new()
        {
            ["Capture full screen"] = CaptureKind.FullScreen,
            ["Capture region"] = CaptureKind.Region,
            ["Capture window"] = CaptureKind.Window,
        };

        private void AddCaptureCommands()
        {
            foreach (var (title, kind) in CaptureJobs)
            {
                AddCommand(title, () => CaptureManager.CaptureAsync(kind, SettingsManager.Settings.DefaultTaskSettings));
            }
            AddCommand("Auto capture", () => ShowAutoCapture(SettingsManager.Settings.DefaultTaskSettings));
            var status = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0) };
            CommandPanel.Children.Add(status);
            CaptureManager.StatusReported += text => status.Text = text;
        }

        private Task ShowAutoCapture(TaskSettings taskSettings)
        {
            var window = new AutoCaptureWindow();
            window.Initialize(new AutoCaptureViewModel(PlatformServices.ScreenCapture, taskSettings));
            return ShowTool(window);
        }
    }
}
