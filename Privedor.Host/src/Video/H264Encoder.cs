/*
 * Turns BGRA screen frames into H.264 through FFmpeg's libavcodec. It opens the first candidate
 * encoder that exists in the loaded FFmpeg build and also opens without error. The constructor
 * opens the codec context and allocates one reusable YUV 4:2:0 frame. Each Encode call converts
 * pixels into the managed _y/_u/_v planes, copies them into that frame, submits it and merges
 * every packet ready at that moment into one EncodedFrame. Flush ends the stream and returns what
 * is still buffered. Both need a successful constructor and no prior Dispose, since they use the
 * native pointers directly.
 */
using System.Runtime.InteropServices;
using Sdcb.FFmpeg.Raw;
using Privedor.Core.Video;
using static Sdcb.FFmpeg.Raw.ffmpeg;

namespace Privedor.Host.Video;

public sealed unsafe class H264Encoder : IDisposable
{
    private const int ErrorAgain = -11;
    private const int ErrorEof = -541478725;

    private AVCodecContext* _context;
    private AVFrame* _frame;
    private readonly int _width;
    private readonly int _height;
    private readonly byte[] _y;
    private readonly byte[] _u;
    private readonly byte[] _v;
    private long _frameId;

    public int Width => _width;
    public int Height => _height;
    public string EncoderName { get; private set; } = "libx264";

    public H264Encoder(int width, int height, int fps = 30, long bitrate = 4_000_000, string encoder = "auto")
    {
        // Chroma is half resolution in both directions, so even sizes let the U and V planes cover
        // the image exactly: for 1920x1080, Y takes 2,073,600 bytes and U and V take 960x540 =
        // 518,400 each.
        if ((width & 1) != 0 || (height & 1) != 0)
        {
            throw new ArgumentException("El encoder H.264 requiere dimensiones pares");
        }

        _width = width;
        _height = height;
        _y = new byte[width * height];
        _u = new byte[(width / 2) * (height / 2)];
        _v = new byte[(width / 2) * (height / 2)];

        // Encoders H.264 en orden de preferencia. El host detecta el primero disponible.
        if (!TryOpenEncoder(width, height, fps, bitrate, encoder))
        {
            throw new InvalidOperationException("No se pudo abrir ningún encoder H.264");
        }

        // The frame buffers use 32-byte alignment, so a plane's linesize may be wider than its
        // pixel width, which is why Encode copies row by row.
        _frame = av_frame_alloc();
        _frame->format = (int)AVPixelFormat.Yuv420p;
        _frame->width = width;
        _frame->height = height;
        var status = av_frame_get_buffer(_frame, 32);
        if (status < 0)
        {
            throw new InvalidOperationException($"av_frame_get_buffer falló: {status}");
        }
    }

    /// <summary>
    /// Intenta abrir un encoder H.264 en orden: `auto` (NVENC→QSV→VT→libx264), lo elegido, o libx264.
    /// </summary>
    private bool TryOpenEncoder(int width, int height, int fps, long bitrate, string encoder)
    {
        // Matching is case-insensitive, and any other value, "auto" included, gets the full list;
        // every list ends with libx264 as the last resort.
        var candidates = encoder.ToLowerInvariant() switch
        {
            "x264" => new[] { "libx264" },
            "nvenc" => new[] { "h264_nvenc", "libx264" },
            "qsv" => new[] { "h264_qsv", "libx264" },
            "videotoolbox" => new[] { "h264_videotoolbox", "libx264" },
            _ => new[] { "h264_nvenc", "h264_qsv", "h264_videotoolbox", "libx264" },
        };

        foreach (var name in candidates)
        {
            var codec = avcodec_find_encoder_by_name(name);
            if (codec == null)
            {
                continue;
            }

            // A fresh context is built per candidate and freed again if opening fails, so _context
            // only ever holds the one that opened.
            var context = avcodec_alloc_context3(codec);
            context->width = width;
            context->height = height;
            context->pix_fmt = AVPixelFormat.Yuv420p;
            // A time base of 1/fps makes each pts step one frame, which matches the counter Encode
            // writes. gop_size fps*2 keeps keyframes at most 60 frames apart at 30 fps, and zero
            // B-frames keeps output in capture order.
            context->time_base = new AVRational(1, fps);
            context->framerate = new AVRational(fps, 1);
            context->bit_rate = bitrate;
            context->gop_size = fps * 2;
            context->max_b_frames = 0;

            AVDictionary* options = null;
            SetEncoderOptions(name, &options);

            var opened = avcodec_open2(context, codec, &options);
            av_dict_free(&options);
            if (opened < 0)
            {
                avcodec_free_context(&context);
                continue; // probar el siguiente encoder
            }

            _context = context;
            EncoderName = name;
            return true;
        }

        return false;
    }

