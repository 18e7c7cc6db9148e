using Avalonia;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// Texts of the views by key, from the app's string resources; an unknown key gives the key itself.
    /// </summary>
    public sealed class LangIndexer
    {
        public string this[string key]
        {
            get
            {
                var app = Application.Current;
                return app != null && app.TryGetResource(key, app.ActualThemeVariant, out var value) && value is string text
                    ? text
                    : key;
            }
        }
    }
}
