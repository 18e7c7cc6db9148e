using Avalonia.Controls;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.UI.Services
{
    /// <summary>
    /// The after-upload tasks in their plainest form: copy the URLs, open them, or show them in a window.
    /// </summary>
    public static class AfterUploadTasksRunner
    {
        public static async Task RunAsync(IReadOnlyList<UploadResult> results, AfterUploadTasks tasks, IDialogService dialogService)
        {
            var urls = results.Where(result => result.IsSuccess).Select(result => result.URL).ToList();
            if (urls.Count == 0)
            {
                return;
            }
            if (tasks.HasFlag(AfterUploadTasks.CopyURLToClipboard))
            {
                await dialogService.SetClipboardTextAsync(string.Join(Environment.NewLine, urls));
            }
            if (tasks.HasFlag(AfterUploadTasks.OpenURL))
            {
                urls.ForEach(ShellHelper.Open);
            }
            if (tasks.HasFlag(AfterUploadTasks.ShowAfterUploadWindow))
            {
                new Window
                {
                    Title = "Uploaded",
                    SizeToContent = SizeToContent.WidthAndHeight,
                    Content = new SelectableTextBlock { Text = string.Join(Environment.NewLine, urls), Margin = new Avalonia.Thickness(16) }
                }.Show();
            }
        }
    }
}