    private static void SetEncoderOptions(string name, AVDictionary** options)
    {
        if (name == "libx264")
        {
            av_dict_set(options, "preset", "veryfast", 0);
            av_dict_set(options, "tune", "zerolatency", 0);
            return;
        }

        if (name == "h264_nvenc")
        {
            av_dict_set(options, "preset", "p4", 0);
            av_dict_set(options, "tune", "ull", 0);
            av_dict_set(options, "zerolatency", "1", 0);
            return;
        }

        if (name == "h264_qsv")
        {
            av_dict_set(options, "preset", "veryfast", 0);
            av_dict_set(options, "look_ahead", "0", 0);
            return;
        }

        if (name == "h264_videotoolbox")
        {
            av_dict_set(options, "realtime", "1", 0);
        }
    }

    public EncodedFrame Encode(ReadOnlySpan<byte> bgra, bool forceKeyframe = false)
    {
        av_frame_make_writable(_frame);
        ColorConverter.BgraToYuv420p(bgra, _width, _height, _y, _u, _v);

        CopyToPlane(_y, _frame->data[0], _frame->linesize[0], _width, _height);
        CopyToPlane(_u, _frame->data[1], _frame->linesize[1], _width / 2, _height / 2);
        CopyToPlane(_v, _frame->data[2], _frame->linesize[2], _width / 2, _height / 2);

        _frame->pts = _frameId;
        _frame->pict_type = forceKeyframe ? AVPictureType.I : AVPictureType.None;

        var send = avcodec_send_frame(_context, _frame);
        // A send that returns ErrorAgain is not fatal: ready packets are still drained below and
        // the frame id still advances.
        if (send < 0 && send != ErrorAgain)
        {
            throw new InvalidOperationException($"avcodec_send_frame falló: {send}");
        }

        // The returned frame keeps the id this call used. If no packet is ready yet, its payload
        // is empty and Keyframe is false.
        var packets = DrainPackets();
        var frameId = _frameId;
        _frameId++;
        return BuildFrame(frameId, packets);
    }

    public IReadOnlyList<EncodedFrame> Flush()
    {
        var frames = new List<EncodedFrame>();
        // Sending null ends the stream. Any failure other than the two accepted codes gives an
        // empty list rather than an exception.
        var send = avcodec_send_frame(_context, null);
        if (send < 0 && send != ErrorAgain && send != ErrorEof)
        {
            return frames;
        }

        // Each leftover packet becomes its own EncodedFrame, and the ids continue on from the last
        // Encode call.
        foreach (var packet in DrainPackets())
        {
            frames.Add(BuildFrame(_frameId, [packet]));
            _frameId++;
        }

        return frames;
    }

    private EncodedFrame BuildFrame(long frameId, IReadOnlyList<(byte[] Data, bool Keyframe)> packets)
    {
        // One keyframe packet marks the whole frame. Payloads are joined in receive order, so
        // packets of 120 and 3,000 bytes give a 3,120-byte payload; TimestampMs is wall-clock time
        // at build, not pts.
        var keyframe = packets.Any(p => p.Keyframe);
        var payload = new byte[packets.Sum(p => p.Data.Length)];
        var offset = 0;
        foreach (var packet in packets)
        {
            Buffer.BlockCopy(packet.Data, 0, payload, offset, packet.Data.Length);
            offset += packet.Data.Length;
        }

        return new EncodedFrame(frameId, _width, _height, keyframe, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), payload);
    }

    private List<(byte[] Data, bool Keyframe)> DrainPackets()
    {
        var packets = new List<(byte[] Data, bool Keyframe)>();
        while (true)
        {
            // A packet is allocated per pass and freed on every exit path, after its bytes are
            // copied into a managed array; other negative codes end the drain with what was
            // collected.
            var packet = av_packet_alloc();
            var receive = avcodec_receive_packet(_context, packet);
            if (receive == ErrorAgain || receive == ErrorEof)
            {
                av_packet_free(&packet);
                break;
            }

            if (receive < 0)
            {
                av_packet_free(&packet);
                break;
            }

            var keyframe = (packet->flags & AV_PKT_FLAG_KEY) != 0;
            var data = new byte[packet->size];
            Marshal.Copy((nint)packet->data, data, 0, packet->size);
            packets.Add((data, keyframe));
            av_packet_free(&packet);
        }

        return packets;
    }

    private static void CopyToPlane(byte[] source, byte* destination, int stride, int width, int height)
    {
        // The native stride can exceed the width: a 1000-byte row in a 1024-byte stride puts row 2
        // at offset 2000 in source but 2048 in the plane.
        for (var row = 0; row < height; row++)
        {
            Marshal.Copy(source, row * width, (nint)destination + row * stride, width);
        }
    }

    public void Dispose()
    {
        // Each pointer goes to a local because the free call needs its address; nulling the field
        // makes a second Dispose do nothing.
        if (_frame != null)
        {
            var frame = _frame;
            av_frame_free(&frame);
            _frame = null;
        }

        if (_context != null)
        {
            var context = _context;
            avcodec_free_context(&context);
            _context = null;
        }
    }
}
