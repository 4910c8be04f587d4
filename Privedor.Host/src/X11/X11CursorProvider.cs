using System.Runtime.InteropServices;
using Privedor.Host.Cursor;

namespace Privedor.Host.X11;

/// <summary>
/// Cursor image (XFixes) and pointer position, the position relative to the origin the caller
/// gives (the streamed monitor's top-left corner).
/// </summary>
public sealed class X11CursorProvider : ICursorProvider, IDisposable
{
    private readonly IntPtr _display;
    private readonly ulong _root;
    private readonly Func<(int Left, int Top)> _origin;
    private CursorImage? _reported;

    public X11CursorProvider(Func<(int Left, int Top)>? origin = null)
    {
        _display = X11Native.Open();
        _root = X11Native.XDefaultRootWindow(_display);
        _origin = origin ?? (() => (0, 0));
    }

    public bool TryCaptureShape(out CursorImage? shape)
    {
        shape = null;
        // XFixesCursorImage: short x, y; ushort width, height, xhot, yhot; ulong serial;
        // ulong* pixels (one ARGB value per unsigned long).
        var image = X11Native.XFixesGetCursorImage(_display);
        if (image == IntPtr.Zero)
            return false;
        try
        {
            int width = (ushort)Marshal.ReadInt16(image, 4), height = (ushort)Marshal.ReadInt16(image, 6);
            var pixels = Marshal.ReadIntPtr(image, 24);
            var bgra = new byte[width * height * 4];
            for (var i = 0; i < width * height; i++)
                BitConverter.TryWriteBytes(bgra.AsSpan(i * 4), (uint)Marshal.ReadInt64(pixels, i * 8));
            shape = new CursorImage(width, height, (ushort)Marshal.ReadInt16(image, 8), (ushort)Marshal.ReadInt16(image, 10), bgra);
            return true;
        }
        finally
        {
            X11Native.XFree(image);
        }
    }

    public bool HasShapeChanged(CursorImage shape)
    {
        var last = _reported;
        if (last is not null && (last.Width, last.Height, last.HotspotX, last.HotspotY) == (shape.Width, shape.Height, shape.HotspotX, shape.HotspotY)
            && last.Bgra.AsSpan().SequenceEqual(shape.Bgra))
            return false;
        _reported = shape;
        return true;
    }

    public bool TryGetPosition(out int x, out int y)
    {
        x = y = 0;
        if (!X11Native.XQueryPointer(_display, _root, out _, out _, out var rootX, out var rootY, out _, out _, out _))
            return false;
        var (left, top) = _origin();
        (x, y) = (rootX - left, rootY - top);
        return true;
    }

    public void Dispose() => X11Native.XCloseDisplay(_display);
}
