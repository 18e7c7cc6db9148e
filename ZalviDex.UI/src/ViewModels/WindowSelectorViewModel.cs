/*
 * Lists the windows from IWindowService and reports the choice through CloseRequested: the
 * selected window on Capture, null on Cancel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// The open windows, topmost first; Capture hands the chosen one to the host, Cancel hands none.
    /// </summary>
    public sealed partial class WindowSelectorViewModel : ViewModelBase
    {
        private readonly IWindowService _windowService;

        public WindowSelectorViewModel(IWindowService windowService)
        {
            _windowService = windowService;
            Refresh();
        }

        public event Action<WindowInfo?>? CloseRequested;

        [ObservableProperty] private IReadOnlyList<WindowInfo> _windows = [];

        /// <summary>
        /// Each selection change re-evaluates CanCapture, so Capture is disabled while nothing is
        /// selected.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CaptureCommand))]
        private WindowInfo? _selectedWindow;

        /// <summary>
        /// Reverses the order the service returns and copies it into an array, so the whole list is
        /// replaced at once.
        /// </summary>
        [RelayCommand]
        private void Refresh() => Windows = _windowService.GetAllWindows().Reverse().ToArray();

        [RelayCommand]
        private void Cancel() => CloseRequested?.Invoke(null);

        [RelayCommand(CanExecute = nameof(CanCapture))]
        private void Capture() => CloseRequested?.Invoke(SelectedWindow);

        private bool CanCapture() => SelectedWindow != null;
    }
}
