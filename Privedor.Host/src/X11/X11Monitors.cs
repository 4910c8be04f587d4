using System.Runtime.InteropServices;

namespace Privedor.Host.X11;

public sealed record X11Monitor(string Name, int Left, int Top, int Width, int Height);

/// <summary>
/// The monitors as X reports them: RandR monitors, else the whole screen.
/// </summary>
public static class X11Monitors
{
    public static IReadOnlyList<X11Monitor> List()
    {
        var display = X11Native.Open();
        try
        {
            var monitors = RandR(display);
            if (monitors.Count == 0)
            {
                var screen = X11Native.XDefaultScreen(display);
                monitors.Add(new X11Monitor("Pantalla", 0, 0, X11Native.XDisplayWidth(display, screen), X11Native.XDisplayHeight(display, screen)));
            }
            return monitors;
        }
        finally
        {
            X11Native.XCloseDisplay(display);
        }
    }

    private static List<X11Monitor> RandR(IntPtr display)
    {
        var list = new List<X11Monitor>();
        // XRRMonitorInfo: Atom name; Bool primary, automatic; int noutput, x, y, width, height,
        // mwidth, mheight; RROutput* outputs: 56 bytes on 64-bit systems.
        var info = X11Native.XRRGetMonitors(display, X11Native.XDefaultRootWindow(display), true, out var count);
        if (info == IntPtr.Zero)
            return list;
        for (var i = 0; i < count; i++)
        {
            var m = info + i * 56;
            var atom = X11Native.XGetAtomName(display, (ulong)Marshal.ReadInt64(m));
            var name = Marshal.PtrToStringAnsi(atom) ?? $"Monitor {i + 1}";
            X11Native.XFree(atom);
            list.Add(new X11Monitor(name, Marshal.ReadInt32(m, 20), Marshal.ReadInt32(m, 24), Marshal.ReadInt32(m, 28), Marshal.ReadInt32(m, 32)));
        }
        X11Native.XRRFreeMonitors(info);
        return list;
    }
}
