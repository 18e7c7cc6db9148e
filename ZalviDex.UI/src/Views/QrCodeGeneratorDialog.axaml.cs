/*
 * Loads the dialog's XAML layout when constructed and, after closing, disposes its data context if
 * disposable, before the base close handling runs.
 */
using System;
using Avalonia.Markup.Xaml;

namespace ZalviDex.UI.Views;

public partial class QrCodeGeneratorDialog : SurfaceWindow
{
    public QrCodeGeneratorDialog()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Dispose VM when window closes
        if (DataContext is IDisposable disposable)
        {
            disposable.Dispose();
        }
        base.OnClosed(e);
    }
}
