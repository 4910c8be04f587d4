/*
 * Decodes Annex B H.264 access units into planar YUV frames through a native FFmpeg codec context
 * that the constructor opens. TryDecode and Dispose run under the same lock, so a decode in
 * progress finishes before the context is freed, and every later call returns false. Input is
 * ignored until a packet containing an SPS arrives. After that, each packet is sent to FFmpeg,
 * every ready picture is drained, and its planes are copied row by row into managed arrays.
 */
using Sdcb.FFmpeg.Raw;

namespace Privedor.Client.Video;

public sealed class H264Decoder : IDisposable
{
    private unsafe AVCodecContext* _context;
    private readonly object _gate = new();

    public unsafe H264Decoder()
    {
        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
        // Construction fails outright if FFmpeg offers no H.264 decoder.
        if (codec == null)
            throw new InvalidOperationException("No se encontró el decoder H.264");

        _context = ffmpeg.avcodec_alloc_context3(codec);

        var result = ffmpeg.avcodec_open2(_context, codec, null);
        if (result < 0)
            throw new InvalidOperationException($"avcodec_open2 falló: {result}");
    }

    private bool _sawSps;

    /// <summary>
    /// Decodes one access unit. Nothing is decoded before a frame that carries an SPS; when the
    /// decoder returns several pictures, the last one is kept.
    /// </summary>
    public unsafe bool TryDecode(ReadOnlySpan<byte> data, out DecodedVideoFrame? frame)
    {
        frame = null;
        lock (_gate)
        {
            if (_context == null || data.IsEmpty)
                return false;
            // The assignment latches _sawSps, so once an SPS has been seen, no later packet is
            // scanned.
            if (!_sawSps && !(_sawSps = ContainsSps(data)))
                return false;

            var packet = ffmpeg.av_packet_alloc();
            var picture = ffmpeg.av_frame_alloc();
            try
            {
                // The span is pinned only inside this block, and the packet borrows that memory,
                // so it must be sent before the block ends.
                fixed (byte* bytes = data)
                {
                    packet->data = bytes;
                    packet->size = data.Length;
                    if (ffmpeg.avcodec_send_packet(_context, packet) < 0)
                        return false;
                }

                // avcodec_receive_frame returns a negative code once it needs more input, which
                // ends the loop.
                while (ffmpeg.avcodec_receive_frame(_context, picture) >= 0)
                {
                    int width = picture->width, height = picture->height;
                    var y = new byte[width * height];
                    // Chroma planes are half width and half height: 1280x720 gives 921,600 Y bytes
                    // and 230,400 bytes each for U and V.
                    var u = new byte[(width / 2) * (height / 2)];
                    var v = new byte[u.Length];
                    // linesize can exceed the visible width; CopyPlane drops that padding.
                    CopyPlane(picture->data[0], picture->linesize[0], y, width, height);
                    CopyPlane(picture->data[1], picture->linesize[1], u, width / 2, height / 2);
                    CopyPlane(picture->data[2], picture->linesize[2], v, width / 2, height / 2);
                    frame = new DecodedVideoFrame(width, height, y, u, v);
                }
                return frame is not null;
            }
            finally
            {
                // Runs on every return path, including a failed send.
                ffmpeg.av_frame_free(&picture);
                ffmpeg.av_packet_free(&packet);
            }
        }
    }

    private static bool ContainsSps(ReadOnlySpan<byte> data)
    {
        for (int i = 0; i < data.Length - 4; i++)
        {
            bool startCode4 = data[i] == 0 && data[i + 1] == 0 &&
                              data[i + 2] == 0 && data[i + 3] == 1;

            bool startCode3 = data[i] == 0 && data[i + 1] == 0 &&
                              data[i + 2] == 1;

            if (startCode4 || startCode3)
            {
                // For example, 00 00 00 01 67 puts the NAL header at i+4, and 0x67 & 0x1F is 7, an
                // SPS.
                int nalStart = startCode4 ? i + 4 : i + 3;

                if (nalStart < data.Length)
                {
                    byte nalHeader = data[nalStart];
                    int nalType = nalHeader & 0x1F;

                    if (nalType == 7) // SPS
                        return true;
                }
            }
        }

        return false;
    }

    private static unsafe void CopyPlane(
        byte* source,
        int stride,
        byte[] destination,
        int width,
        int height)
    {
        for (int y = 0; y < height; y++)
        {
            // The offset is widened to long so that row times stride cannot overflow int on large
            // planes; each row lands packed at y * width.
            System.Runtime.InteropServices.Marshal.Copy(
                (IntPtr)(source + ((long)y * stride)),
                destination,
                y * width,
                width);
        }
    }

    public unsafe void Dispose()
    {
        // Frames may still be decoding on the UDP receive thread; the gate keeps the context alive
        // until that call returns.
        lock (_gate)
        {
            if (_context != null)
            {
                // Copied to a local so its address can be passed; clearing the field makes later
                // TryDecode calls return false and makes a second Dispose do nothing.
                var context = _context;
                ffmpeg.avcodec_free_context(&context);
                _context = null;
            }
        }
    }
}
