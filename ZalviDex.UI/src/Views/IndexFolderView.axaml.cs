/*
 * Loads the window's markup, then supplies a factory-made view model when the markup set no
 * DataContext.
 */
using Avalonia.Controls;
using ZalviDex.UI.Services;

namespace ZalviDex.UI.Views;

public partial class IndexFolderView : SurfaceWindow
{
    public IndexFolderView()
    {
        // Runs first so any DataContext set in the markup is seen by the null check below.
        InitializeComponent();

        // Create default ViewModel if not set
        if (DataContext == null)
        {
            DataContext = UiViewModelFactoryAccessor.GetRequired().CreateIndexFolderViewModel(null, false);
        }
    }
}
