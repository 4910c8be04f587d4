/*
 * Draws windows on a real X display through Xlib and checks the host's X11 pieces against them:
 * screen capture for the whole screen and for one monitor area, pointer injection, reading back
 * the cursor position and shape, and mapping virtual keys to keysyms. XScreen holds one display
 * connection for each test class instance and closes it in Dispose. Window draws synchronously,
 * and NextEvent waits up to five seconds for an event.
 */
using System.Runtime.InteropServices;
using Privedor.Core.Protocol.Input;
using Privedor.Host.X11;

namespace Privedor.Tests;

/// <summary>Windows and events on the X display in $DISPLAY (Xvfb, 24-bit), for checking what the host does there.</summary>
public sealed class XScreen : IDisposable
{
    private const string Xlib = "libX11.so.6";
    [DllImport(Xlib)] private static extern int XInitThreads();
    [DllImport(Xlib)] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport(Xlib)] private static extern int XCloseDisplay(IntPtr display);
    [DllImport(Xlib)] private static extern ulong XDefaultRootWindow(IntPtr display);
    [DllImport(Xlib)] private static extern ulong XCreateSimpleWindow(IntPtr display, ulong parent, int x, int y, uint width, uint height, uint border, ulong borderPixel, ulong background);
    [DllImport(Xlib)] private static extern int XMapRaised(IntPtr display, ulong window);
    [DllImport(Xlib)] private static extern int XSelectInput(IntPtr display, ulong window, long mask);
    [DllImport(Xlib)] private static extern int XSync(IntPtr display, bool discard);
    [DllImport(Xlib)] private static extern int XPending(IntPtr display);
    [DllImport(Xlib)] private static extern int XNextEvent(IntPtr display, byte[] xevent);
    [DllImport(Xlib)] private static extern byte XKeysymToKeycode(IntPtr display, ulong keysym);

    /// <summary>
    /// XInitThreads runs once, before any display is opened, so that Xlib calls from different test
    /// threads are allowed.
    /// </summary>
    static XScreen() => XInitThreads();

    // A connect interrupted by the runtime's signals fails once; the second try goes through.
    private readonly IntPtr _display = XOpenDisplay(null) is var d && d != 0 ? d : XOpenDisplay(null);

    /// <summary>A window of one colour; <paramref name="events"/> is the X event mask to receive.</summary>
    public ulong Window(int x, int y, uint width, uint height, uint rgb, long events = 0)
    {
        // The window has no border. rgb is used directly as the background pixel value, which on
        // the 24-bit display is 0xRRGGBB.
        var window = XCreateSimpleWindow(_display, XDefaultRootWindow(_display), x, y, width, height, 0, 0, rgb);
        XSelectInput(_display, window, events);
        XMapRaised(_display, window);
        // XSync flushes the create, select and map requests to the server. The short sleep leaves
        // time for the window to be drawn before a capture.
        XSync(_display, false);
        Thread.Sleep(100);
        return window;
    }

    /// <summary>The next event as (type, x, y, button or keycode).</summary>
    public (int Type, int X, int Y, int Detail) NextEvent()
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (XPending(_display) == 0)
        {
            Assert.True(DateTime.UtcNow < until, "no X event arrived");
            Thread.Sleep(10);
        }
        // 192 bytes is the size of Xlib's XEvent union on 64-bit, so XNextEvent can write any
        // event into it.
        var e = new byte[192];
        XNextEvent(_display, e);
        return (BitConverter.ToInt32(e, 0), BitConverter.ToInt32(e, 64), BitConverter.ToInt32(e, 68), BitConverter.ToInt32(e, 84));
    }

    public int Keycode(ulong keysym) => XKeysymToKeycode(_display, keysym);

    public void Dispose() => XCloseDisplay(_display);
}

public sealed class X11Tests : IDisposable
{
    private readonly XScreen _x = new();

