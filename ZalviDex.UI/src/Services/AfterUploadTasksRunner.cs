/*
 * Runs the chosen after-upload tasks on the URLs of the successful results, in a fixed order:
 * shorten, copy, open, share, QR code, then a window. Each task is a separate flag test, so any
 * mix of flags runs, and every later task sees the shortened URLs.
 */
using Avalonia.Controls;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.UI.Views;
using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.UI.Services
{
    /// <summary>
    /// The after-upload tasks in their plainest form: copy the URLs, open or share them (a mailto: link), show each as a
    /// QR code, or show them in a window with Copy and Open. The shortener task shortens them through the default URL shortener destination first.
    /// </summary>
    public static class AfterUploadTasksRunner
    {
        public static async Task RunAsync(IReadOnlyList<UploadResult> results, AfterUploadTasks tasks, IDialogService dialogService)
        {
            // Failed results are dropped. When none are left, no task runs, not even the window.
            var urls = results.Where(result => result.IsSuccess).Select(result => result.URL).ToList();
            if (urls.Count == 0)
            {
                return;
            }
            if (tasks.HasFlag(AfterUploadTasks.UseURLShortener))
            {
                // Each URL is replaced in place when shortening works. A failed shortening keeps
                // the long URL and only logs the response, so one failure does not stop the
                // others.
                for (int i = 0; i < urls.Count; i++)
                {
                    var shortened = await UploadService.Instance.ShortenUrlAsync(urls[i]);
                    if (shortened.IsSuccess)
                    {
                        urls[i] = shortened.URL;
                    }
                    else
                    {
                        DebugHelper.WriteLine($"URL not shortened: {shortened.Response}");
                    }
                }
            }
            if (tasks.HasFlag(AfterUploadTasks.CopyURLToClipboard))
            {
                // Several URLs go to the clipboard as one text, one per line.
                await dialogService.SetClipboardTextAsync(string.Join(Environment.NewLine, urls));
            }
            if (tasks.HasFlag(AfterUploadTasks.OpenURL))
            {
                urls.ForEach(ShellHelper.Open);
            }
            if (tasks.HasFlag(AfterUploadTasks.ShareURL))
            {
                // The URL is escaped as the body of a mailto link with no recipient, so characters
                // such as & or ? stay inside the body.
                urls.ForEach(url => ShellHelper.Open("mailto:?body=" + Uri.EscapeDataString(url)));
            }
            if (tasks.HasFlag(AfterUploadTasks.ShowQRCode))
            {
                foreach (var url in urls)
                {
                    // One non-modal QR dialog opens per URL, each with its own view model.
                    var viewModel = UiViewModelFactoryAccessor.GetRequired().CreateQrCodeGeneratorViewModel();
                    viewModel.InputText = url;
                    new QrCodeGeneratorDialog { DataContext = viewModel }.Show();
                }
            }
            if (tasks.HasFlag(AfterUploadTasks.ShowAfterUploadWindow))
            {
                var copy = new Button { Content = "Copy" };
                // The handlers capture the urls list, so Copy and Open use the same, possibly
                // shortened, URLs shown in the text block.
                copy.Click += async (_, _) => await dialogService.SetClipboardTextAsync(string.Join(Environment.NewLine, urls));
                var open = new Button { Content = "Open" };
                open.Click += (_, _) => urls.ForEach(ShellHelper.Open);
                new Window
                {
                    Title = "Uploaded",
                    SizeToContent = SizeToContent.WidthAndHeight,
                    Content = new StackPanel
                    {
                        Margin = new Avalonia.Thickness(16),
                        Spacing = 8,
                        Children =
                        {
                            new SelectableTextBlock { Text = string.Join(Environment.NewLine, urls) },
                            new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { copy, open } }
                        }
                    }
                }.Show();
            }
        }
    }
}
