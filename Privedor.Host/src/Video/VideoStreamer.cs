/*
 * Drives the host's capture-encode-send loop. RunAsync captures a BGRA frame, trims it to even
 * dimensions in _frameBuffer and encodes it with H264Encoder. It sends the result over the UDP
 * media channel when one was supplied, otherwise as a protobuf VideoFrame over the secure session,
 * with cursor updates in between. Other threads steer the loop only through SetBitrate,
 * SetQuality, SwitchMonitor and SetPrivacy, which store requests that the loop takes at the top of
 * each iteration. Privacy mode freezes the last captured frame and re-encodes it until disabled.
 */
using System.Diagnostics;
using Google.Protobuf;
using Privedor.Core.Media;
using Privedor.Core.Networking;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Video;
using Privedor.Host.Cursor;

namespace Privedor.Host.Video;

public sealed class VideoStreamer : IDisposable
{
    private readonly SecureSession _session;
    private readonly UdpMediaChannel? _udp;
    private readonly ICursorProvider? _cursor;
    private readonly Func<int, IScreenCapturer>? _capturerFactory;
    private IScreenCapturer _capturer;
    private H264Encoder _encoder;
    private int _fps;
    private readonly Action<string>? _log;
    private byte[] _frameBuffer;
    private readonly string _encoderChoice;
    private long _bitrate;
    private long _targetBitrate;
    /// <summary>
    /// Copy of the frame captured when privacy took effect; null whenever privacy is off.
    /// </summary>
    private byte[]? _frozenFrame;
    /// <summary>
    /// _privacyRequested marks an enable that the loop completes after its next capture; _privacy
    /// becomes true only once the frozen frame exists.
    /// </summary>
    private volatile bool _privacy;
    private volatile bool _privacyRequested;
    private readonly object _privacyLock = new();
    private bool _forceKeyframeNext;
    /// <summary>
    /// -1 means nothing is pending. Setters overwrite older values, so only the latest request is
    /// applied.
    /// </summary>
    private int _pendingFps = -1;
    private long _pendingBitrate = -1;
    private int _pendingMonitor = -1;

    public event Action<bool>? PrivacyStateChanged;
    public event Action? MonitorChanged;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Left { get; private set; }
    public int Top { get; private set; }

    public VideoStreamer(SecureSession session, int fps, long bitrate, IScreenCapturer capturer, UdpMediaChannel? udp = null, Action<string>? log = null, string encoder = "auto", ICursorProvider? cursor = null, Func<int, IScreenCapturer>? capturerFactory = null)
    {
        _session = session;
        _udp = udp;
        _fps = fps;
        _log = log;
        _cursor = cursor;
        _capturerFactory = capturerFactory;
        _capturer = capturer;
        Left = capturer.Left;
        Top = capturer.Top;
        // Odd capture sizes are rounded down to even, e.g. 1367x769 becomes 1366x768; the dropped
        // edge column and row are cut off by CropRows.
        Width = capturer.Width & ~1;
        Height = capturer.Height & ~1;
        _frameBuffer = new byte[Width * Height * 4];
        _bitrate = bitrate;
        _targetBitrate = bitrate;
        _encoderChoice = encoder;
        _encoder = new H264Encoder(Width, Height, fps, bitrate, encoder);
        _log?.Invoke($"Captura: {capturer.Width}x{capturer.Height} -> codificando {Width}x{Height} @ {fps} fps [encoder: {_encoder.EncoderName}]");
    }

    /// <summary>
    /// Applied on the loop's next pass, which rebuilds the encoder whenever the target differs from
    /// the bitrate in use.
    /// </summary>
    public void SetBitrate(long bitrate)
    {
        Interlocked.Exchange(ref _targetBitrate, bitrate);
    }

    public void SetQuality(int fps, long bitrate)
    {
        // Non-positive values leave that setting unchanged.
        if (fps > 0)
        {
            Interlocked.Exchange(ref _pendingFps, fps);
        }
        if (bitrate > 0)
        {
            Interlocked.Exchange(ref _pendingBitrate, bitrate);
        }
    }

    public void SwitchMonitor(int monitorIndex)
    {
        Interlocked.Exchange(ref _pendingMonitor, monitorIndex);
    }

