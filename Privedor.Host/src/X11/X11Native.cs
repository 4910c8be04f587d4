using System.Runtime.InteropServices;

namespace Privedor.Host.X11;

/// <summary>The Xlib, RandR, XFixes and XTest calls the host's devices use.</summary>
internal static class X11Native
{
    private const string Xlib = "libX11.so.6";
    public const int ZPixmap = 2;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ErrorHandler(IntPtr display, IntPtr error);

    // An X error (a capture outside the screen, a monitor that went away) would otherwise end the
    // process through Xlib's default handler; the failed call returns null or zero instead.
    private static readonly ErrorHandler IgnoreErrors = (_, _) => 0;

    [DllImport(Xlib)] private static extern int XInitThreads();
    [DllImport(Xlib)] private static extern IntPtr XSetErrorHandler(ErrorHandler handler);
    [DllImport(Xlib)] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport(Xlib)] public static extern int XCloseDisplay(IntPtr display);
    [DllImport(Xlib)] public static extern ulong XDefaultRootWindow(IntPtr display);
    [DllImport(Xlib)] public static extern int XDefaultScreen(IntPtr display);
    [DllImport(Xlib)] public static extern int XDisplayWidth(IntPtr display, int screen);
    [DllImport(Xlib)] public static extern int XDisplayHeight(IntPtr display, int screen);
    [DllImport(Xlib)] public static extern IntPtr XGetImage(IntPtr display, ulong drawable, int x, int y, uint width, uint height, ulong planeMask, int format);
    [DllImport(Xlib)] public static extern int XFree(IntPtr data);
    [DllImport(Xlib)] public static extern int XFlush(IntPtr display);
    [DllImport(Xlib)] public static extern IntPtr XGetAtomName(IntPtr display, ulong atom);
    [DllImport(Xlib)] public static extern byte XKeysymToKeycode(IntPtr display, ulong keysym);
    [DllImport(Xlib)] public static extern bool XQueryPointer(IntPtr display, ulong window, out ulong root, out ulong child,
        out int rootX, out int rootY, out int windowX, out int windowY, out uint mask);

    [DllImport("libXrandr.so.2")] public static extern IntPtr XRRGetMonitors(IntPtr display, ulong window, bool active, out int count);
    [DllImport("libXrandr.so.2")] public static extern void XRRFreeMonitors(IntPtr monitors);
    [DllImport("libXfixes.so.3")] public static extern IntPtr XFixesGetCursorImage(IntPtr display);
    [DllImport("libXtst.so.6")] public static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, ulong delay);
    [DllImport("libXtst.so.6")] public static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, ulong delay);
    [DllImport("libXtst.so.6")] public static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, ulong delay);

    // The capturer, the cursor and the injector each have their own connection, used from
    // whichever thread the session runs on.
    static X11Native() => XInitThreads();

    /// <summary>Opens $DISPLAY; throws when there is no X display to talk to.</summary>
    public static IntPtr Open()
    {
        XSetErrorHandler(IgnoreErrors);
        // The runtime's own signals can interrupt the socket connect, which Xlib does not retry.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var display = XOpenDisplay(null);
            if (display != IntPtr.Zero)
                return display;
            Thread.Sleep(10);
        }
        throw new InvalidOperationException("No se pudo abrir el display X11");
    }
}
