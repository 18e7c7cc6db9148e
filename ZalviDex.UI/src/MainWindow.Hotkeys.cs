using Avalonia.Controls;
using Avalonia.Threading;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;

namespace ZalviDex.UI
{
    public partial class MainWindow
    {
        private readonly Dictionary<string, Func<Task>> _commands = new();

        /// <summary>
        /// Runs the command of this title, or shows the page of this title; a workflow's job runs here.
        /// </summary>
        public Task RunCommand(string title)
        {
            if (_commands.TryGetValue(title, out var run)) return run();
            int page = _pages.FindIndex(p => p.Title == title);
            if (page >= 0) PageList.SelectedIndex = page;
            else DebugHelper.WriteLine($"No command \"{title}\" to run in this build.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs a workflow's job; the capture, auto capture, index folder and recording jobs run with the workflow's own settings.
        /// </summary>
        public Task RunWorkflow(HotkeySettings workflow) => workflow.Job switch
        {
            _ when CaptureJobs.TryGetValue(workflow.Job, out var kind) => CaptureManager.CaptureAsync(kind, workflow.TaskSettings),
            "Auto capture" => ShowAutoCapture(workflow.TaskSettings),
            WorkflowJobs.IndexFolder => ShowTool(new IndexFolderView
            {
                DataContext = UiViewModelFactoryAccessor.GetRequired().CreateIndexFolderViewModel(workflow.Clone().IndexFolderSettings, false)
            }),
            "Recording" => ToggleRecording(workflow.TaskSettings),
            _ => RunCommand(workflow.Job)
        };

        /// <summary>
        /// Shows the Recording page and starts a recording with the task's video settings, or stops the one that runs.
        /// </summary>
        private Task ToggleRecording(TaskSettings taskSettings)
        {
            RunCommand("Recording");
            return ((RecordingViewModel)((Control)PageHost.Content!).DataContext!).ToggleRecordingAsync(taskSettings);
        }

        /// <summary>
        /// Loads the workflows, registers their hotkeys, and runs a workflow's job when its hotkey is pressed.
        /// </summary>
        public void StartHotkeys()
        {
            HotkeyManager.Instance.Load();
            HotkeyManager.Instance.HotkeyTriggered += workflow => Dispatcher.UIThread.Post(() => RunWorkflow(workflow));
            HotkeyManager.Instance.RegisterHotkeys();
        }
    }
}