    /// <summary>
    /// Index = (y * width + x) * 4. For example, width 640 at (100, 150) gives (150 * 640 + 100) *
    /// 4 = 384400. The tuple comes back in memory order as B, G, R.
    /// </summary>
    private static (byte B, byte G, byte R) Pixel(byte[] bgra, int width, int x, int y)
    {
        var i = (y * width + x) * 4;
        return (bgra[i], bgra[i + 1], bgra[i + 2]);
    }

    [Fact]
    public void Capturer_returns_what_is_drawn_on_each_monitor()
    {
        _x.Window(100, 100, 200, 100, 0xFF0000);
        _x.Window(700, 100, 200, 100, 0x0000FF);
        // Monitor 0 is expected to cover the whole screen, and the capturer for it must report the
        // same size.
        var whole = X11Monitors.List()[0];
        using var screen = X11ScreenCapturer.ForMonitor(0);
        Assert.Equal((whole.Width, whole.Height), (screen.Width, screen.Height));
        Assert.True(screen.TryCapture(out var all));
        // (150, 150) lies inside the window at 100..300 × 100..200 whose background is 0xFF0000.
        // In B, G, R order that is (0, 0, 255).
        Assert.Equal((0, 0, 255), Pixel(all, screen.Width, 150, 150));

        using var right = new X11ScreenCapturer(new X11Monitor("derecho", 640, 0, 640, 480));
        Assert.True(right.TryCapture(out var half));
        Assert.Equal(640 * 480 * 4, half.Length);
        // This capture starts at screen x 640, so pixel (100, 150) is screen (740, 150). That
        // point is inside the 0x0000FF window at 700..900, which reads as (255, 0, 0) in B, G, R.
        Assert.Equal((255, 0, 0), Pixel(half, 640, 100, 150));
        // The fourth byte of the first pixel is alpha, and it must be fully opaque.
        Assert.Equal(255, half[3]);
    }

    [Fact]
    public void Injected_pointer_lands_where_the_client_pointed_and_the_cursor_is_read_back()
    {
        using var injector = new X11InputInjector();
        // The streamed monitor starts at (200, 100) and is 400x400: 0.375 of it is x = 350.
        var at = new InputEvent { NormalizedX = 0.375f, NormalizedY = 0.625f };
        injector.Apply(at, 200, 100, 400, 400);
        using var cursor = new X11CursorProvider(() => (200, 100));
        Assert.True(cursor.TryGetPosition(out var x, out var y));
        // The injected pointer is at screen (350, 350), since 0.625 of 400 plus 100 is 350. With
        // the origin (200, 100) supplied by the provider, the reported position is (150, 250),
        // relative to the monitor.
        Assert.Equal((150, 250), (x, y));

        Assert.True(cursor.TryCaptureShape(out var shape));
        Assert.True(shape!.Width > 0 && shape.Bgra.Length == shape.Width * shape.Height * 4);
        Assert.True(cursor.HasShapeChanged(shape));
        // The clone has equal bytes but is a separate array, and it does not count as a change. So
        // the comparison is by content, not by reference.
        Assert.False(cursor.HasShapeChanged(shape with { Bgra = (byte[])shape.Bgra.Clone() }));
    }

    [Fact]
    public void Key_map_turns_virtual_keys_into_keysyms()
    {
        ulong Map(ushort vk) => X11KeyMap.TryGetKeysym(vk, out var k) ? k : 0;
        Assert.Equal((ulong)'q', Map(0x51));
        Assert.Equal((ulong)'7', Map(0x37));
        Assert.Equal(0xFFB3ul, Map(0x63));
        Assert.Equal(0xFFC9ul, Map(0x7B));
        Assert.Equal((ulong)';', Map(0xBA));
        // Virtual keys with no mapping make TryGetKeysym return false.
        Assert.False(X11KeyMap.TryGetKeysym(0xFF, out _));
    }

    public void Dispose() => _x.Dispose();
}
