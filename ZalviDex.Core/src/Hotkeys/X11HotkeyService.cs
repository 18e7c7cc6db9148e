/*
 * Grabs global key combinations on an X11 display and reports presses through the Pressed event.
 * TryCreate opens a private display connection, and the constructor starts a background thread
 * that polls that connection for events. Register and IsFree grab through TryGrab, which detects a
 * combination held by another client from an X error caught by a static handler. One lock, _sync,
 * guards both _grabbed and the display connection between the caller's thread and the event
 * thread. The event thread matches each key press against _grabbed and raises Pressed.
 */
using System.Runtime.InteropServices;
using Avalonia.Input;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.Core
{
    /// <summary>
    /// Global hotkeys on X11: XGrabKey on the root window of its own display connection (with the Caps Lock and
    /// Num Lock variants), and a background thread that reads the key presses.
    /// </summary>
    public sealed class X11HotkeyService
    {
        private const string LibX11 = "libX11.so.6";
        /// <summary>
        /// The values 1, 4, 8 and 64 are the same bits TryGrab uses for Shift, Control, Alt and
        /// Meta. ModifierMask keeps only those bits, so the lock bits 2 and 16 are dropped when an
        /// event's state is compared.
        /// </summary>
        private const uint LockMask = 2, Mod2Mask = 16, ModifierMask = 1 | 4 | 8 | 64;
        /// <summary>
        /// Each hotkey is grabbed four times, once with neither lock bit, once with each, and once
        /// with both, so it still fires while Caps Lock or Num Lock is on.
        /// </summary>
        private static readonly uint[] LockVariants = [0, LockMask, Mod2Mask, LockMask | Mod2Mask];
        /// <summary>
        /// The delegate lives in a static field so the garbage collector cannot free it while X
        /// still holds the function pointer made from it.
        /// </summary>
        private static readonly XErrorHandler ErrorHandler = OnXError;
        /// <summary>
        /// These three fields are static because OnXError is static and has to find them. They only
        /// carry state from TryGrab into the handler during a single grab.
        /// </summary>
        private static IntPtr _previousHandler;
        private static IntPtr _grabDisplay;
        private static bool _grabFailed;

        private readonly IntPtr _display;
        private readonly IntPtr _root;
        private readonly object _sync = new();
        /// <summary>
        /// Only successful grabs are stored here, each with the keycode and X modifier bits it was
        /// grabbed with, so Ungrab and the event matching can use those same values.
        /// </summary>
        private readonly List<(int Code, uint Modifiers, HotkeyInfo Hotkey)> _grabbed = new();

        private delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

        [DllImport(LibX11)] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport(LibX11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport(LibX11)] private static extern int XGrabKey(IntPtr display, int keycode, uint modifiers, IntPtr window, bool ownerEvents, int pointerMode, int keyboardMode);
        [DllImport(LibX11)] private static extern int XUngrabKey(IntPtr display, int keycode, uint modifiers, IntPtr window);
        [DllImport(LibX11)] private static extern int XSync(IntPtr display, bool discard);
        [DllImport(LibX11)] private static extern int XPending(IntPtr display);
        [DllImport(LibX11)] private static extern int XNextEvent(IntPtr display, IntPtr xevent);
        [DllImport(LibX11)] private static extern IntPtr XStringToKeysym(string name);
        [DllImport(LibX11)] private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
        [DllImport(LibX11)] private static extern IntPtr XSetErrorHandler(IntPtr handler);

        private X11HotkeyService(IntPtr display)
        {
            _display = display;
            _root = XDefaultRootWindow(display);
            // The thread is a background thread, so it does not keep the process alive. It runs
            // for the lifetime of the process.
            new Thread(EventLoop) { IsBackground = true, Name = "X11 hotkeys" }.Start();
        }

        public event Action<HotkeyInfo>? Pressed;

        /// <summary>
        /// Null where there is no X server to talk to.
        /// </summary>
        public static X11HotkeyService? TryCreate()
        {
            // Linux is required, and DISPLAY must be set, because XOpenDisplay with a null name
            // connects to the display named by DISPLAY.
            if (!OperatingSystem.IsLinux() || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return null;
            var display = XOpenDisplay(IntPtr.Zero);
            return display == IntPtr.Zero ? null : new X11HotkeyService(display);
        }

        /// <summary>
        /// Replaces the grabbed hotkeys with these; each one's Status tells whether its grab succeeded.
        /// </summary>
        public void Register(IEnumerable<HotkeyInfo> hotkeys)
        {
            lock (_sync)
            {
                // Every earlier grab is released before the new set is grabbed, so passing an
                // empty list releases everything, which is what HotkeyManager.Suspend relies on.
                foreach (var (code, modifiers, _) in _grabbed) Ungrab(code, modifiers);
                _grabbed.Clear();
                foreach (var hotkey in hotkeys)
                {
                    bool grabbed = TryGrab(hotkey, out int code, out uint modifiers);
                    // A failed hotkey is not added to _grabbed, so the next Register does not try
                    // to ungrab it.
                    hotkey.Status = grabbed ? HotkeyStatus.Registered : HotkeyStatus.Failed;
                    if (grabbed) _grabbed.Add((code, modifiers, hotkey));
                }
                // Ungrab does not sync on its own, so this flushes any ungrabs that are still
                // queued to the server.
                XSync(_display, false);
            }
        }

        /// <summary>
        /// Grabs and releases the hotkey at once: true when no other program holds it.
        /// </summary>
        public bool IsFree(HotkeyInfo hotkey)
        {
            lock (_sync)
            {
                if (!TryGrab(hotkey, out int code, out uint modifiers)) return false;
                // A grab this connection already holds succeeds again without an error. Releasing
                // it here would drop an active registration, so it is only released when the test
                // grab was new.
                if (!_grabbed.Any(g => g.Code == code && g.Modifiers == modifiers)) Ungrab(code, modifiers);
                XSync(_display, false);
                return true;
            }
        }

        private bool TryGrab(HotkeyInfo hotkey, out int code, out uint modifiers)
        {
            // XStringToKeysym gives 0 for a name it does not know, and XKeysymToKeycode gives 0
            // when no key produces that keysym. Both cases end in code 0, which is rejected below.
            // For example, Key.PrintScreen becomes "Print" and then the keycode of that key.
            code = XKeysymToKeycode(_display, XStringToKeysym(KeysymName(hotkey.Key)));
            modifiers = (hotkey.Modifiers.HasFlag(KeyModifiers.Shift) ? 1u : 0) | (hotkey.Modifiers.HasFlag(KeyModifiers.Control) ? 4u : 0)
                | (hotkey.Modifiers.HasFlag(KeyModifiers.Alt) ? 8u : 0) | (hotkey.Modifiers.HasFlag(KeyModifiers.Meta) ? 64u : 0);
            if (code == 0) return false;
            _grabDisplay = _display;
            _grabFailed = false;
            // The error handler is swapped in only around the grab, then the previous one is
            // restored, so errors from the rest of the program keep their usual handling.
            _previousHandler = XSetErrorHandler(Marshal.GetFunctionPointerForDelegate(ErrorHandler));
            foreach (uint variant in LockVariants) XGrabKey(_display, code, modifiers | variant, _root, false, 1, 1);
            // XSync waits for the server to answer the queued grabs, so any access error has
            // already reached OnXError before _grabFailed is read.
            XSync(_display, false);
            XSetErrorHandler(_previousHandler);
            // If any of the four lock variants failed, all four are released, so no hotkey is ever
            // left half grabbed.
            if (_grabFailed) Ungrab(code, modifiers);
            return !_grabFailed;
        }

        private void Ungrab(int code, uint modifiers)
        {
            foreach (uint variant in LockVariants) XUngrabKey(_display, code, modifiers | variant, _root);
        }

        /// <summary>
        /// Avalonia key names are turned into X keysym names. Letters become lowercase and D0
        /// through D9 become "0" through "9". Any other key falls back to its enum name, which only
        /// works when that name is also a keysym name.
        /// </summary>
        private static string KeysymName(Key key) => key switch
        {
            >= Key.A and <= Key.Z => key.ToString().ToLowerInvariant(),
            >= Key.D0 and <= Key.D9 => ((int)(key - Key.D0)).ToString(),
            Key.PrintScreen => "Print",
            Key.PageUp => "Prior",
            Key.PageDown => "Next",
            Key.Enter => "Return",
            Key.Space => "space",
            _ => key.ToString()
        };

        // A grab that another client holds ends in BadAccess; errors of other connections go to the previous handler.
        private static int OnXError(IntPtr display, IntPtr errorEvent)
        {
            // Errors from this service's own connection are swallowed and recorded. Returning 0
            // means they do not reach the previous handler.
            if (display == _grabDisplay)
            {
                _grabFailed = true;
                return 0;
            }
            return _previousHandler == IntPtr.Zero ? 0 : Marshal.GetDelegateForFunctionPointer<XErrorHandler>(_previousHandler)(display, errorEvent);
        }

        private void EventLoop()
        {
            // A single unmanaged buffer is allocated once and reused for every event that
            // XNextEvent fills.
            IntPtr xevent = Marshal.AllocHGlobal(192);
            while (true)
            {
                HotkeyInfo? pressed = null;
                lock (_sync)
                {
                    // The loop polls with XPending instead of blocking in XNextEvent. A blocking
                    // wait while holding _sync would stall Register and IsFree until the next
                    // event arrived.
                    while (XPending(_display) > 0)
                    {
                        XNextEvent(_display, xevent);
                        // XKeyEvent on 64-bit: type at 0, state at 80, keycode at 84; 2 is KeyPress.
                        if (Marshal.ReadInt32(xevent) != 2) continue;
                        // Masking out the lock bits lets a press made while Caps Lock or Num Lock
                        // is on match the bits stored at grab time.
                        uint state = (uint)Marshal.ReadInt32(xevent, 80) & ModifierMask;
                        int code = Marshal.ReadInt32(xevent, 84);
                        // Within one drain of the queue, a later matching press replaces an
                        // earlier one, and events that do not match keep the previous value. So at
                        // most one press is reported per poll.
                        pressed = _grabbed.FirstOrDefault(g => g.Code == code && g.Modifiers == state).Hotkey ?? pressed;
                    }
                }
                // Pressed is raised after the lock has been released, so Register and IsFree calls
                // from other threads are not held up by subscriber code. Subscribers run on this
                // thread.
                if (pressed != null) Pressed?.Invoke(pressed);
                Thread.Sleep(20);
            }
        }
    }
}
