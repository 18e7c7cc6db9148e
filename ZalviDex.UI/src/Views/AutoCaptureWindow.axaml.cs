/*
 * Binds an auto-capture view model to a window that hides itself and shows a tray icon whenever
 * the view model raises MinimizeRequested, then stops and disposes that view model on close.
 * Initialize must be called after construction to set the DataContext and hook the event.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class AutoCaptureWindow : SurfaceWindow
{
    private AutoCaptureViewModel? _viewModel;
    private TrayIcon? _trayIcon;

    public AutoCaptureWindow()
    {
        InitializeComponent();
    }

    public AutoCaptureViewModel? ViewModel => _viewModel;

    public void Initialize(AutoCaptureViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;

        // Handle minimize-to-tray
        viewModel.MinimizeRequested += (_, _) =>
        {
            Hide();
            ShowTrayIcon();
        };
    }

    /// <summary>
    /// The tray icon of the hidden window; its menu shows the window again.
    /// </summary>
    private void ShowTrayIcon()
    {
        // The tray icon is built once, on the first minimize; later minimizes only make it visible
        // again.
        if (_trayIcon == null)
        {
            var show = new NativeMenuItem("Show auto capture");
            show.Click += (_, _) =>
            {
                Show();
                // The icon already exists by the time its menu can be clicked, so the
                // null-forgiving access holds.
                _trayIcon!.IsVisible = false;
            };
            _trayIcon = new TrayIcon
            {
                Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ZalviDex.UI/Assets/Logo.ico"))),
                ToolTipText = Title,
                Menu = new NativeMenu { show }
            };
        }
        _trayIcon.IsVisible = true;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        _trayIcon?.Dispose();

        // Stop capture if running
        if (_viewModel != null)
        {
            // Capture is stopped before disposal, and clearing the field makes any later close
            // skip this block.
            _viewModel.StopCapture();
            _viewModel.Dispose();
            _viewModel = null;
        }
    }
}
