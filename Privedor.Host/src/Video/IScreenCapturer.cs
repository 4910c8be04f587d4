namespace Privedor.Host.Video;

/// <summary>
/// Captures one monitor. Left and Top place it on the desktop; TryCapture fills a BGRA frame of
/// Width x Height pixels, or returns false when no frame is ready.
/// </summary>
public interface IScreenCapturer : IDisposable
{
    int Left { get; }
    int Top { get; }
    int Width { get; }
    int Height { get; }

    bool TryCapture(out byte[] bgra);
}
