using Avalonia.Threading;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.UI.Services;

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
        /// Runs a workflow's job; a capture job captures with the workflow's task settings.
        /// </summary>
        public Task RunWorkflow(HotkeySettings workflow) => CaptureJobs.TryGetValue(workflow.Job, out var kind)
            ? CaptureManager.CaptureAsync(kind, workflow.TaskSettings)
            : RunCommand(workflow.Job);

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
