/*
 * Declares the libX11 entry points and struct layouts that the capture and window code call
 * through P/Invoke, plus helpers that wrap a display connection and read window properties. Use
 * opens a connection, hands it to a callback and closes it afterwards even if the callback throws;
 * the property helpers take that connection and release each buffer Xlib returns to them with
 * XFree.
 */
using System.Runtime.InteropServices;

namespace ZalviDex.Core.Capture
{
    /// <summary>
    /// The libX11 calls the capture and window services use; each operation opens its own connection.
    /// </summary>
    internal static class X11
    {
        private const string Lib = "libX11.so.6";
        public const int ZPixmap = 2;
        public const int IsViewable = 2;
        public const int ClientMessage = 33;
        public const nint SubstructureNotifyMask = 1 << 19, SubstructureRedirectMask = 1 << 20;

        /// <summary>
        /// Mirrors only the leading fields of Xlib's XImage; PtrToStructure reads these and ignores
        /// the rest, so their order and types must match the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct XImage
        {
            public int Width, Height, XOffset, Format;
            public nint Data;
            public int ByteOrder, BitmapUnit, BitmapBitOrder, BitmapPad, Depth, BytesPerLine, BitsPerPixel;
        }

        /// <summary>
        /// Field order follows Xlib's XWindowAttributes on 64-bit builds, where long and pointer
        /// fields are 8 bytes, hence nint.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct XWindowAttributes
        {
            public int X, Y, Width, Height, BorderWidth, Depth;
            public nint Visual, Root;
            public int Class, BitGravity, WinGravity, BackingStore;
            public nint BackingPlanes, BackingPixel;
            public int SaveUnder;
            public nint Colormap;
            public int MapInstalled, MapState;
            public nint AllEventMasks, YourEventMask, DoNotPropagateMask;
            public int OverrideRedirect;
            public nint Screen;
        }

        /// <summary>
        /// Size pads the struct to the full XEvent union, since XSendEvent reads a whole XEvent
        /// from the pointer it is given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 192)]
        public struct XClientMessageEvent
        {
            public int Type;
            public nint Serial;
            public int SendEvent;
            public nint Display, Window, MessageType;
            public int Format;
            public nint Data0, Data1, Data2, Data3, Data4;
        }

        [DllImport(Lib)] public static extern nint XOpenDisplay(string? name);
        [DllImport(Lib)] public static extern int XCloseDisplay(nint display);
        [DllImport(Lib)] public static extern nint XDefaultRootWindow(nint display);
        [DllImport(Lib)] public static extern nint XGetImage(nint display, nint drawable, int x, int y, uint width, uint height, nuint planeMask, int format);
        [DllImport(Lib)] public static extern int XDestroyImage(nint image);
        [DllImport(Lib)] public static extern int XGetWindowAttributes(nint display, nint window, out XWindowAttributes attributes);
        [DllImport(Lib)] public static extern bool XTranslateCoordinates(nint display, nint source, nint destination, int x, int y, out int destX, out int destY, out nint child);
        [DllImport(Lib)] public static extern int XQueryTree(nint display, nint window, out nint root, out nint parent, out nint children, out uint count);
        [DllImport(Lib)] public static extern nint XInternAtom(nint display, string name, bool onlyIfExists);
        [DllImport(Lib)] public static extern int XGetWindowProperty(nint display, nint window, nint property, nint offset, nint length, bool delete, nint type,
            out nint actualType, out int actualFormat, out nint itemCount, out nint bytesAfter, out nint data);
        [DllImport(Lib)] public static extern int XFetchName(nint display, nint window, out nint name);
        [DllImport(Lib)] public static extern int XGetInputFocus(nint display, out nint focus, out int revertTo);
        [DllImport(Lib)] public static extern int XFree(nint data);
        [DllImport(Lib)] public static extern int XRaiseWindow(nint display, nint window);
        [DllImport(Lib)] public static extern int XSendEvent(nint display, nint window, bool propagate, nint eventMask, ref XClientMessageEvent message);

        /// <summary>
        /// Runs the call on a new connection to the display that DISPLAY names.
        /// </summary>
        public static T Use<T>(Func<nint, T> call)
        {
            // Null makes Xlib use the DISPLAY environment variable; zero means no connection was
            // made.
            nint display = XOpenDisplay(null);
            if (display == 0)
            {
                throw new InvalidOperationException($"Cannot open the X display '{Environment.GetEnvironmentVariable("DISPLAY")}'.");
            }
            try
            {
                return call(display);
            }
            finally
            {
                XCloseDisplay(display);
            }
        }

        /// <summary>
        /// The items of a window property (32-bit items come back as longs), or null when it is not set.
        /// </summary>
        public static nint[]? GetLongProperty(nint display, nint window, string name)
        {
            // Offset 0 and a length of 4096 32-bit units request the property from its start, and
            // type 0 accepts any type; a failing call or a missing property gives null.
            if (XGetWindowProperty(display, window, XInternAtom(display, name, false), 0, 4096, false, 0,
                    out _, out int format, out nint count, out _, out nint data) != 0 || data == 0)
            {
                return null;
            }
            // Format-32 items come back as C longs, which are nint-sized here, so count copies
            // directly; any other format yields an empty array rather than null, e.g. an 8-bit
            // string property gives [].
            var items = new nint[format == 32 ? count : 0];
            Marshal.Copy(data, items, 0, items.Length);
            XFree(data);
            return items;
        }

        public static string GetTitle(nint display, nint window)
        {
            string? title = null;
            // _NET_WM_NAME holds UTF-8 bytes, and for an 8-bit property count is their number, so
            // the bytes are decoded by length.
            if (XGetWindowProperty(display, window, XInternAtom(display, "_NET_WM_NAME", false), 0, 4096, false, 0,
                    out _, out _, out nint count, out _, out nint data) == 0 && data != 0)
            {
                title = Marshal.PtrToStringUTF8(data, (int)count);
                XFree(data);
            }
            // When _NET_WM_NAME is absent or empty, the WM_NAME text read by XFetchName is tried;
            // a window with neither gets an empty string.
            if (string.IsNullOrEmpty(title) && XFetchName(display, window, out nint name) != 0 && name != 0)
            {
                title = Marshal.PtrToStringUTF8(name);
                XFree(name);
            }
            return title ?? string.Empty;
        }
    }
}
