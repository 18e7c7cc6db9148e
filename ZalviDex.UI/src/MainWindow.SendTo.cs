/*
 * Handles paths given to the program at start: HandleSendToAsync picks an action, from the
 * remembered action for the selection's scope or from a modal prompt, and RunSendToAsync runs it
 * over the matching files, images or folders. Every action goes through RunBatchAsync, which can
 * ask for confirmation on large batches and runs items all at once or one after another. Uploads
 * append their results to the upload result text, and window-based actions count as done when
 * their window closes. ShowAssistant opens the assistant overlay beside the main window.
 */
using Avalonia;
using Avalonia.Controls;
using ZalviDex.Assistant;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;
using ZalviDex.UI.Views.Dialogs;
using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.UI
{
    /// <summary>
    /// Files and folders the program was started with ("Send to"), and the assistant overlay.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>More items than this are confirmed first under SendToBatchExecutionPolicy.ConfirmBeforeOpeningMoreThanThreshold.</summary>
        public const int SendToBatchThreshold = 5;

        /// <summary>
        /// Runs the action remembered for the selection's scope, else the one chosen in the prompt.
        /// </summary>
        public async Task HandleSendToAsync(IReadOnlyList<string> paths)
        {
            // The prompt's view model is built even when an action is remembered, because its
            // Scope is the lookup key and its Files, Images and Folders lists feed RunSendToAsync.
            var settings = SettingsManager.Settings.DefaultTaskSettings;
            var selection = new SendToPromptViewModel(paths, settings);
            if (!settings.RememberedSendToActions.TryGetValue(selection.Scope, out var action))
            {
                // The prompt is modal, so ChosenAction is read only after it closes.
                await new SendToPromptWindow { DataContext = selection }.ShowDialog(this);
                action = selection.ChosenAction;
            }
            DebugHelper.WriteLine($"Send to: {action} for {selection.SelectionSummary}.");
            await RunSendToAsync(action, selection);
        }

        public async Task RunSendToAsync(SendToAction action, SendToPromptViewModel selection)
        {
            // The batch policy is read again on each call, so a changed setting applies to the
            // next Send to.
            var policy = SettingsManager.Settings.DefaultTaskSettings.SendToBatchPolicy;
            switch (action)
            {
                // Every file is uploaded before any result reaches the after-upload runner; a
                // declined confirmation hands it an empty array.
                case SendToAction.UploadNow:
                    var results = await RunBatchAsync(selection.Files, policy, UploadAsync);
                    await AfterUploadTasksRunner.RunAsync(results, SettingsManager.Settings.DefaultTaskSettings.AfterUploadJob, new DialogService());
                    break;
                // Activate brings the main window forward so the per-file results appear in its
                // upload text; these results are not passed on.
                case SendToAction.OpenUploadContent:
                    Activate();
                    await RunBatchAsync(selection.Files, policy, UploadAsync);
                    break;
                case SendToAction.OpenImageEditor:
                    // ShellOpen is wrapped in a completed Task<bool> to fit the Func<string,
                    // Task<T>> that RunBatchAsync takes.
                    await RunBatchAsync(selection.Images, policy, path => Task.FromResult(ShellOpen(path)));
                    break;
                case SendToAction.PinToScreen:
                    // Each item finishes only when its pin window closes, so under
                    // OpenSequentially the next window opens after the previous one is closed.
                    await RunBatchAsync(selection.Images, policy, path => ShowUntilClosedAsync(new PinToScreenWindow(path)));
                    break;
                case SendToAction.IndexFolders:
                    // The view's DataContext is cast to IndexFolderViewModel, so the view must set
                    // that view model itself; an action not listed in this switch does nothing.
                    await RunBatchAsync(selection.Folders, policy, folder =>
                    {
                        var view = new IndexFolderView();
                        ((IndexFolderViewModel)view.DataContext!).FolderPath = folder;
                        return ShowUntilClosedAsync(view);
                    });
                    break;
            }
        }

        public void ShowAssistant()
        {
            // The overlay opens 80 pixels right of and 40 pixels below the main window's position,
            // with no owner.
            var window = new AssistantOverlayWindow { Position = Position + new PixelPoint(80, 40), Height = 720 };
            window.Initialize(new AssistantViewModel(new AssistantEngine(OcrLanguageData.CreateService()), new DialogService()));
            window.Show();
        }

        /// <summary>
        /// Returns one result per item in input order, or an empty array when the user declines the
        /// confirmation.
        /// </summary>
        private async Task<T[]> RunBatchAsync<T>(IReadOnlyList<string> items, SendToBatchExecutionPolicy policy, Func<string, Task<T>> run)
        {
            // With threshold 5 under the confirm policy, 6 items ask first and 5 do not; declining
            // skips every item.
            if (policy == SendToBatchExecutionPolicy.ConfirmBeforeOpeningMoreThanThreshold && items.Count > SendToBatchThreshold
                && !await new ConfirmationDialog("Send to", $"Open {items.Count} items?").ShowDialog<bool>(this))
            {
                return [];
            }
            // Every policy other than OpenSequentially starts all items together, including the
            // confirm policy once confirmed.
            if (policy != SendToBatchExecutionPolicy.OpenSequentially)
            {
                // Task.WhenAll keeps results in input order even when the items finish in a
                // different order.
                return await Task.WhenAll(items.Select(run));
            }
            var results = new List<T>();
            foreach (var item in items)
            {
                // Each item is awaited before the next one starts.
                results.Add(await run(item));
            }
            return results.ToArray();
        }

        private async Task<UploadResult> UploadAsync(string path)
        {
            var result = await UploadService.Instance.UploadFileAsync(path);
            // The line is appended, not replaced, so a batch builds one line per file; parallel
            // uploads add their lines in completion order.
            _uploadResultText!.Text += $"{Path.GetFileName(path)}: {(result.IsSuccess ? result.URL : result.Response)}{Environment.NewLine}";
            return result;
        }

        private static bool ShellOpen(string path)
        {
            // Always returns true, since the shell call gives back no result to pass on.
            ShellHelper.Open(path);
            return true;
        }

        private Task<bool> ShowUntilClosedAsync(Window window)
        {
            // The task completes only when the window closes; TrySetResult leaves it unchanged if
            // Closed is raised again.
            var closed = new TaskCompletionSource<bool>();
            window.Closed += (_, _) => closed.TrySetResult(true);
            window.Show(this);
            return closed.Task;
        }
    }
}
