/*
 * Code-behind for an Avalonia control that turns a double tap on a media item into a command on
 * the explorer view model, navigating into folders by path and opening other items.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using ZalviDex.UI.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Avalonia.VisualTree;

namespace ZalviDex.UI.Views
{
    public partial class ProviderExplorerView : UserControl
    {
        public ProviderExplorerView()
        {
            InitializeComponent();
        }

        private void OnItemDoubleTapped(object? sender, TappedEventArgs e)
        {
            // A tap on a control not bound to a MediaItemViewModel, or a view without an explorer
            // view model, is ignored.
            if (sender is Control control && control.DataContext is MediaItemViewModel item)
            {
                // We need access to the ViewModel that owns the commands (the parent DataContext/ViewModel).
                if (DataContext is ProviderExplorerViewModel vm)
                {
                    if (item.Item.IsFolder)
                    {
                        // The folder command takes the item's path, while the open command below
                        // takes the whole item view model.
                        vm.NavigateToFolderCommand.Execute(item.Item.Path);
                    }
                    else
                    {
                        vm.OpenItemCommand.Execute(item);
                    }
                }
            }
        }
    }
}
