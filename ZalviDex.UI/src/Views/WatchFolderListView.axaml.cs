/*
 * Loads the view's markup, then gives it a view model whose EditRequester shows the edit in a
 * modal WatchFolderDialog over the owning window, yielding false when the view has no window.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views
{
    public partial class WatchFolderListView : UserControl
    {
        public WatchFolderListView()
        {
            AvaloniaXamlLoader.Load(this);
            DataContext = new WatchFolderListViewModel
            {
                EditRequester = async edit => TopLevel.GetTopLevel(this) is Window owner
                    && await new WatchFolderDialog { DataContext = edit }.ShowDialog<bool>(owner)
            };
        }
    }
}
