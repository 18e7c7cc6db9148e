/*
 * Answers the window queries of IWindowService against the X server; each public method opens its
 * own display connection through X11.Use and works on raw window ids. Position and visibility come
 * from GetBounds, which GetAllWindows and the single-window queries share, and activation goes
 * through the window manager when one advertises itself. Operations with no X implementation here
 * throw NotSupportedException.
 */
using System.Drawing;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.Core.Capture
{
    /// <summary>
    /// Top-level windows of the X server: the window manager's client list (_NET_CLIENT_LIST), or the root's
    /// mapped children when no window manager runs. Moving, showing and click-through are not built in.
    /// </summary>
    public sealed class X11WindowService : IWindowService
    {
        public nint GetForegroundWindow() => X11.Use(display =>
        {
            var active = X11.GetLongProperty(display, X11.XDefaultRootWindow(display), "_NET_ACTIVE_WINDOW");
            X11.XGetInputFocus(display, out nint focus, out _);
            // Prefers the first id in _NET_ACTIVE_WINDOW when it is above zero; when the property
            // is missing or holds 0, the input focus window is returned instead.
            return active?.FirstOrDefault() is > 0 and var window ? window : focus;
        });

        /// <summary>
        /// Raises the window; a running window manager (_NET_SUPPORTING_WM_CHECK) is asked to activate it (_NET_ACTIVE_WINDOW).
        /// </summary>
        public bool SetForegroundWindow(nint handle) => X11.Use(display =>
        {
            nint root = X11.XDefaultRootWindow(display);
            // A non-empty _NET_SUPPORTING_WM_CHECK means a window manager is present to receive
            // the activation request.
            if (X11.GetLongProperty(display, root, "_NET_SUPPORTING_WM_CHECK")?.Length > 0)
            {
                var message = new X11.XClientMessageEvent
                {
                    Type = X11.ClientMessage, Window = handle, MessageType = X11.XInternAtom(display, "_NET_ACTIVE_WINDOW", false), Format = 32, Data0 = 2
                };
                // The request goes to the root with both substructure masks so the window manager,
                // which listens for them on the root, receives it; Format 32 marks the data as
                // long-sized values.
                X11.XSendEvent(display, root, false, X11.SubstructureRedirectMask | X11.SubstructureNotifyMask, ref message);
            }
            // The raise runs either way, and the result reports only XRaiseWindow's return, not
            // whether activation took place.
            return X11.XRaiseWindow(display, handle) != 0;
        });

        public string GetWindowText(nint handle) => X11.Use(display => X11.GetTitle(display, handle));

        public string GetWindowClassName(nint handle) => throw new NotSupportedException();

        /// <summary>
        /// The window's rectangle on the screen, without its frame; empty when the window is gone.
        /// </summary>
        public Rectangle GetWindowBounds(nint handle) => X11.Use(display => GetBounds(display, handle, out _));

        public Rectangle GetWindowClientBounds(nint handle) => GetWindowBounds(handle);

        public bool IsWindowVisible(nint handle) => X11.Use(display =>
        {
            GetBounds(display, handle, out bool viewable);
            return viewable;
        });

        public bool IsWindowMaximized(nint handle) => throw new NotSupportedException();

        public bool IsWindowMinimized(nint handle) => throw new NotSupportedException();

        public bool ShowWindow(nint handle, int cmdShow) => throw new NotSupportedException();

        public bool SetWindowPos(nint handle, nint handleInsertAfter, int x, int y, int width, int height, uint flags) =>
            throw new NotSupportedException();

        /// <summary>
        /// The viewable top-level windows that have a title, topmost last.
        /// </summary>
        public WindowInfo[] GetAllWindows() => X11.Use(display =>
        {
            nint root = X11.XDefaultRootWindow(display);
            // The stacking list is ordered bottom to top, as are XQueryTree's children, so the
            // result has the topmost window last.
            var windows = X11.GetLongProperty(display, root, "_NET_CLIENT_LIST_STACKING") ?? QueryChildren(display, root);
            return windows
                .Select(window => (Info: new WindowInfo
                {
                    Handle = window,
                    Title = X11.GetTitle(display, window),
                    Bounds = GetBounds(display, window, out bool viewable)
                }, Viewable: viewable))
                .Where(window => window.Viewable && window.Info.Title.Length > 0 && !window.Info.Bounds.IsEmpty)
                .Select(window => window.Info)
                .ToArray();
        });

        public uint GetWindowProcessId(nint handle) => throw new NotSupportedException();

        /// <summary>
        /// Because GetAllWindows puts the topmost window last, LastOrDefault picks the topmost
        /// window whose title contains the text, ignoring case; no match gives 0.
        /// </summary>
        public nint SearchWindow(string windowTitle) =>
            GetAllWindows().LastOrDefault(window => window.Title.Contains(windowTitle, StringComparison.OrdinalIgnoreCase))?.Handle ?? 0;

        public bool ActivateWindow(nint handle) => throw new NotSupportedException();

        public bool SetWindowClickThrough(nint handle) => throw new NotSupportedException();

        private static nint[] QueryChildren(nint display, nint root)
        {
            // XQueryTree returns zero on failure; a root with no children also gives an empty
            // array.
            if (X11.XQueryTree(display, root, out _, out _, out nint children, out uint count) == 0 || children == 0)
            {
                return [];
            }
            var items = new nint[count];
            System.Runtime.InteropServices.Marshal.Copy(children, items, 0, items.Length);
            // The children array is allocated by Xlib, so it is copied into managed memory before
            // XFree releases it.
            X11.XFree(children);
            return items;
        }

        private static Rectangle GetBounds(nint display, nint window, out bool viewable)
        {
            viewable = false;
            if (X11.XGetWindowAttributes(display, window, out var attributes) == 0 ||
                !X11.XTranslateCoordinates(display, window, attributes.Root, 0, 0, out int x, out int y, out _))
            {
                return Rectangle.Empty;
            }
            // MapState equals IsViewable only when the window and all its ancestors are mapped.
            viewable = attributes.MapState == X11.IsViewable;
            return new Rectangle(x, y, attributes.Width, attributes.Height);
        }
    }
}
