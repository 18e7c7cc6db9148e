/*
 * The common base of the view models, giving them ObservableObject's change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalviDex.UI.ViewModels
{
    public abstract class ViewModelBase : ObservableObject
    {
    }
}
