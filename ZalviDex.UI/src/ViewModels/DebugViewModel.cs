using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// The Debug page: the program's log, its folders, and the secret store's state.
    /// </summary>
    public sealed partial class DebugViewModel : ViewModelBase
    {
        public DebugViewModel()
        {
            DebugHelper.LineWritten += _ => Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(LogContent)));
            (SecretStoreStatus, SecretStoreDetails) = SecretStore.Describe();
        }

        public string LogContent => string.Join(Environment.NewLine, DebugHelper.Lines);

        public string SecretStoreBackend => SecretStore.Backend;

        public string SecretStoreStatus { get; }

        public string SecretStoreDetails { get; }

        [RelayCommand]
        private void OpenLogsFolder() => ShellHelper.OpenFolder(DebugHelper.LogFolder);

        [RelayCommand]
        private void OpenSettingsFolder() => ShellHelper.OpenFolder(SettingsManager.PersonalFolder);

        [RelayCommand]
        private async Task CopyLog(IClipboard? clipboard)
        {
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(LogContent);
            }
        }

        [RelayCommand]
        private void ClearLog()
        {
            DebugHelper.Clear();
            OnPropertyChanged(nameof(LogContent));
        }

        /// <summary>
        /// Uploads this month's log file; the outcome is written to the log.
        /// </summary>
        [RelayCommand]
        private async Task UploadLog()
        {
            var result = await UploadService.Instance.UploadFileAsync(DebugHelper.LogFilePath);
            DebugHelper.WriteLine(result.IsSuccess ? $"Log uploaded: {result.URL}" : $"Log upload failed: {result.Response}");
        }
    }
}
