/*
 * Checks the main window shell, the About page and two modal dialogs in the headless app. The
 * shell test selects each page title in the list and checks the view type placed in the host. The
 * dialog tests start ShowDialog, click a button through Click, and await the dialog's result.
 * Click raises the routed click event and runs the queued dispatcher jobs, so the handlers have
 * run before the result is awaited.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ZalviDex.UI;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;
using ZalviDex.UI.Views.Dialogs;

namespace ZalviDex.Tests
{
    public class ShellTests
    {
        [AvaloniaFact]
        public void MainWindow_ShowsEachPage()
        {
            var window = new MainWindow();
            window.Show();
            var list = window.FindControl<ListBox>("PageList")!;
            var host = window.FindControl<ContentControl>("PageHost")!;
            var expected = new Dictionary<string, Type>
            {
                ["Settings"] = typeof(SettingsView),
                ["Tools"] = typeof(ToolsView),
                ["Debug"] = typeof(DebugView),
                ["About"] = typeof(AboutView),
                ["Theme showcase"] = typeof(ThemeShowcaseView),
            };
            foreach (var (title, type) in expected)
            {
                // The list items are the page titles themselves, so setting SelectedItem to a
                // title string switches the page.
                list.SelectedItem = title;
                Assert.IsType(type, host.Content);
            }
            Assert.Equal("ZalviDex", window.Title);
        }

        [AvaloniaFact]
        public void About_GroupsLoadedAssemblies()
        {
            var vm = new AboutViewModel();
            Assert.Contains(vm.AppAssemblies, a => a.Name == "ZalviDex.UI");
            Assert.Contains(vm.SystemAssemblies, a => a.Name == "System.Private.CoreLib");
            Assert.Contains(vm.ThirdPartyAssemblies, a => a.Name == "Avalonia.Base");
            // Every loaded assembly falls into exactly one of the three groups, so the group
            // counts add up to the total.
            Assert.Equal(vm.LoadedAssemblyCount, vm.AppAssemblyCount + vm.ThirdPartyAssemblyCount + vm.SystemAssemblyCount);
        }

        [AvaloniaFact]
        public async Task ConfirmationDialog_ReturnsButtonValue()
        {
            var owner = new Window();
            owner.Show();
            var dialog = new ConfirmationDialog("Title", "Message", "OK", "Cancel");
            // ShowDialog returns a task that completes when the dialog closes; the button click
            // below is what closes it.
            var result = dialog.ShowDialog<bool>(owner);
            Click(dialog.FindControl<Button>("ConfirmButton")!);
            Assert.True(await result);

            // Built without button labels, so the dialog's default confirm and cancel buttons are
            // used.
            var second = new ConfirmationDialog("Title", "Message");
            var secondResult = second.ShowDialog<bool>(owner);
            Click(second.FindControl<Button>("CancelButton")!);
            Assert.False(await secondResult);
        }

        [AvaloniaFact]
        public async Task OpenImageChoiceDialog_ReturnsChoiceOrCancel()
        {
            var owner = new Window();
            owner.Show();
            foreach (var (label, expected) in new[] { ("Replace Image", OpenImageChoice.ReplaceImage), ("Add as Shape", OpenImageChoice.AddAsShape) })
            {
                var dialog = new OpenImageChoiceDialog();
                var result = dialog.ShowDialog<OpenImageChoice>(owner);
                // The buttons are found by their label text, so the test depends on those exact
                // captions.
                Click(dialog.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == label));
                Assert.Equal(expected, await result);
            }
            var closed = new OpenImageChoiceDialog();
            var closedResult = closed.ShowDialog<OpenImageChoice>(owner);
            // Closing the window without choosing gives Cancel.
            closed.Close();
            Assert.Equal(OpenImageChoice.Cancel, await closedResult);
        }

        private static void Click(Button button)
        {
            // Raising ClickEvent runs the click handlers without pointer input, and RunJobs then
            // runs the work they queued on the UI thread.
            button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
        }
    }
}
