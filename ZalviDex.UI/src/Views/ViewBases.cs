/*
 * Base Avalonia window and page types; the surface window and page view add the zalvidex-surface
 * style class, while the overlay window adds none.
 */
using Avalonia.Controls;

namespace ZalviDex.UI.Views
{
    public class OverlayWindow : Window
    {
        public OverlayWindow()
        {
        }
    }

    public class SurfaceWindow : Window
    {
        public SurfaceWindow()
        {
            Classes.Add("zalvidex-surface");
        }
    }

    public class PageView : Border
    {
        public PageView()
        {
            // Uses the same class as the surface window, so one style selector reaches both.
            Classes.Add("zalvidex-surface");
        }
    }
}
