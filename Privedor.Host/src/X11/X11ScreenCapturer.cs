using System.Runtime.InteropServices;
using Privedor.Host.Video;

namespace Privedor.Host.X11;

/// <summary>Captures one monitor's rectangle of the X root window as BGRA.</summary>
public sealed class X11ScreenCapturer : IScreenCapturer
{
    private readonly IntPtr _display;
    private readonly ulong _root;

    public X11ScreenCapturer(X11Monitor monitor)
    {
        _display = X11Native.Open();
        _root = X11Native.XDefaultRootWindow(_display);
        (Left, Top, Width, Height) = (monitor.Left, monitor.Top, monitor.Width, monitor.Height);
    }

    /// <summary>Monitor <paramref name="index"/> of X11Monitors.List(), the first when out of range.</summary>
    public static X11ScreenCapturer ForMonitor(int index)
    {
        var monitors = X11Monitors.List();
        return new X11ScreenCapturer(monitors[index >= 0 && index < monitors.Count ? index : 0]);
    }

    public int Left { get; }
    public int Top { get; }
    public int Width { get; }
    public int Height { get; }

    public bool TryCapture(out byte[] bgra)
    {
        bgra = Array.Empty<byte>();
        var image = X11Native.XGetImage(_display, _root, Left, Top, (uint)Width, (uint)Height, ulong.MaxValue, X11Native.ZPixmap);
        if (image == IntPtr.Zero)
            return false;
        try
        {
            // XImage: data at 16, bytes_per_line at 44, bits_per_pixel at 48. A 24-bit TrueColor
            // screen gives 32 bits per pixel laid out as B, G, R, unused.
            var data = Marshal.ReadIntPtr(image, 16);
            var stride = Marshal.ReadInt32(image, 44);
            if (Marshal.ReadInt32(image, 48) != 32)
                return false;
            bgra = new byte[Width * Height * 4];
            for (var row = 0; row < Height; row++)
                Marshal.Copy(data + row * stride, bgra, row * Width * 4, Width * 4);
            for (var i = 3; i < bgra.Length; i += 4)
                bgra[i] = 255;
            return true;
        }
        finally
        {
            X11Native.XFree(Marshal.ReadIntPtr(image, 16));
            X11Native.XFree(image);
        }
    }

    public void Dispose() => X11Native.XCloseDisplay(_display);
}
