using Avalonia.Controls;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class AutoCaptureWindow : SurfaceWindow
{
    private AutoCaptureViewModel? _viewModel;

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
            // Hiding rather than closing keeps capture running, because closing stops and disposes
            // the view model.
            Hide();
        };
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        // Stop capture if running
        if (_viewModel != null)
        {
            _viewModel.StopCapture();
            _viewModel.Dispose();
            // Cleared so a later close does not stop or dispose it again.
            _viewModel = null;
        }
    }
}
