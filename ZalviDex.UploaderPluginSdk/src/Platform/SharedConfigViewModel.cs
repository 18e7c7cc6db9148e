using Avalonia.Controls;

namespace ZalviDex.Uploaders.PluginSdk.Platform
{
    /// <summary>
    /// The one view model that every open settings view of an uploader shows, so the views show and edit one set of
    /// values; it is dropped when its last view closes.
    /// </summary>
    public sealed class SharedConfigViewModel<T> where T : class
    {
        private int _views;

        public T? Current { get; private set; }

        /// <summary>
        /// Shows the current view model in the view, made by <paramref name="create"/> when no view is open.
        /// </summary>
        public Control Show(Control view, Func<T> create)
        {
            view.DataContext = Current ??= create();
            view.AttachedToLogicalTree += (_, _) => _views++;
            view.DetachedFromLogicalTree += (_, _) => Current = --_views == 0 ? null : Current;
            return view;
        }
    }
}
