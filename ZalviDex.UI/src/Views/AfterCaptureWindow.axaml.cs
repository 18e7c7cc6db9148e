/*
 * Loads its Avalonia markup and, once its data context is an AfterCaptureViewModel, closes itself
 * with whatever result that view model raises through CloseRequested.
 */
using Avalonia.Controls;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class AfterCaptureWindow : SurfaceWindow
{
    public AfterCaptureWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Continue and Cancel close the window with true and false.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is AfterCaptureViewModel viewModel)
        {
            // Close(result) hands the value to any caller awaiting ShowDialog on this window.
            viewModel.CloseRequested += result => Close(result);
        }
    }

    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
