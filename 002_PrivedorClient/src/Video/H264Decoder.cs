using Sdcb.FFmpeg.Raw;

namespace Privedor.Client.Video;

public sealed class H264Decoder : IDisposable
{
    private unsafe AVCodecContext* _context;
    private readonly object _gate = new();

    public unsafe H264Decoder()
    {
        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
        if (codec == null)
            throw new InvalidOperationException("No se encontró el decoder H.264");

        _context = ffmpeg.avcodec_alloc_context3(codec);

        var result = ffmpeg.avcodec_open2(_context, codec, null);
        if (result < 0)
            throw new InvalidOperationException($"avcodec_open2 falló: {result}");
    }

    private static bool ContainsSps(ReadOnlySpan<byte> data)
    {
        // The bound keeps i + 3 within the span for the four-byte start code check. Data shorter
        // than five bytes is never scanned.
        for (int i = 0; i < data.Length - 4; i++)
        {
            bool startCode4 = data[i] == 0 && data[i + 1] == 0 &&
                              data[i + 2] == 0 && data[i + 3] == 1;

            bool startCode3 = data[i] == 0 && data[i + 1] == 0 &&
                              data[i + 2] == 1;

            if (startCode4 || startCode3)
            {
                // A four-byte start code also matches as a three-byte one at i + 1, so checking it
                // first skips that overlap.
                int nalStart = startCode4 ? i + 4 : i + 3;

                if (nalStart < data.Length)
                {
                    byte nalHeader = data[nalStart];
                    // The low five bits of the NAL header hold the unit type, and type 7 is a
                    // sequence parameter set.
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
            // Rows are copied one at a time because the source stride can include padding beyond
            // the visible width. The destination is packed at exactly width bytes per row.
            System.Runtime.InteropServices.Marshal.Copy(
                (IntPtr)(source + ((long)y * stride)),
                destination,
                y * width,
                width);
        }
    }

    public unsafe void Dispose()
    {
        if (_context != null)
        {
            // avcodec_free_context takes the address of a local pointer and nulls that local, so
            // the field is cleared on its own.
            var context = _context;
            ffmpeg.avcodec_free_context(&context);
            _context = null;
        }
    }
}
