using Avalonia.Controls;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class RecordingView : PageView
{
    private readonly RecordingViewModel _viewModel;

    public RecordingView()
    {
        InitializeComponent();
        _viewModel = UiViewModelFactoryAccessor.GetRequired().CreateRecordingViewModel();
        // Compiled bindings, including the embedded toolbar's, expect this RecordingViewModel.
        DataContext = _viewModel;
    }
}
