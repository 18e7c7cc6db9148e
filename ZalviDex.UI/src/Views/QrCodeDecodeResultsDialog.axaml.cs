using System;
using Avalonia.Interactivity;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class QrCodeDecodeResultsDialog : SurfaceWindow
{
    public QrCodeDecodeResultsDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is QrCodeDecodeResultsViewModel vm)
        {
            // Lets the view model close this window by raising RequestClose, with the window's own
            // Close method attached as the handler.
            vm.RequestClose += Close;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing the window disposes any data context that implements IDisposable, before the
        // base close handling runs.
        if (DataContext is IDisposable disposable)
        {
            disposable.Dispose();
        }

        base.OnClosed(e);
    }
}