    /// <summary>
    /// Enabling only records the request: the loop freezes its next capture and raises
    /// PrivacyStateChanged(true) on its own thread. Disabling applies at once, forces a keyframe
    /// and raises the event on the caller's thread.
    /// </summary>
    public void SetPrivacy(bool enabled)
    {
        if (enabled)
        {
            _privacyRequested = true;
        }
        else
        {
            lock (_privacyLock)
            {
                _privacy = false;
                _privacyRequested = false;
                _frozenFrame = null;
            }
            _forceKeyframeNext = true;
            PrivacyStateChanged?.Invoke(false);
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        var buffer = new byte[Width * Height * 4];
        // Pacing follows an absolute schedule from the stopwatch start, so at 30 fps frame n is
        // due at n*33.3 ms. If next is 100 and 90 ms have elapsed, the loop sleeps 10 ms; when
        // behind, frames run back to back.
        var interval = 1000.0 / _fps;
        var next = 0.0;
        var nextCursor = 0.0;
        var stopwatch = Stopwatch.StartNew();
        long frameId = 0;

        while (!ct.IsCancellationRequested)
        {
            // Control remoto: el cliente pidio un monitor distinto.
            // While private the switch waits: the frozen frame has the old monitor's size.
            var pendingMonitor = _privacy ? -1 : Interlocked.Exchange(ref _pendingMonitor, -1);
            if (pendingMonitor >= 0)
            {
                ApplyMonitor(pendingMonitor);
            }

            // Adaptacion de calidad: el cliente pidio un FPS distinto.
            var pendingFps = Interlocked.Exchange(ref _pendingFps, -1);
            // A new rate changes only the pacing interval and forces a keyframe.
            if (pendingFps > 0 && pendingFps != _fps)
            {
                _fps = pendingFps;
                interval = 1000.0 / _fps;
                _forceKeyframeNext = true;
                _log?.Invoke($"Calidad: {_fps} fps");
            }

            // A bitrate from SetQuality goes into the same target as SetBitrate, so the rebuild
            // below handles both.
            var pendingBitrate = Interlocked.Exchange(ref _pendingBitrate, -1);
            if (pendingBitrate > 0)
            {
                Interlocked.Exchange(ref _targetBitrate, pendingBitrate);
            }

            // While private, the frozen frame is re-encoded and the capturer is not polled. It is
            // read once, since disabling privacy on another thread clears the field.
            var frozenFrame = _frozenFrame;
            if (_privacy && frozenFrame != null)
            {
                Array.Copy(frozenFrame, _frameBuffer, _frameBuffer.Length);
            }
            else
            {
                // A failed capture waits 1 ms and retries without encoding or advancing the
                // schedule.
                if (!_capturer.TryCapture(out buffer))
                {
                    await Task.Delay(1, ct);
                    continue;
                }

                // Equal lengths mean the capture already has the even size; otherwise only the
                // first Width columns of the first Height rows are kept.
                if (buffer.Length == _frameBuffer.Length)
                {
                    Array.Copy(buffer, _frameBuffer, _frameBuffer.Length);
                }
                else
                {
                    CropRows(buffer, _capturer.Width, _frameBuffer, Width, Height);
                }

                // The lock keeps a disable that comes in between from being undone here.
                lock (_privacyLock)
                {
                    if (_privacyRequested)
                    {
                        // The frame frozen is the one just captured, so the image encoded in this
                        // pass is the frozen one.
                        _frozenFrame = (byte[])_frameBuffer.Clone();
                        _privacy = true;
                        _privacyRequested = false;
                        _forceKeyframeNext = true;
                        PrivacyStateChanged?.Invoke(true);
                    }
                }
            }

            // The first frame of a run is always a keyframe. Queued requests from fps, monitor and
            // privacy changes are consumed here.
            var forceKeyframe = frameId == 0 || _forceKeyframeNext;
            _forceKeyframeNext = false;

            // Adaptacion de calidad: recrea el encoder si cambio el bitrate objetivo.
            var targetBitrate = Interlocked.Read(ref _targetBitrate);
            if (targetBitrate != _bitrate)
            {
                _bitrate = targetBitrate;
                var old = _encoder;
                // The new encoder is built before the old one is disposed. Its frame ids start
                // again at 0, so UDP frames carry the loop's own count instead.
                _encoder = new H264Encoder(Width, Height, _fps, _bitrate, _encoderChoice);
                old.Dispose();
                forceKeyframe = true;
                _log?.Invoke($"Bitrate adaptado a {_bitrate / 1000} kbps");
            }

            var encoded = _encoder.Encode(_frameBuffer, forceKeyframe);

            // Video por UDP si el canal media está activo; si no, por el canal de control.
            if (_udp != null)
            {
                // UDP carries the loop's own count with the raw H.264 bytes; the session path
                // narrows the encoder's frame id to 32 bits.
                _udp.SendFrame(UdpMediaChannel.StreamVideo, frameId, encoded.Keyframe, encoded.Payload);
            }
            else
            {
                var message = new VideoFrame
                {
                    FrameId = (uint)encoded.FrameId,
                    Width = encoded.Width,
                    Height = encoded.Height,
                    Keyframe = encoded.Keyframe,
                    TimestampMs = encoded.TimestampMs,
                    Payload = Google.Protobuf.ByteString.CopyFrom(encoded.Payload),
                };
                await _session.SendAsync(MessageType.Video, message.ToByteArray(), 0, ct);
            }
            frameId++;

            // Cursor updates go at most once per pass and no more often than every 100 ms, so at
            // 10 fps or less they follow the frame rate.
            if (stopwatch.Elapsed.TotalMilliseconds >= nextCursor)
            {
                nextCursor = stopwatch.Elapsed.TotalMilliseconds + 100;
                await SendCursorAsync(ct);
            }

            next += interval;
            var wait = next - stopwatch.Elapsed.TotalMilliseconds;
            if (wait > 1)
            {
                await Task.Delay((int)wait, ct);
            }
        }
    }

    private void ApplyMonitor(int monitorIndex)
    {
        // Without a factory, the request is logged and dropped, and the current capturer stays in
        // use.
        if (_capturerFactory == null)
        {
            _log?.Invoke("Cambio de monitor no soportado en esta plataforma");
            return;
        }

        _capturer.Dispose();
        _capturer = _capturerFactory(monitorIndex);
        Left = _capturer.Left;
        Top = _capturer.Top;
        Width = _capturer.Width & ~1;
        Height = _capturer.Height & ~1;
        _frameBuffer = new byte[Width * Height * 4];

        // The encoder is rebuilt only when the even size changes, but a keyframe is forced either
        // way. MonitorChanged fires after Left, Top, Width and Height are updated.
        if (_encoder.Width != Width || _encoder.Height != Height)
        {
            var old = _encoder;
            _encoder = new H264Encoder(Width, Height, _fps, _bitrate, _encoderChoice);
            old.Dispose();
        }

        _forceKeyframeNext = true;
        _log?.Invoke($"Monitor cambiado a {monitorIndex}: {Width}x{Height} [encoder: {_encoder.EncoderName}]");
        MonitorChanged?.Invoke();
    }

    private async Task SendCursorAsync(CancellationToken ct)
    {
        if (_cursor == null) return;

        // The shape is sent only when the provider reports a change. The position is sent whenever
        // it can be read, with negatives clamped to 0 before the unsigned cast.
        if (_cursor.TryCaptureShape(out var shape) && shape != null && _cursor.HasShapeChanged(shape))
        {
            var shapeMsg = new CursorShape
            {
                Width = shape.Width,
                Height = shape.Height,
                HotspotX = shape.HotspotX,
                HotspotY = shape.HotspotY,
                Pixels = Google.Protobuf.ByteString.CopyFrom(shape.Bgra),
            };
            await _session.SendAsync(MessageType.CursorShape, shapeMsg.ToByteArray(), 0, ct);
        }

        if (!_cursor.TryGetPosition(out var x, out var y)) return;

        var cursorMsg = new CursorMessage { Visible = true, X = (uint)Math.Max(0, x), Y = (uint)Math.Max(0, y) };
        await _session.SendAsync(MessageType.Cursor, cursorMsg.ToByteArray(), 0, ct);
    }

    /// <summary>
    /// With sourceWidth 1367 and width 1366, row 1 starts at byte 5468 in source and at 5464 in
    /// destination.
    /// </summary>
    private static void CropRows(byte[] source, int sourceWidth, byte[] destination, int width, int height)
    {
        for (var row = 0; row < height; row++)
        {
            Array.Copy(source, row * sourceWidth * 4, destination, row * width * 4, width * 4);
        }
    }

    /// <summary>
    /// Releases the current encoder and capturer; replaced ones were already disposed.
    /// </summary>
    public void Dispose()
    {
        _encoder.Dispose();
        _capturer.Dispose();
    }
}
