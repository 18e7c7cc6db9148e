/*
 * Closes the window when its SendToPromptViewModel data context raises RequestClose, moving that
 * subscription whenever the data context changes and dropping it on close.
 */
using System;
using Avalonia.Controls;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class SendToPromptWindow : SurfaceWindow
{
    private SendToPromptViewModel? _viewModel;

    public SendToPromptWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Detach from the previous view model first so a replaced one can no longer close this
        // window.
        if (_viewModel != null)
        {
            _viewModel.RequestClose -= OnRequestClose;
        }

        base.OnDataContextChanged(e);

        // Any other context type leaves no subscription.
        _viewModel = DataContext as SendToPromptViewModel;
        if (_viewModel != null)
        {
            _viewModel.RequestClose += OnRequestClose;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.RequestClose -= OnRequestClose;
            _viewModel = null;
        }

        base.OnClosed(e);
    }

    private void OnRequestClose()
    {
        Close();
    }
}
