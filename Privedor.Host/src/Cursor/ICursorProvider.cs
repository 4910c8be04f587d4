namespace Privedor.Host.Cursor;

/// <summary>Cursor image: BGRA pixels, Width x Height, with its hotspot.</summary>
public sealed record CursorImage(int Width, int Height, int HotspotX, int HotspotY, byte[] Bgra);

public interface ICursorProvider
{
    bool TryCaptureShape(out CursorImage? shape);

    /// <summary>True when the shape differs from the last one reported as changed.</summary>
    bool HasShapeChanged(CursorImage shape);

    bool TryGetPosition(out int x, out int y);
}
