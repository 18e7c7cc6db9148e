using ZalviDex.Indexer;
using ZalviDex.RegionCapture.ScreenRecording;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Services
{
    /// <summary>
    /// Creates the view models that views and the main window open, with the services they need.
    /// </summary>
    public interface IUiViewModelFactory
    {
        /// <summary>
        /// An index folder view model editing <paramref name="settings"/> (new settings when null);
        /// <paramref name="settingsOnly"/> hides Save As and Upload, for hosts that only edit the settings.
        /// </summary>
        IndexFolderViewModel CreateIndexFolderViewModel(IndexerSettings? settings, bool settingsOnly);
        QrCodeGeneratorViewModel CreateQrCodeGeneratorViewModel();
        ImageAnalyzerViewModel CreateImageAnalyzerViewModel();
        RecordingViewModel CreateRecordingViewModel();
    }

    public class UiViewModelFactory : IUiViewModelFactory
    {
        private readonly IDialogService _dialogService;

        public UiViewModelFactory(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }

        public IndexFolderViewModel CreateIndexFolderViewModel(IndexerSettings? settings, bool settingsOnly) =>
            new(_dialogService, settings ?? new IndexerSettings(), settingsOnly);

        public QrCodeGeneratorViewModel CreateQrCodeGeneratorViewModel() => new(_dialogService);

        public ImageAnalyzerViewModel CreateImageAnalyzerViewModel() => new(_dialogService);

        public RecordingViewModel CreateRecordingViewModel() => new(new LinuxDiagnosticService());
    }

    /// <summary>
    /// Holds the factory that startup registers, for views that build their own view model.
    /// </summary>
    public static class UiViewModelFactoryAccessor
    {
        private static IUiViewModelFactory? _factory;

        public static void Register(IUiViewModelFactory factory) => _factory = factory;

        public static IUiViewModelFactory GetRequired() =>
            _factory ?? throw new InvalidOperationException("No view model factory is registered; startup registers it.");
    }
}
